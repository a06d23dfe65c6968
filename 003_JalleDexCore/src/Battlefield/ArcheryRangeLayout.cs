/*
 * Plans an archery range of one shooting position and thirteen target pots laid out toward smaller
 * Y inside a rectangular interior, then recomposes it and steps it back. TryPlan moves the
 * measured four-point line ten yards back and fits thirteen pots at least 22 m away. TryCompose
 * takes such a round-zero plan and rearranges its pots into one close, ten middle and two far
 * pots. TryAdvance moves the shooter of a round-zero plan back 1.25 m per shoot-off round. Every
 * placement passes the same edge-clearance test plus caller-supplied clear and shot callbacks, and
 * the Try methods report bad geometry or failed searches through false and a problem string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield {
    public static class ArcheryRangeLayout {
        /// <summary>
        /// Ten yards in metres. TryPlan adds it to the measured line's Y, moving the shooting line
        /// away from the targets.
        /// </summary>
        public const float TenYards = 9.144f;
        /// <summary>
        /// Pots must sit at least this far inside every interior edge; shooter and waiting places
        /// use the 4 m value below.
        /// </summary>
        public const float TargetEdgeClearance = 3f;
        public const float ShooterEdgeClearance = 4f;
        /// <summary>
        /// Floor for the shooter-to-pot distance of ordinary and far pots.
        /// </summary>
        public const float MinimumRange = 22f;
        /// <summary>
        /// Distance of the close pot in TryCompose before it is moved halfway toward the middle
        /// pair.
        /// </summary>
        public const float CloseRange = 6.6f;
        public const float MiddleRange = 22f;
        /// <summary>
        /// Floor for middle pots after the first two, and the lowest front range allowed for
        /// variations other than 0.
        /// </summary>
        public const float IntermediateMinimumRange = 20f;
        /// <summary>
        /// Minimum centre-to-centre gap between pots; several checks also use it as the clearance
        /// margin.
        /// </summary>
        public const float MinimumSpacing = 3f;
        public const float WaitingSeparation = 4.5f;
        /// <summary>
        /// Extra back distance per shoot-off round; round 4 asks for 5 m.
        /// </summary>
        public const float ExtraBackPerRound = 1.25f;
        /// <summary>
        /// Back shifts are tried downward in 0.25 m decrements from the largest that fits, ending
        /// at zero.
        /// </summary>
        const float BackStep = 0.25f;
        /// <summary>
        /// Target stencil half widths run from this value down to 12 m in 0.5 m steps, widest
        /// first.
        /// </summary>
        const float PreferredHalfWidth = 16.5f;
        const float SmallestHalfWidth = 12f;
        /// <summary>
        /// Y gap between the three stencil rows, so the rows span 4 m.
        /// </summary>
        const float RowDepth = 2f;
        /// <summary>
        /// Added in comparisons so float rounding does not reject a value lying exactly on a limit.
        /// </summary>
        const float Epsilon = .001f;
        /// <summary>
        /// Lane offsets are tried in this order: centred, then alternating right and left in 2 m
        /// steps out to 8 m.
        /// </summary>
        static readonly float[] LaneOffsets = { 0f, 2f, -2f, 4f, -4f, 6f, -6f, 8f, -8f };
        /// <summary>
        /// Waiting-place candidates relative to the shooter: 4.5 m to either side, then directly
        /// behind, then diagonally behind; the first clear one wins.
        /// </summary>
        static readonly ArcheryRangePoint[] WaitingOffsets = {
            new ArcheryRangePoint(4.5f, 0f), new ArcheryRangePoint(-4.5f, 0f),
            new ArcheryRangePoint(0f, 4.5f), new ArcheryRangePoint(4.5f, 4.5f),
            new ArcheryRangePoint(-4.5f, 4.5f) };

        /// <summary>
        /// The line centre is the average of the four native shooters, shifted ten yards toward +Y
        /// and, if needed, sideways by LaneOffsets. Thirteen pots are fitted in a 4-5-4 stencil or
        /// spread from a 3 m grid, then the shooter is stepped back for the round. clear(point,
        /// margin) vetoes obstacles near a point, shotClear(from, to) vetoes blocked shots with
        /// null meaning all clear, and targetBack pushes the rows further toward -Y.
        /// </summary>
        public static bool TryPlan(ArcheryRangeBounds interior,
                                   IReadOnlyList<ArcheryRangePoint> nativeShooters,
                                   IReadOnlyList<ArcheryRangePoint> nativeTargetBases,
                                   Func<ArcheryRangePoint, float, bool> clear,
                                   int shootOffRound, out ArcheryRangePlan plan,
                                   out string problem,
                                   Func<ArcheryRangePoint, ArcheryRangePoint, bool>
                                       shotClear = null, float targetBack = 0f) {
            // Only null required arguments throw; every other bad input returns false with problem
            // set.
            if (nativeShooters == null) throw new ArgumentNullException("nativeShooters");
            if (nativeTargetBases == null) throw new ArgumentNullException("nativeTargetBases");
            if (clear == null) throw new ArgumentNullException("clear");
            plan = null;
            // Problem text returned by every validation failure before the orientation check.
            problem = "The Native range has no complete finite shooting and target geometry.";
            // Needs exactly four distinct finite shooters, thirteen finite target bases, a finite
            // interior with positive width and height, a round of 0 to 20 and a targetBack of 0 to
            // 20.
            if (nativeShooters.Count != 4 ||
                nativeTargetBases.Count != 13 ||
                nativeShooters.Any(p => !Finite(p)) ||
                nativeTargetBases.Any(p => !Finite(p)) ||
                nativeShooters.Select(p => new { p.X, p.Y }).Distinct().Count() != 4 ||
                !Finite(interior.MinX) || !Finite(interior.MinY) ||
                !Finite(interior.MaxX) || !Finite(interior.MaxY) ||
                interior.MaxX <= interior.MinX || interior.MaxY <= interior.MinY ||
                shootOffRound < 0 || shootOffRound > 20 ||
                !Finite(targetBack) || targetBack < 0f || targetBack > 20f) return false;
            var nativeLaneX = nativeShooters.Average(p => p.X);
            var nativeLineY = nativeShooters.Average(p => p.Y);
            // The range must face -Y: every target base lies below the line, and the shooters
            // differ in Y by at most 1 m.
            if (nativeTargetBases.Max(p => p.Y) >= nativeLineY ||
                nativeShooters.Max(p => p.Y) - nativeShooters.Min(p => p.Y) > 1f) {
                problem = "The measured range does not match Native's common line " +
                    "facing toward set-local -Y.";
                return false;
            }
            // Farthest row Y: the nearest native base moved back by targetBack, but never within 3
            // m of MinY. Example: nearest base at -30, targetBack 2, MinY -33.5 gives max(-32,
            // -30.5) = -30.5.
            var nativeTargetY = Math.Max(nativeTargetBases.Min(p => p.Y) - targetBack,
                                         interior.MinY + TargetEdgeClearance);
            ArcheryRangePoint lane = default(ArcheryRangePoint);
            float laneOffset = 0f;
            // These three flags record how far the best lane got and choose the problem message
            // below; this one becomes true once any lane passes the 4 m clearance.
            var foundLaneProblem = false;
            var waitingAvailable = false;
            var placementAvailable = false;
            ArcheryRangePoint[] basePlacements = null;
            foreach (var offset in LaneOffsets) {
                var candidateLane = new ArcheryRangePoint(nativeLaneX + offset,
                                                          nativeLineY + TenYards);
                if (!ClearShowroomPoint(interior, clear, candidateLane,
                                        ShooterEdgeClearance)) continue;
                foundLaneProblem = true;
                // This waiting place is not kept; the final shooter position gets its own below.
                if (!TryWaitingPlace(interior, clear, candidateLane,
                                     out var waiting)) continue;
                waitingAvailable = true;
                for (var halfWidth = PreferredHalfWidth; halfWidth >= SmallestHalfWidth;
                     halfWidth -= .5f) {
                    // Row at nativeTargetY+4, nearest the shooter: four pots at ±0.25 and ±0.75 of
                    // the half width. Middle row: five pots from -1 to +1. Farthest row: four
                    // again. With half width 16.5 the middle row spans 33 m in 8.25 m steps.
                    var placements = new List<ArcheryRangePoint>(13);
                    foreach (var x in new[] { -.75f, -.25f, .25f, .75f })
                        placements.Add(new ArcheryRangePoint(
                            candidateLane.X + halfWidth * x, nativeTargetY + RowDepth * 2f));
                    foreach (var x in new[] { -1f, -.5f, 0f, .5f, 1f })
                        placements.Add(new ArcheryRangePoint(
                            candidateLane.X + halfWidth * x, nativeTargetY + RowDepth));
                    foreach (var x in new[] { -.75f, -.25f, .25f, .75f })
                        placements.Add(new ArcheryRangePoint(
                            candidateLane.X + halfWidth * x, nativeTargetY));
                    // Geometry is checked in order: 3 m clearance, 22 m range, 3 m spacing.
                    // placementAvailable is set before the shot check so the message can tell
                    // missing room from blocked shots.
                    if (placements.Any(p => !ClearShowroomPoint(
                            interior, clear, p, TargetEdgeClearance))) continue;
                    if (placements.Min(p => Distance(candidateLane, p)) + Epsilon <
                            MinimumRange) continue;
                    if (Spacing(placements) + Epsilon < MinimumSpacing) continue;
                    placementAvailable = true;
                    if (!All(candidateLane, placements, shotClear)) continue;
                    lane = candidateLane;
                    laneOffset = offset;
                    basePlacements = placements.ToArray();
                    break;
                }
                // The stencil succeeded, so no further lanes are tried.
                if (basePlacements != null) break;
                // Fallback grid of twelve points 3 m apart, from lane X-16.5 to X+16.5, on the
                // nearest and farthest stencil rows, giving at most 24 points.
                var extra = new List<ArcheryRangePoint>();
                foreach (var depth in new[] { nativeTargetY + RowDepth * 2f, nativeTargetY })
                    for (var step = 0; step <= 11; step++) {
                        var p = new ArcheryRangePoint(
                            candidateLane.X - PreferredHalfWidth + step * MinimumSpacing, depth);
                        // The grid uses 3 m as its clearance margin and keeps only points at least
                        // 22 m from the lane.
                        if (ClearShowroomPoint(interior, clear, p, MinimumSpacing) &&
                            Distance(candidateLane, p) + Epsilon >= MinimumRange) extra.Add(p);
                    }
                // At least thirteen points covering 24 m of X are needed, both before and after
                // the per-point shot filter.
                if (extra.Count < 13 ||
                    extra.Max(p => p.X) - extra.Min(p => p.X) + Epsilon < 24f) continue;
                placementAvailable = true;
                var forward = extra.Where(p => All(candidateLane, new[] { p }, shotClear)).ToList();
                if (forward.Count < 13 ||
                    forward.Max(p => p.X) - forward.Min(p => p.X) + Epsilon < 24f) continue;
                // Grid points are at least 3 m apart, 3 m along a row and 4 m between rows, so the
                // thirteen Spread picks keep MinimumSpacing.
                basePlacements = Spread(forward, candidateLane.X);
                lane = candidateLane;
                laneOffset = offset;
                break;
            }
            if (basePlacements == null) {
                // The message names the furthest stage any lane reached.
                problem = !foundLaneProblem
                    ? "Moving the shooting line ten yards back would leave its " +
                      "four-metre safe interior."
                    : !waitingAvailable
                        ? "The shifted line has no separate safe waiting place for " +
                          "the player."
                        : !placementAvailable
                            ? "The existing clear range cannot fit thirteen spread pots " +
                              "at least 22 metres away with three-metre edge clearance."
                            : "The safe shooting lanes have no clear shot to every one " +
                              "of the thirteen pots.";
                return false;
            }
            // Requested back shift, capped by the room left before the 4 m margin at MaxY.
            // Example: round 3 asks 3.75 m; with 2.1 m of room, steps = floor(8.4 + 0.001) = 8, so
            // 2.0, 1.75 and so on down to 0 are tried.
            var targetShift = Math.Min(
                shootOffRound * ExtraBackPerRound,
                interior.MaxY - ShooterEdgeClearance - lane.Y);
            // Full requested shift; the plan's flag is true when the shift used falls short of it.
            float lastExtra = shootOffRound * ExtraBackPerRound;
            // A negative room clamps to zero steps, so only the lane position itself is tried.
            var steps = (int)Math.Floor(Math.Max(0f, targetShift) / BackStep + Epsilon);
            // Largest shift first. The first position with clearance, a waiting place and clear
            // shots to every pot wins; step 0 re-tests the lane position that passed these checks
            // above.
            for (var step = steps; step >= 0; step--) {
                var extra = step * BackStep;
                var shooter = new ArcheryRangePoint(lane.X, lane.Y + extra);
                if (!ClearShowroomPoint(interior, clear, shooter, ShooterEdgeClearance) ||
                    !TryWaitingPlace(interior, clear, shooter, out var waiting) ||
                    !All(shooter, basePlacements, shotClear)) continue;
                // The fence shift stores the lane offset and ten yards. Nearest range and spacing
                // are measured from the chosen shooter, and bands stay null.
                plan = new ArcheryRangePlan(
                    shooter, waiting, new ArcheryRangePoint(laneOffset, TenYards),
                    basePlacements, shootOffRound, extra, extra + Epsilon < lastExtra,
                    basePlacements.Min(p => Distance(shooter, p)), Spacing(basePlacements),
                    null);
                problem = string.Empty;
                return true;
            }
            problem = "The shifted line has no separate safe waiting place for the player.";
            return false;
        }

        /// <summary>
        /// Slot 0 becomes a close pot, slots 1 and 2 a middle pair at 22 m, the two farthest
        /// long-range pots a far band, and the other eight are pulled forward. variation picks one
        /// of three ArcheryRangeVariations profiles. fieldClear judges whole fields and is called
        /// at most 24 times per call, and targetShotClear tests one pot's shot past another.
        /// Shooter, waiting place and fence shift are kept.
        /// </summary>
        public static bool TryCompose(ArcheryRangeBounds interior,
                                      ArcheryRangePlan longRange,
                                      Func<ArcheryRangePoint, float, bool> clear,
                                      out ArcheryRangePlan plan, out string problem,
                                      Func<ArcheryRangePoint, ArcheryRangePoint, bool>
                                          shotClear = null,
                                      Func<IReadOnlyList<ArcheryRangePoint>, bool>
                                          fieldClear = null,
                                      ArcheryTargetShotClear targetShotClear = null,
                                      int variation = 0) {
            if (longRange == null) throw new ArgumentNullException("longRange");
            if (clear == null) throw new ArgumentNullException("clear");
            plan = null;
            // Variation is checked first, before any long-range validation.
            if (!ArcheryRangeVariations.IsValid(variation)) {
                problem = "The archery layout variation must be one of the three " +
                    "authored profiles.";
                return false;
            }
            problem = "The long range is not a complete settled field for the " +
                "mixed-distance layout.";
            var settledTargets = longRange.Targets;
            // Accepts only a round-zero plan without bands: thirteen finite pots all at smaller Y
            // than the shooter, 3 m apart and at least 22 m away, shooter and waiting place with 4
            // m clearance, pots with 3 m, and every shot clear.
            if (longRange.ShootOffRound != 0 || longRange.ExtraBack != 0f ||
                longRange.Bands != null || !Finite(longRange.Shooter) ||
                !Finite(longRange.Waiting) || !Finite(longRange.FenceShift) ||
                settledTargets == null || settledTargets.Count != 13 ||
                settledTargets.Any(p => !Finite(p)) ||
                settledTargets.Any(p => p.Y >= longRange.Shooter.Y) ||
                !Finite(interior.MinX) || !Finite(interior.MinY) ||
                !Finite(interior.MaxX) || !Finite(interior.MaxY) ||
                interior.MaxX <= interior.MinX || interior.MaxY <= interior.MinY ||
                Spacing(settledTargets) + Epsilon < MinimumSpacing ||
                settledTargets.Min(p => Distance(longRange.Shooter, p)) +
                    Epsilon < MinimumRange ||
                !ClearShowroomPoint(interior, clear, longRange.Shooter,
                                   ShooterEdgeClearance) ||
                !ClearShowroomPoint(interior, clear, longRange.Waiting,
                                   ShooterEdgeClearance) ||
                settledTargets.Any(p => !ClearShowroomPoint(
                    interior, clear, p, TargetEdgeClearance)) ||
                (shotClear != null && settledTargets.Any(p =>
                    !shotClear(longRange.Shooter, p))))
                return false;
            // The ten farthest pots, ties to the lower index, back in original index order. They
            // fill slots 3 to 12; the three nearest pots are replaced by the close pot and the
            // middle pair.
            var far = settledTargets.Select((point, index) => new { point, index })
                .OrderByDescending(p => Distance(longRange.Shooter, p.point)).ThenBy(p => p.index)
                .Take(10).OrderBy(p => p.index).Select(p => p.point).ToArray();
            // far[k] fills slot k+3. Its two farthest entries, ties broken by larger lateral
            // offset and then slot, become the far band.
            var farSlots = far.Select((point, index) => new { point, index = index + 3 })
                .OrderByDescending(p => Distance(longRange.Shooter, p.point))
                .ThenByDescending(p => Math.Abs(p.point.X - longRange.Shooter.X))
                .ThenBy(p => p.index).Take(2).Select(p => p.index).OrderBy(i => i).ToArray();
            // The remaining eight slots are ordered left to right by X so the stencil keeps their
            // lateral order.
            var forwardSlots = Enumerable.Range(3, 10).Except(farSlots)
                .OrderBy(i => far[i - 3].X).ThenBy(i => i).ToArray();
            // Middle lists slots 1 and 2 before the forward slots; TryAdvance relies on that order
            // when it holds its first two middle entries to 22 m.
            var bands = new ArcheryRangeBands(
                Array.AsReadOnly(new[] { 0 }),
                Array.AsReadOnly(new[] { 1, 2 }.Concat(forwardSlots.OrderBy(i => i)).ToArray()),
                Array.AsReadOnly(farSlots));
            var farRange = farSlots.Min(i => Distance(longRange.Shooter, far[i - 3]));
            // The ceiling keeps the back range 3 m short of the nearer far pot and 0.25 m short of
            // the nearest forward pot's old range, so forward pots only move in.
            var rangeCeiling = Math.Min(farRange - 3f,
                forwardSlots.Min(i => Distance(longRange.Shooter, far[i - 3])) - BackStep);
            // Profile back ranges: 28 m for variation 1, 34 m for variation 2, otherwise 32 m.
            // Front range is 6 m less with a 20 m floor for variation 2, otherwise 4 m less with a
            // 25 m floor. Example: variation 0 gives 32 and 28, variation 1 gives 28 and 25.
            var backRange = Math.Min(variation == 1 ? 28f : variation == 2 ? 34f : 32f,
                                     rangeCeiling);
            var frontRange = variation == 2
                ? Math.Max(IntermediateMinimumRange, backRange - 6f)
                : Math.Max(25f, backRange - 4f);
            // When a floor pushes the front range to or past the back range, it drops to 3.25 m
            // short. Example: variation 0 with a 24 m ceiling gives front 25, then 20.75, below
            // 22, so the stencil is unavailable.
            if (frontRange >= backRange) frontRange = backRange - 3.25f;
            var stencilAvailable =
                frontRange >= (variation == 0 ? MinimumRange : IntermediateMinimumRange) &&
                backRange > frontRange;
            var lateralShift = ArcheryRangeVariations.LateralShift(variation);
            // Both counters are shared by every Search call: 2048 tried choices and 24 fieldClear
            // calls in total.
            var assignments = 0;
            var fieldChecks = 0;
            // The bank is built on the first fallback search and reused, since it depends only on
            // the shooter and profile.
            List<(ArcheryRangePoint Point, float Range)> forwardBank = null;
            var fixedSlots = new[] { 0, 1, 2 }.Concat(farSlots).ToArray();
            var allSlots = Enumerable.Range(0, 13).ToArray();
            var closeCandidates =
                new List<KeyValuePair<ArcheryRangePoint[], float>>();
            // Lateral offsets tried for the close pot, each combined with every middle-pair width
            // below.
            var candidateLaterals = new[] { -3.3f, 3.3f, -4.4f, 4.4f, -2.2f, 2.2f, 0f };
            foreach (var lateral in candidateLaterals) {
                var close = PointAt(CloseRange, lateral);
                if (!ClearShowroomPoint(interior, clear, close, 3f) ||
                    shotClear != null && !shotClear(longRange.Shooter, close)) continue;
                // Half gap between the middle pair's two pots, both at 22 m.
                foreach (var half in new[] { 5.5f, 8f, 2f, 10.5f, 12.5f, 1.5f }) {
                    var left = PointAt(MiddleRange, -half);
                    var right = PointAt(MiddleRange, half);
                    var candidate = new[] { close, left, right }.Concat(far).ToArray();
                    if (!ClearShowroomPoint(interior, clear, left, 3f) ||
                        !ClearShowroomPoint(interior, clear, right, 3f) ||
                        Spacing(candidate) + Epsilon < MinimumSpacing ||
                        shotClear != null && (!shotClear(longRange.Shooter, left) ||
                            !shotClear(longRange.Shooter, right))) continue;
                    var middleAngle = (left.Y + right.Y) * .5f;
                    // The close pot moves halfway in Y toward the pair. Example: lateral 0, half
                    // 5.5: close Y is shooter.Y-6.6, the pair sits about 21.30 m out, so the pot
                    // ends about 13.95 m out.
                    var interleaved = new ArcheryRangePoint(close.X,
                                                            (close.Y + middleAngle) * .5f);
                    var altogether = new[] { interleaved, left, right }.Concat(far).ToArray();
                    if (!ClearShowroomPoint(interior, clear, interleaved, 3f) ||
                        Spacing(altogether) + Epsilon < MinimumSpacing ||
                        shotClear != null &&
                            !shotClear(longRange.Shooter, interleaved)) continue;
                    // Score: smallest gap between a nearer pot and the line of fire to a farther
                    // one, measured from the unmoved 6.6 m point.
                    var margin = Math.Min(
                        SightSeparation(longRange.Shooter, close, far.Concat(new[] { left, right })),
                        Math.Min(SightSeparation(longRange.Shooter, left, far),
                                 SightSeparation(longRange.Shooter, right, far)));
                    closeCandidates.Add(new KeyValuePair<ArcheryRangePoint[], float>(
                        altogether, margin));
                }
            }
            if (closeCandidates.Count == 0) {
                problem = "The chosen arena has no safe one-close, ten-middle and " +
                    "two-far target field.";
                return false;
            }
            // Variation 0 prefers the widest margin. Others prefer a pair half gap nearest 2 m for
            // variation 1 or 8 m for variation 2, then a close offset nearest +3.3 or -2.2, then
            // margin.
            var orderedCloseCandidates = (variation == 0
                ? closeCandidates.OrderByDescending(c => c.Value)
                : closeCandidates.OrderBy(c =>
                    Math.Abs(Math.Abs(c.Key[1].X - longRange.Shooter.X) -
                             (variation == 1 ? 2f : 8f)))
                  .ThenBy(c => Math.Abs(c.Key[0].X - longRange.Shooter.X -
                                        (variation == 1 ? 3.3f : -2.2f)))
                  .ThenByDescending(c => c.Value)).ToArray();
            ArcheryRangePoint[] seats = null;
            foreach (var candidate in orderedCloseCandidates) {
                // Search leaves an empty array on failure, so seats returns to null to keep the
                // failure test below.
                if (Search(candidate.Key, out seats)) break; seats = null;
                // Candidates stop once either shared budget is spent.
                if (fieldChecks >= 24) break;
                if (assignments >= 2048) break;
            }
            if (seats == null) {
                problem = "The chosen arena has no safe complete closer target field " +
                    "within the bounded placement search.";
                return false;
            }
            // The with expression copies the long-range plan, replacing only the pots, bands and
            // the two derived measures.
            plan = longRange with {
                Targets = seats, Bands = bands,
                NearestTargetRange = seats.Min(p =>
                    Distance(longRange.Shooter, p)),
                MinimumTargetSpacing = Spacing(seats) };
            problem = string.Empty;
            return true;

            // Point at the given straight-line range from the shooter, x metres sideways, toward
            // -Y. Example: range 22 and x 5.5 put it sqrt(484 - 30.25) ≈ 21.30 m ahead.
            ArcheryRangePoint PointAt(float range, float x) {
                return new ArcheryRangePoint(
                    longRange.Shooter.X + x,
                    longRange.Shooter.Y -
                        (float)Math.Sqrt((double)range * range - (double)x * x));
            }

            bool PairClear(int first, ArcheryRangePoint firstPoint,
                           int second, ArcheryRangePoint secondPoint) {
                // Each pair must pass in both directions: neither pot may block the other's shot.
                return targetShotClear == null ||
                    targetShotClear(longRange.Shooter, first, firstPoint, second, secondPoint) &&
                    targetShotClear(longRange.Shooter, second, secondPoint, first, firstPoint);
            }

            // The sightline test over all thirteen slots costs no budget. Each fieldClear call
            // uses one of the 24, and once they are spent every further field fails.
            bool TargetFieldClear(ArcheryRangePoint[] candidate) {
                if (targetShotClear != null && !ArcheryTargetSightlines.AreClear(
                        longRange.Shooter, candidate, allSlots, targetShotClear)) return false;
                if (fieldClear == null) return true;
                if (fieldChecks >= 24) return false;
                fieldChecks++;
                return fieldClear(candidate);
            }

            // How close the nearer pot lies to the line of fire to the farther one.
            float PairSeparation(ArcheryRangePoint first, ArcheryRangePoint second) {
                return Distance(longRange.Shooter, first) <= Distance(longRange.Shooter, second)
                    ? SightDistance(longRange.Shooter, first, second)
                    : SightDistance(longRange.Shooter, second, first);
            }

            // Tries the scaled stencil for each half width and phase, then a backtracking
            // assignment over the bank. Fails at once if the fixed slots block each other.
            bool Search(ArcheryRangePoint[] field, out ArcheryRangePoint[] targets) {
                targets = Array.Empty<ArcheryRangePoint>();
                if (targetShotClear != null && !ArcheryTargetSightlines.AreClear(
                        longRange.Shooter, field, fixedSlots, targetShotClear)) return false;
                // Baselines for the per-search limits of 512 tried choices and 16 field checks.
                var startedAssignments = assignments;
                var startedChecks = fieldChecks;
                foreach (var halfWidth in ArcheryRangeVariations.HalfWidths(variation)) {
                    // Phase 1 starts the front/back alternation one step later, swapping which
                    // positions sit on which range.
                    for (var phase = 0; phase < 2; phase++) {
                        // Skipped when the ranges are unusable or the spread plus lateral shift
                        // would reach the back range.
                        if (!stencilAvailable ||
                            halfWidth + Math.Abs(lateralShift) >= backRange) continue;
                        var candidate = (ArcheryRangePoint[])field.Clone();
                        for (var position = 0; position < forwardSlots.Length; position++) {
                            float range;
                            if (variation == 2) {
                                switch ((position + phase) % 3) {
                                    case 0: range = frontRange; break;
                                    case 1: range = (frontRange + backRange) * .5f; break;
                                    default: range = backRange; break;
                                }
                            } else {
                                range = (position + phase) % 2 == 0 ? frontRange : backRange;
                            }
                            // Eight positions run evenly from -halfWidth to +halfWidth, scaled by
                            // range/backRange so front pots keep the same bearing fraction.
                            // Example: position 3 gives halfWidth × (6/7 - 1) = -halfWidth/7
                            // before scaling and shift.
                            var x = halfWidth * (2f * position / (forwardSlots.Length - 1) - 1f) *
                                range / backRange + lateralShift;
                            candidate[forwardSlots[position]] = PointAt(range, x);
                        }
                        // Settled runs last, so fieldClear is only spent on fields that passed the
                        // geometric checks.
                        if (forwardSlots.Any(i =>
                                !ClearShowroomPoint(interior, clear, candidate[i], TargetEdgeClearance) ||
                                shotClear != null && !shotClear(longRange.Shooter, candidate[i])) ||
                            Spacing(candidate) + Epsilon < MinimumSpacing ||
                            !Settled(candidate)) continue;
                        targets = candidate;
                        return true;
                    }
                }
                if (fieldChecks >= 24 || assignments >= 2048) return false;
                if (forwardBank == null) {
                    forwardBank = new List<(ArcheryRangePoint Point, float Range)>();
                    var seeded = 0;
                    // Each bank range gets up to 23 steps, 1.5 m apart, from -16.5 m plus the
                    // shift. seeded counts every step, skipped ones included, and caps the bank at
                    // 180 steps. Points within 3 m of the far range or blocked are dropped.
                    foreach (var range in ArcheryRangeVariations.BankRanges(variation))
                        for (var step = 0; step <= 22 && seeded < 180; step++, seeded++) {
                            var x = -PreferredHalfWidth + 1.5f * step + lateralShift;
                            if (Math.Abs(x) > PreferredHalfWidth) continue;
                            var point = PointAt(range, x);
                            if (range + Epsilon >= farRange - 3f ||
                                !ClearShowroomPoint(interior, clear, point, TargetEdgeClearance) ||
                                shotClear != null && !shotClear(longRange.Shooter, point)) continue;
                            forwardBank.Add((point, range));
                        }
                }
                // Choices are computed once per Search against this field's fixed slots.
                var available = forwardSlots.ToDictionary(slot => slot, slot => Choices(slot));
                // Slots with the fewest choices are assigned first, ties by slot.
                var order = forwardSlots.OrderBy(slot => available[slot].Length)
                    .ThenBy(slot => slot).ToArray();
                // Forward slots in this copy are overwritten as Assign places them; deeper slots
                // may hold stale values until reached.
                var selected = (ArcheryRangePoint[])field.Clone();
                if (!Assign(0)) return false;
                targets = selected;
                return true;

                bool Settled(ArcheryRangePoint[] candidate) {
                    // Also fails once this search has used 16 field checks.
                    return fieldChecks - startedChecks < 16 && TargetFieldClear(candidate);
                }

                int[] Choices(int slot) {
                    // A choice must be at least 0.25 m nearer than the slot's old range, 3 m from
                    // every fixed pot and pair-clear with each. Ranges of 24 m or more come first,
                    // then nearness to the profile range, then to the old X.
                    var oldRange = Distance(longRange.Shooter, far[slot - 3]);
                    var preferred = ArcheryRangeVariations.PreferredRange(
                        variation, oldRange, MinimumRange);
                    return Enumerable.Range(0, forwardBank.Count)
                        .Where(index => forwardBank[index].Range <= oldRange - BackStep + Epsilon &&
                            fixedSlots.All(fixedSlot =>
                                Distance(forwardBank[index].Point, field[fixedSlot]) + Epsilon >=
                                    MinimumSpacing &&
                                PairClear(slot, forwardBank[index].Point, fixedSlot, field[fixedSlot])))
                        .OrderBy(index => forwardBank[index].Range < 24f ? 1 : 0)
                        .ThenBy(index => Math.Abs(forwardBank[index].Range - preferred))
                        .ThenBy(index => Math.Abs(forwardBank[index].Point.X - far[slot - 3].X))
                        .ThenBy(index => index).ToArray();
                }

                bool Assign(int depth) {
                    // Depth-first. Each slot tries first the choices farthest from the lines of
                    // fire of pots already placed, rejects any within 3 m of one or not
                    // pair-clear, and a complete field must pass Settled.
                    if (depth == order.Length) return Settled(selected);
                    var slot = order[depth];
                    var placed = order.Take(depth).Select(previous => selected[previous]).ToArray();
                    foreach (var index in available[slot].OrderByDescending(candidateIndex =>
                                 placed.Length == 0
                                     ? float.MaxValue
                                     : placed.Min(previous => PairSeparation(
                                           forwardBank[candidateIndex].Point, previous)))) {
                        // Any of the four budgets ends the whole search with false, not just this
                        // branch.
                        if (assignments >= 2048 || fieldChecks >= 24 ||
                            assignments - startedAssignments >= 512 ||
                            fieldChecks - startedChecks >= 16) return false;
                        // Every tried choice counts, including ones rejected just below.
                        assignments++;
                        var point = forwardBank[index].Point;
                        if (order.Take(depth).Any(previous =>
                                Distance(point, selected[previous]) + Epsilon < MinimumSpacing ||
                                !PairClear(slot, point, previous, selected[previous]))) continue;
                        selected[slot] = point;
                        if (Assign(depth + 1)) return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Nearest shooter distance to the far-band pots, or to all thirteen when the plan has no
        /// bands. Bad plans throw, as there is no problem output.
        /// </summary>
        public static float FarNearestTargetRange(ArcheryRangePlan plan) {
            if (plan == null) throw new ArgumentNullException("plan");
            if (plan.Targets == null || plan.Targets.Count != 13 ||
                !Finite(plan.Shooter) || plan.Targets.Any(p => !Finite(p)) ||
                (plan.Bands != null && !plan.Bands.IsComplete(plan.Targets.Count)))
                throw new ArgumentException(
                    "The range has no complete finite far-target field.", "plan");
            return (plan.Bands?.Far ?? Enumerable.Range(0, plan.Targets.Count).ToArray()).Min(i =>
                Distance(plan.Shooter, plan.Targets[i]));
        }

        /// <summary>
        /// Smallest gap between near and the line of fire to any of the farther points.
        /// </summary>
        static float SightSeparation(ArcheryRangePoint shooter,
                                     ArcheryRangePoint near,
                                     IEnumerable<ArcheryRangePoint> farther) {
            return farther.Min(target => SightDistance(shooter, near, target));
        }

        /// <summary>
        /// Projects near onto the shooter-to-target segment, clamping t to [0, 1]. Example: shooter
        /// (0,0), target (0,-20), near (1,-10) gives t = 200/400 = 0.5, foot (0,-10), result 1.
        /// </summary>
        static float SightDistance(ArcheryRangePoint shooter, ArcheryRangePoint near,
                                   ArcheryRangePoint target) {
            var dx = target.X - shooter.X;
            var dy = target.Y - shooter.Y;
            var t = Math.Max(0f, Math.Min(1f,
                ((near.X - shooter.X) * dx + (near.Y - shooter.Y) * dy) /
                (dx * dx + dy * dy)));
            return Distance(near, new ArcheryRangePoint(
                shooter.X + t * dx, shooter.Y + t * dy));
        }

        /// <summary>
        /// Moves the shooter of a round-zero plan back for a shoot-off round, keeping pots, fence
        /// shift and bands. fieldClear receives each trial shooter and the pot indices to check:
        /// the far band on later rounds with bands, otherwise all thirteen.
        /// </summary>
        public static bool TryAdvance(ArcheryRangeBounds interior,
                                      ArcheryRangePlan roundZero,
                                      Func<ArcheryRangePoint, float, bool> clear,
                                      int round, out ArcheryRangePlan plan,
                                      out string problem,
                                      Func<ArcheryRangePoint, ArcheryRangePoint, bool>
                                          shotClear = null,
                                      Func<ArcheryRangePoint,
                                            IReadOnlyList<int>, bool>
                                          fieldClear = null) {
            if (roundZero == null) throw new ArgumentNullException("roundZero");
            if (clear == null) throw new ArgumentNullException("clear");
            plan = null;
            problem = "The settled archery field is incomplete or invalid.";
            var targets = roundZero.Targets;
            // Same round limits as TryPlan; bands, when present, must be complete for thirteen
            // pots.
            if (roundZero.ShootOffRound != 0 || roundZero.ExtraBack != 0f ||
                round < 0 || round > 20 || !Finite(roundZero.Shooter) ||
                !Finite(roundZero.FenceShift) || targets == null ||
                targets.Count != 13 || targets.Any(p => !Finite(p)) ||
                (roundZero.Bands != null && !roundZero.Bands.IsComplete(targets.Count)) ||
                targets.Any(p => p.Y >= roundZero.Shooter.Y) ||
                !Finite(interior.MinX) || !Finite(interior.MinY) ||
                !Finite(interior.MaxX) || !Finite(interior.MaxY) ||
                interior.MaxX <= interior.MinX || interior.MaxY <= interior.MinY)
                return false;
            // Same test as ClearShowroomPoint: inclusive edge margins, then the callback.
            bool TargetClear(ArcheryRangePoint point, float margin) =>
                point.X >= interior.MinX + margin && point.X <= interior.MaxX - margin &&
                point.Y >= interior.MinY + margin && point.Y <= interior.MaxY - margin &&
                clear(point, margin);
            // Pots need 3 m spacing and 3 m clearance.
            if (Spacing(targets) + Epsilon < MinimumSpacing ||
                targets.Any(p => !TargetClear(p, MinimumSpacing)))
                return false;
            if (roundZero.Bands == null) {
                if (targets.Min(p => Distance(roundZero.Shooter, p)) + Epsilon <
                        MinimumRange) return false;
            } else {
                // Band floors: close 6.6 m, first two middle 22 m, remaining middle 20 m, far 22
                // m.
                if (roundZero.Bands.Close.Any(i => Distance(roundZero.Shooter, targets[i]) +
                        Epsilon < CloseRange) ||
                    roundZero.Bands.Middle.Take(2).Any(i =>
                        Distance(roundZero.Shooter, targets[i]) + Epsilon < MiddleRange) ||
                    roundZero.Bands.Middle.Skip(2).Any(i =>
                        Distance(roundZero.Shooter, targets[i]) + Epsilon < IntermediateMinimumRange) ||
                    roundZero.Bands.Far.Any(i =>
                        Distance(roundZero.Shooter, targets[i]) + Epsilon < MinimumRange))
                    return false;
            }
            // The shift is capped by the room behind and tried downward in 0.25 m steps, as in
            // TryPlan.
            var extra = round * ExtraBackPerRound;
            var targetShift = Math.Min(extra, interior.MaxY - ShooterEdgeClearance - roundZero.Shooter.Y);
            var steps = (int)Math.Floor(Math.Max(0f, targetShift) / BackStep + Epsilon);
            var fartherTargets = round > 0 && roundZero.Bands != null
                ? roundZero.Bands.Far : Enumerable.Range(0, targets.Count).ToArray();
            for (var step = steps; step >= 0; step--) {
                var extraBack = step * BackStep;
                var shooter = new ArcheryRangePoint(
                    roundZero.Shooter.X, roundZero.Shooter.Y + extraBack);
                // A position fails on clearance, on any blocked shot, or when fieldClear rejects
                // it.
                if (!TargetClear(shooter, ShooterEdgeClearance) ||
                    (shotClear != null && targets.Any(p =>
                        !shotClear(shooter, p))) ||
                    (fieldClear != null && !fieldClear(shooter, fartherTargets)))
                    continue;
                foreach (var offset in WaitingOffsets) {
                    var waiting = new ArcheryRangePoint(shooter.X + offset.X,
                                                        shooter.Y + offset.Y);
                    // Here only the 4 m clearance is tested for each waiting offset.
                    if (!TargetClear(waiting, ShooterEdgeClearance)) continue;
                    // The flag is true when less than the round's full extra was used.
                    var candidate = new ArcheryRangePlan(
                        shooter, waiting, roundZero.FenceShift, targets, round, extraBack,
                        extraBack + Epsilon < extra,
                        targets.Min(p => Distance(shooter, p)),
                        Spacing(targets), roundZero.Bands);
                    plan = candidate;
                    problem = string.Empty;
                    return true;
                }
            }
            problem = "The settled archery field has no safe backward shooting and " +
                "waiting places.";
            return false;
        }

        /// <summary>
        /// Returns the first WaitingOffsets entry level with or behind the shooter, at least 4.5 m
        /// away, with 4 m clearance; otherwise default and false.
        /// </summary>
        static bool TryWaitingPlace(ArcheryRangeBounds interior,
                                    Func<ArcheryRangePoint, float, bool> clear,
                                    ArcheryRangePoint shooter,
                                    out ArcheryRangePoint waiting) {
            foreach (var offset in WaitingOffsets) {
                var candidate = new ArcheryRangePoint(shooter.X + offset.X,
                                                      shooter.Y + offset.Y);
                if (candidate.Y >= shooter.Y &&
                    Distance(shooter, candidate) + Epsilon >= WaitingSeparation &&
                    ClearShowroomPoint(interior, clear, candidate,
                                      ShooterEdgeClearance)) {
                    waiting = candidate;
                    return true;
                }
            }
            waiting = default(ArcheryRangePoint);
            return false;
        }

        static bool ClearShowroomPoint(ArcheryRangeBounds interior,
                                       Func<ArcheryRangePoint, float, bool> clear,
                                       ArcheryRangePoint point, float margin) {
            // Edges are inclusive, and the callback runs only for points inside the margins, with
            // the same margin.
            return point.X >= interior.MinX + margin &&
                   point.X <= interior.MaxX - margin &&
                   point.Y >= interior.MinY + margin &&
                   point.Y <= interior.MaxY - margin && clear(point, margin);
        }

        static bool All(ArcheryRangePoint shooter, IEnumerable<ArcheryRangePoint> pots,
                        Func<ArcheryRangePoint, ArcheryRangePoint, bool> shotClear) {
            // A null shotClear counts every shot as clear.
            return shotClear == null || pots.All(p => shotClear(shooter, p));
        }

        /// <summary>
        /// Smallest pairwise distance. With fewer than two points the result stays float.MaxValue
        /// and passes every spacing test.
        /// </summary>
        static float Spacing(IReadOnlyList<ArcheryRangePoint> points) {
            var result = float.MaxValue;
            for (var i = 0; i < points.Count; i++)
                for (var j = i + 1; j < points.Count; j++)
                    result = Math.Min(result, Distance(points[i], points[j]));
            return result;
        }

        /// <summary>
        /// Greedy farthest-point choice: first the point farthest in X from centerX, then
        /// repeatedly the point whose nearest chosen neighbour is farthest, ties to the earlier
        /// entry. Picks leave the caller's list, which needs thirteen or more points. Output runs
        /// nearest row to the shooter first, then by X.
        /// </summary>
        static ArcheryRangePoint[] Spread(
            List<ArcheryRangePoint> available, float centerX) {
            var selected = new List<ArcheryRangePoint>(13);
            while (selected.Count < 13) {
                var next = available.OrderByDescending(p => selected.Count == 0
                    ? Math.Abs(p.X - centerX)
                    : selected.Min(other => Distance(p, other))).First();
                selected.Add(next); available.Remove(next);
            }
            return selected.OrderByDescending(p => p.Y).ThenBy(p => p.X).ToArray();
        }

        static float Distance(ArcheryRangePoint a, ArcheryRangePoint b) {
            // Computed in double and narrowed to float.
            return (float)Math.Sqrt((double)(a.X - b.X) * (a.X - b.X) +
                                    (double)(a.Y - b.Y) * (a.Y - b.Y));
        }

        static bool Finite(ArcheryRangePoint p) {
            return Finite(p.X) && Finite(p.Y);
        }

        static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
