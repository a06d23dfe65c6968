/*
 * Plans a route for a moving cavalry herd around or through the enemy foot in front of it, and
 * checks whether a straight leg between two spots meets spears head on or crosses the herd's own
 * friends. For tries route kinds in order: along a row of archers, along either end of the enemy
 * front line, from behind that line, through a block without spears, and through a gap between
 * blocks. If none is found it tries crossing the end block, then the same tries again while
 * ignoring friends, then a straight charge. Every candidate leg goes through the shared checks
 * HeadOn, OverTheirOwn and ClearTo, and most routes add an optional corner leg from FirstLeg. All
 * geometry is flat 2D, with Spot used both for points and for directions.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Routing checks for a herd already moving.
    /// </summary>
    public static class HerdRoutes
    {
        /// <summary>
        /// Foot whose Spears flag is null counts as carrying spears only when it has at least this
        /// many men.
        /// </summary>
        public const int UnknownSpearsMen = 30;
        /// <summary>
        /// Cosine threshold for HeadOn: the leg must point against the block's facing by at least
        /// this much (dot of the leg and the reversed facing ≥ 0.5).
        /// </summary>
        public const float HeadOnCosine = 0.5f;
        /// <summary>
        /// Looser threshold than HeadOnCosine (0.4226 &lt; 0.5), so legs at wider angles to the
        /// block's front still count as head on; it is the default of HeadOnAny.
        /// </summary>
        public const float WellOffCosine = 0.4226f;
        public const float CrossesDegrees = 70f;
        /// <summary>
        /// Smallest gap, measured across the front, that ThroughAGap will ride through.
        /// </summary>
        public const float LeastGapMetres = 18f;
        public const float GapSideMetres = 3f;
        public const float ArchersInnerMetres = 1f;
        public const float ArchersUnderShare = 0.5f;
        /// <summary>
        /// A far-side route is taken only if it is shorter than this multiple of the near-side
        /// distance from WayAlong.
        /// </summary>
        public const float FarSideTimes = 2f;
        public const float KeepsClearMetres = 4f;
        public const float OnTheEndMetres = 4f;
        /// <summary>
        /// Step used to move the entry further out, both in FromBehind (along the row) and in
        /// AcrossTheEnd (away from the end block).
        /// </summary>
        private const float FurtherOutMetres = 6f;
        /// <summary>
        /// Number of outward steps AcrossTheEnd tries per crossing, so the offsets run 0, 6, …, 30
        /// m.
        /// </summary>
        private const int LooksOut = 6;

        /// <summary>
        /// Only readable foot of at least 10 men qualifies; an explicit Spears value wins,
        /// otherwise size decides (e.g. 25 men with null Spears → false, 30 → true).
        /// </summary>
        public static bool HasSpears(WingEnemy enemy)
        {
            if (enemy.Kind != WingTargetKind.Foot) return false;
            return enemy.Body.Men >= 10
                && (enemy.Spears ?? enemy.Body.Men >= UnknownSpearsMen)
                && CavalryWingPlan.Readable(enemy.Body);
        }

        /// <summary>
        /// Clamps the width to 0–36 and halves it, so a 50 m herd gives 18 and a negative width
        /// gives 0.
        /// </summary>
        public static float HalfLane(float width) => Math.Min(36f, Math.Max(0f, width)) / 2f;

        /// <summary>
        /// Tests whether the leg from→to, taken as a corridor of the given half width, meets the
        /// front of the block while moving against its facing. The block's front is a segment
        /// centred on FrontOf(block) and spanning Width along the block's right vector. It is put
        /// into the leg's own frame (along and across, measured from the leg's midpoint) and
        /// clipped against ±reach/2 and ±half.
        /// </summary>
        public static bool HeadOn(Spot from, Spot to, float half, WingBody block,
            float cosine = HeadOnCosine)
        {
            Spot leg = CavalryWingPlan.Minus(to, from);
            float reach = (float)Math.Sqrt(CavalryWingPlan.Dot(leg, leg));
            // Legs under half a metre have no usable direction, so they never count as head on.
            if (reach < 0.5f) return false;
            Spot along = CavalryWingPlan.Unit(leg);
            Spot faces = CavalryWingPlan.Unit(block.Facing);
            // The dot of the leg with the facing is negative when the leg rides into the block's
            // front; legs from the side or the rear stop here.
            if (-CavalryWingPlan.Dot(along, faces) < cosine) return false;

            Spot across = CavalryWingPlan.RightOf(along);
            Spot his = CavalryWingPlan.RightOf(faces);
            // nearest and across0 give the front's centre relative to the leg's midpoint; gaining
            // and spreadThere give the front's half extent along and across the leg, so each start
            // is the centre minus half the extent and the length is twice it.
            Spot off = CavalryWingPlan.Minus(CavalryWingPlan.FrontOf(block), from);
            float nearest = CavalryWingPlan.Dot(off, along) - reach / 2f;
            float across0 = CavalryWingPlan.Dot(off, across);
            float gaining = CavalryWingPlan.Dot(his, along) * block.Width / 2f;
            float spreadThere = CavalryWingPlan.Dot(his, across) * block.Width / 2f;
            // The two Clip calls share entered and left, which start at 0 and 1, so the across
            // test works on what the along test leaves and both must pass.
            double entered = 0, left = 1;
            return CavalryWingPlan.Clip(nearest - gaining, 2 * gaining, reach / 2, ref entered, ref left)
                && CavalryWingPlan.Clip(across0 - spreadThere, 2 * spreadThere, half, ref entered, ref left);
        }

        /// <summary>
        /// Only enemies that pass HasSpears are tested; each of them uses the same corridor and
        /// threshold.
        /// </summary>
        public static bool HeadOnAny(Spot from, Spot to, float half, IReadOnlyList<WingEnemy> enemies,
            float cosine = WellOffCosine)
        {
            for (int i = 0; i < enemies.Count; i++)
                if (HasSpears(enemies[i]) && HeadOn(from, to, half, enemies[i].Body, cosine)) return true;
            return false;
        }

        /// <summary>
        /// Whether walking straight from one spot to the next rides into spearwood offered head on.
        /// </summary>
        public static bool ComesHeadOn(Spot from, Spot to, float half, IReadOnlyList<WingEnemy> enemies)
        {
            // The corridor is widened by 4 m on each side, so near misses also count, and the
            // looser WellOffCosine angle is used.
            return HeadOnAny(from, to, half + 4f, enemies, WellOffCosine);
        }

        /// <summary>
        /// Checks the leg against every friendly body in field.Friends except the herds themselves.
        /// With comesOn &gt; 0, each friend is first turned into a box aligned with field.Forward
        /// and lengthened forward by comesOn, so ground the friend may cover meanwhile also blocks.
        /// </summary>
        public static bool OverTheirOwn(Spot from, Spot to, float half, in HerdField field,
            float comesOn = 0f)
        {
            IReadOnlyList<WingBody> all = field.Friends;
            for (int i = 0; all != null && i < all.Count; i++)
            {
                WingBody kept = all[i];
                // Bodies listed in field.Herds are skipped, so the moving herd does not block its
                // own path.
                if (IsOneOf(kept, field.Herds)) continue;
                // The box keeps the friend's extent measured along the new axes and is moved
                // forward by comesOn/2, so its rear edge stays put and its front edge grows by
                // comesOn.
                if (comesOn > 0f)
                {
                    Spot along = CavalryWingPlan.Unit(field.Forward);
                    kept = kept with
                    {
                        Middle = new Spot(kept.Middle.X + along.X * comesOn / 2f,
                            kept.Middle.Y + along.Y * comesOn / 2f),
                        Facing = along,
                        Width = 2f * CavalryWingPlan.HalfAlong(kept, CavalryWingPlan.RightOf(along)),
                        Depth = 2f * CavalryWingPlan.HalfAlong(kept, along) + comesOn,
                    };
                }
                if (CavalryWingPlan.BlockedBy(from, to, kept, half)) return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike ClearTo, this uses the bare half width and the default WellOffCosine without the
        /// extra 4 m, and does not sweep friends forward.
        /// </summary>
        public static bool Clear(Spot from, Spot to, float half, in HerdField field)
        {
            return !HeadOnAny(from, to, half, field.Enemies) && !OverTheirOwn(from, to, half, in field);
        }

        /// <summary>
        /// Returns the first route found across several rounds; it can still return null when
        /// Straight finds no target. The later rounds use field.WithoutTheirOwn, so friends are
        /// ignored only after every try that respects them has failed.
        /// </summary>
        public static HerdRoute For(WingBody herd, in HerdField field, int martial, bool linesMet,
            bool archers = true)
        {
            // A NaN or near-zero Forward (squared length under 0.0001) is replaced by the herd's
            // own facing, because every later frame is built from Forward.
            var toward = CavalryWingPlan.Finite(field.Forward)
                && CavalryWingPlan.Dot(field.Forward, field.Forward) >= 0.0001f
                ? field
                : field with { Forward = CavalryWingPlan.Unit(herd.Facing) };
            FoeLine? line = CavalryWingPlan.FrontLineOf(herd, toward.Enemies, toward.Forward, null, linesMet);
            HerdRoute route = First(herd, toward, martial, linesMet, archers, line);
            // AcrossTheEnd is tried with friends respected and sure left false, so it may return
            // null here.
            if (route == null)
            {
                route = AcrossTheEnd(herd, toward);
                if (route == null)
                {
                    // Last round: sure: true makes AcrossTheEnd return a forced crossing when it
                    // can pick an end, and Straight runs only if even that yields nothing.
                    route = First(herd, toward.WithoutTheirOwn, martial, linesMet, archers, line)
                            ?? AcrossTheEnd(herd, toward.WithoutTheirOwn, sure: true)
                            ?? Straight(herd, field.Enemies);
                }
            }
            return route;
        }

        /// <summary>
        /// Tries the route kinds in a fixed order of preference. The archer route and the block
        /// without spears are skipped when the plan is FromTheSide and the herd lines up with some
        /// enemy; the row routes need a front line.
        /// </summary>
        private static HerdRoute First(WingBody herd, in HerdField field, int martial, bool linesMet,
            bool archers, FoeLine? line)
        {
            IReadOnlyList<WingEnemy> enemies = field.Enemies;
            bool fromTheSide = CavalryWingPlan.HerdPlanFor(martial) == HerdPlan.FromTheSide;
            bool alinged = HasALine(herd, enemies);
            // && binds tighter than ||, so this reads (archers && !fromTheSide) || !alinged: with
            // no enemy in line, archers are tried even when archers is false.
            if (archers && !fromTheSide || !alinged)
            {
                HerdRoute route = AlongHisArchers(herd, in field);
                if (route != null) return route;
            }
            if (line != null)
            {
                FoeLine row = line.Value;
                HerdRoute near = AlongARow(HerdWay.NearSide, herd, row, in field, clear: !linesMet);
                if (near != null) return near;
                // The far-side row runs the other way (Far and Near swapped), and its id comes
                // from the front line seen from that end; if none is found there, the near line's
                // id is kept.
                var other = new FoeLine(row.Far, row.Near, AtTheOtherEnd(herd, in field, row, linesMet),
                    row.Comes);
                HerdRoute far = AlongARow(HerdWay.FarSide, herd, other, in field, clear: !linesMet);
                // Example: if the near-side way is 100 m, a far-side route of 190 m is taken and
                // one of 210 m is not.
                if (far != null && far.Metres(herd.Middle) < FarSideTimes * WayAlong(herd, row)) return far;
                // Approaches from behind are tried only when linesMet is set, and they ignore
                // friends along the row.
                if (linesMet)
                {
                    HerdRoute behind = FromBehind(HerdWay.NearSide, herd, row, in field)
                                       ?? FromBehind(HerdWay.FarSide, herd, other, in field);
                    if (behind != null) return behind;
                }
            }
            // A block without spears is charged through only under the same rule that skipped the
            // archer route.
            if (!fromTheSide || !alinged)
            {
                int block = WithoutSpears(herd, in field);
                if (block >= 0) return Through(herd, in field, block);
            }
            // A gap is looked for only when a front line exists; otherwise First returns null.
            return line == null ? null : ThroughAGap(herd, in field);
        }

        /// <summary>
        /// Builds a row that runs across the front at the archers' depth, shifted toward the herd
        /// far enough to clear any of his foot behind or beside them. It returns null when the
        /// archers are small, unreadable, screened, or when too little of their depth would remain
        /// within the lane. `way` only decides which end is Near.
        /// </summary>
        public static FoeLine? ArchersRow(WingBody herd, WingEnemy archers,
            IReadOnlyList<WingEnemy> enemies, Spot forward, Spot way)
        {
            if (archers.Kind != WingTargetKind.Archers || archers.Body.Men < 10
                || !CavalryWingPlan.Readable(archers.Body)) return null;
            // toUs points from the enemy toward the herd (against Forward) and across is its
            // right; all extents below are measured along these two axes.
            Spot along = CavalryWingPlan.Unit(forward);
            Spot toUs = new(-along.X, -along.Y);
            Spot across = CavalryWingPlan.RightOf(toUs);
            float centreAcross = CavalryWingPlan.Dot(archers.Body.Middle, across);
            float halfAcross = CavalryWingPlan.HalfAlong(archers.Body, across);
            float centreOut = CavalryWingPlan.Dot(archers.Body.Middle, toUs);
            float halfOut = CavalryWingPlan.HalfAlong(archers.Body, toUs);
            float half = HalfLane(herd.Width);
            float nearest = centreOut;
            for (int i = 0; i < enemies.Count; i++)
            {
                WingEnemy foe = enemies[i];
                // Only foot with spears or in line with the herd (IsOfHisFoot) can push the row
                // out or screen the archers.
                if (!IsOfHisFoot(herd, foe)) continue;
                float clear = halfAcross + CavalryWingPlan.HalfAlong(foe.Body, across)
                              - Math.Abs(CavalryWingPlan.Dot(foe.Body.Middle, across) - centreAcross);
                // clear is the overlap across between the foe and the archers (positive means
                // overlapping). A foe level with or behind the archers' centre that overlaps
                // pushes the row out to its front plus 1 m plus half a lane. A foe nearer the herd
                // that overlaps by more than 12 m screens the archers and drops the row.
                if (CavalryWingPlan.Dot(foe.Body.Middle, toUs) <= centreOut)
                    nearest = clear > 0f ? Math.Max(nearest, CavalryWingPlan.FrontTo(foe.Body, toUs)
                                                             + 1f + half) : nearest;
                else if (clear > 12f) return null;
            }
            // At least half the archers' depth must lie beyond the lane's far edge (nearest −
            // half). Example: centreOut 100, halfOut 5, half 18: nearest 110 leaves 105 − 92 = 13
            // ≥ 5 and passes, while nearest 120 leaves 105 − 102 = 3 and fails.
            if (centreOut + halfOut - (nearest - half) < 2f * halfOut * 0.5f) return null;

            // When way points along +across, Near is the −across end, so the row is walked in the
            // direction of way.
            bool comesFromTheLeft = CavalryWingPlan.Dot(way, across) >= 0f;
            // Comes is only the part of the archers' velocity toward the herd; motion away from it
            // counts as zero, and a NaN velocity as none.
            float toward = CavalryWingPlan.Finite(archers.Velocity)
                ? Math.Max(0f, CavalryWingPlan.Dot(archers.Velocity, toUs)) : 0f;
            Spot At(float where) => new(across.X * where + toUs.X * nearest,
                across.Y * where + toUs.Y * nearest);
            // Both ends sit at depth nearest along toUs, at the archers' across edges.
            return new FoeLine(At(comesFromTheLeft ? centreAcross - halfAcross : centreAcross + halfAcross),
                At(comesFromTheLeft ? centreAcross + halfAcross : centreAcross - halfAcross),
                archers.Id, new Spot(toUs.X * toward, toUs.Y * toward));
        }

        /// <summary>
        /// Gives the first waypoint for reaching enter: enter itself when the direct leg is clear,
        /// otherwise the shortest clear corner around the extent of his foot, or null. corner
        /// reports the chosen corner (0–3), or −1 when the direct leg was used or nothing was
        /// found.
        /// </summary>
        public static Spot? FirstLeg(WingBody herd, Spot enter, Spot faces, float width, in HerdField field,
            out int corner, int held = -1)
        {
            IReadOnlyList<WingEnemy> enemies = field.Enemies;
            corner = -1;
            // The direct leg is checked with ClearTo, including the spot where the herd would rest
            // behind enter.
            if (ClearTo(herd, herd.Middle, enter, faces, width, in field)) return enter;
            float half = HalfLane(width > 0f ? Math.Min(width, herd.Width) : herd.Width);
            Spot along = CavalryWingPlan.Unit(field.Forward);
            Spot toUs = new(-along.X, -along.Y);
            Spot across = CavalryWingPlan.RightOf(toUs);
            // far and near end up as the lowest and highest across edges of his foot; from is the
            // largest front toward the herd, and out0 the lowest rear edge.
            float far = float.MaxValue, near = float.MinValue;
            float from = float.MinValue, out0 = float.MaxValue;
            for (int i = 0; i < enemies.Count; i++)
            {
                WingEnemy foe = enemies[i];
                if (!IsOfHisFoot(herd, foe)) continue;
                float middle = CavalryWingPlan.Dot(foe.Body.Middle, across);
                float unto = CavalryWingPlan.HalfAlong(foe.Body, across);
                far = Math.Min(far, middle - unto);
                near = Math.Max(near, middle + unto);
                from = Math.Max(from, CavalryWingPlan.FrontTo(foe.Body, toUs));
                out0 = Math.Min(out0, CavalryWingPlan.Dot(foe.Body.Middle, toUs)
                                      - CavalryWingPlan.HalfAlong(foe.Body, toUs));
            }
            // far > near only when no foot passed IsOfHisFoot, leaving no box to go round, so
            // there is no corner to offer.
            if (far > near) return null;
            Spot? best = null;
            float bestMetres = float.MaxValue;
            // Corner i: even i uses the low across side (far − 30) and odd i the high side (near +
            // 30); i < 2 sits 30 m toward the herd from the front, i ≥ 2 sits 30 m beyond the
            // rear.
            for (int i = 0; i < 4; i++)
            {
                float towards = i % 2 == 0 ? far - 30f : near + 30f;
                float backOff = i < 2 ? from + 30f : out0 - 30f;
                Spot corner0 = new(across.X * towards + toUs.X * backOff, across.Y * towards + toUs.Y * backOff);
                // The held corner scores float.MinValue, so when it passes the checks it beats
                // every other corner regardless of distance.
                float outBy = i == held ? float.MinValue
                    : CavalryWingPlan.MetresBetween(herd.Middle, corner0)
                      + CavalryWingPlan.MetresBetween(corner0, enter);
                // Each corner needs a leg from the herd that is neither head on nor over friends
                // swept forward by ComesOn, plus a clear onward leg to enter; among those the
                // shortest herd→corner→enter total wins.
                if (outBy >= bestMetres || ComesHeadOn(herd.Middle, corner0, half, enemies)
                    || OverTheirOwn(herd.Middle, corner0, half, in field,
                        ComesOn(herd, corner0, in field))
                    || !ClearTo(herd, corner0, enter, faces, width, in field)) continue;
                best = corner0;
                bestMetres = outBy;
                corner = i;
            }
            return best;
        }

        /// <summary>
        /// A positive width narrows the lane to min(width, herd.Width); both the place and the spot
        /// the herd would rest behind it must be reachable without meeting spears head on or
        /// crossing friends swept forward.
        /// </summary>
        public static bool ClearTo(WingBody herd, Spot from, Spot place, Spot faces, float width,
            in HerdField field)
        {
            float half = HalfLane(width > 0f ? Math.Min(width, herd.Width) : herd.Width);
            // The rest spot lies half the herd's depth (as reshaped to width) behind place,
            // against faces.
            Spot rests = Rests(herd, place, faces, width);
            float comesOn = ComesOn(herd, place, in field);
            return !ComesHeadOn(from, place, half, field.Enemies)
                   && !ComesHeadOn(from, rests, half, field.Enemies)
                   && !OverTheirOwn(from, place, half, in field, comesOn)
                   && !OverTheirOwn(from, rests, half, in field, comesOn);
        }

        /// <summary>
        /// Grows with pace and with distance; e.g. pace 1 over 70 m gives 2 × 1 × 70 / 7 = 20 m of
        /// forward sweep. Negative pace gives 0.
        /// </summary>
        private static float ComesOn(WingBody herd, Spot place, in HerdField field)
            => 2f * Math.Max(0f, field.Pace) * CavalryWingPlan.MetresBetween(herd.Middle, place) / 7f;

        /// <summary>
        /// Returns the index of the nearest readable foot block of 10 or more men without spears
        /// whose Through point can be reached cleanly, or −1. When any enemy lines up with the
        /// herd, only in-line blocks count.
        /// </summary>
        public static int WithoutSpears(WingBody herd, in HerdField field)
        {
            IReadOnlyList<WingEnemy> enemies = field.Enemies;
            bool aligned = HasALine(herd, enemies);
            int block = -1;
            float best = float.MaxValue;
            for (int i = 0; i < enemies.Count; i++)
            {
                WingEnemy foe = enemies[i];
                // The ordering test (gap ≥ best) comes first, so farther blocks are dropped before
                // the costlier path checks.
                if (foe.Kind != WingTargetKind.Foot || foe.Body.Men < 10 || !CavalryWingPlan.Readable(foe.Body)
                    || HasSpears(foe) || (aligned && !CavalryWingPlan.InALine(herd, foe))) continue;
                float gap = CavalryWingPlan.Gap(herd, foe.Body);
                Spot through = CavalryWingPlan.Through(herd, foe.Body);
                if (gap >= best || ComesHeadOn(herd.Middle, through, HalfLane(herd.Width), enemies)
                    || OverTheirOwn(herd.Middle, through, HalfLane(herd.Width), in field)) continue;
                block = i;
                best = gap;
            }
            return block;
        }

        /// <summary>
        /// Picks a way to back out from a block that holds the herd: to the block's right, to its
        /// left, or straight back along its facing, each far enough to clear the block's edge plus
        /// OutBy(herd.Depth). Options that run head on into holds are dropped, so the result is
        /// null if all three do.
        /// </summary>
        public static Spot? WayOut(WingBody herd, WingEnemy holds, in HerdField field,
            Spot? tried = null)
        {
            Spot along = CavalryWingPlan.Unit(holds.Body.Facing);
            Spot across = CavalryWingPlan.RightOf(along);
            Spot sidewaysOfThem = CavalryWingPlan.Minus(herd.Middle, holds.Body.Middle);
            float sideways = CavalryWingPlan.Dot(sidewaysOfThem, across);
            float lengthways = CavalryWingPlan.Dot(sidewaysOfThem, along);
            float half = HalfLane(herd.Width);
            Spot? pick = null;
            int bestScore = int.MaxValue;
            float bestMetres = float.MaxValue;

            // Option 0 is the block's right (across), 1 its left, and 2 against its facing.
            for (int option = 0; option < 3; option++)
            {
                Spot sideways0 = option == 1 ? new Spot(-across.X, -across.Y)
                    : option == 0 ? across : new Spot(-along.X, -along.Y);
                // free is the distance from the herd's centre to the block's edge in that
                // direction; e.g. width 40 with the herd 5 m to the right gives 15 m for option 0
                // and 25 m for option 1. Negative free is treated as 0.
                float free = option == 1 ? holds.Body.Width / 2f + sideways
                    : option == 0 ? holds.Body.Width / 2f - sideways
                    : holds.Body.Depth / 2f + lengthways;
                float paces = Math.Max(0f, free) + CavalryWingPlan.OutBy(herd.Depth);
                Spot out0 = new(herd.Middle.X + sideways0.X * paces, herd.Middle.Y + sideways0.Y * paces);
                // Leaving straight into the holding block's front (cosine 0.5) is never allowed,
                // whether or not it has spears.
                if (HeadOn(herd.Middle, out0, half, holds.Body, 0.5f)) continue;
                // Penalties add as bits so a worse problem always outweighs all smaller ones: 8
                // for head on into any spears, 4 for crossing friends, 2 for repeating the tried
                // direction (dot > 0.9), 1 for running into another non-riding body of 10 or more.
                int score = (HeadOnAny(herd.Middle, out0, half, field.Enemies) ? 8 : 0)
                            + (OverTheirOwn(herd.Middle, out0, half, in field) ? 4 : 0)
                            + (tried.HasValue && CavalryWingPlan.Dot(tried.Value, sideways0) > 0.9f
                                ? 2 : 0) + (RunsInto(herd.Middle, out0, half, field.Enemies, holds.Id) ? 1 : 0);
                // Lower score wins; on an equal score the shorter move wins.
                if (score >= bestScore && !(score == bestScore && paces < bestMetres)) continue;
                pick = out0;
                bestScore = score;
                bestMetres = paces;
            }
            return pick;
        }

        /// <summary>
        /// Tries every enemy in both directions across the front and keeps the shortest route along
        /// an archer row; friends are respected (clear: true).
        /// </summary>
        private static HerdRoute AlongHisArchers(WingBody herd, in HerdField field)
        {
            IReadOnlyList<WingEnemy> enemies = field.Enemies;
            Spot across = CavalryWingPlan.RightOf(CavalryWingPlan.Unit(field.Forward));
            HerdRoute best = null;
            for (int i = 0; i < enemies.Count; i++)
            for (int way = 0; way < 2; way++)
            {
                FoeLine? row = ArchersRow(herd, enemies[i], enemies, field.Forward,
                    way == 0 ? across : new Spot(-across.X, -across.Y));
                if (row == null) continue;
                HerdRoute route = AlongARow(HerdWay.AlongHisArchers, herd, row.Value, in field, clear: true);
                // Metres is measured from the herd's current middle, so routes are compared by the
                // ground still to cover.
                if (route != null && (best == null || route.Metres(herd.Middle) < best.Metres(herd.Middle)))
                    best = route;
            }
            return best;
        }

        /// <summary>
        /// Returns null when the row has no direction (Toward gives null). A herd already beside
        /// the row with a clear run to leave gets a one-waypoint route; otherwise the approach is
        /// planned by From with the default entry.
        /// </summary>
        private static HerdRoute AlongARow(HerdWay way, WingBody herd, FoeLine row, in HerdField field,
            bool clear)
        {
            if (CavalryWingPlan.Toward(row.Near, row.Far) is not { } along) return null;
            Spot leave = CavalryWingPlan.AlongTheLine(row, herd.Depth);
            // The 36 and along arguments match those passed by From, so both route shapes carry
            // the same lane and heading.
            if (CavalryWingPlan.IsBeside(herd, row) && ClearAlong(herd, herd.Middle, leave, along, in field, clear))
                return new HerdRoute(way, row.Id, new[] { leave }, -1, 36f, along, null);
            return From(way, herd, row, along, null, in field, clear);
        }

        /// <summary>
        /// Slides the entry along the row from its Near end in FurtherOutMetres steps up to half
        /// its length, e.g. a 40 m row tries offsets 0, 6, 12 and 18. Friends are ignored on the
        /// run along the row.
        /// </summary>
        private static HerdRoute FromBehind(HerdWay way, WingBody herd, FoeLine row, in HerdField field)
        {
            if (CavalryWingPlan.Toward(row.Near, row.Far) is not { } along) return null;
            float wide = CavalryWingPlan.MetresBetween(row.Near, row.Far) / 2f;
            // inside 0 is always tried, so even a row shorter than a step gets one attempt.
            for (float inside = 0; inside <= wide; inside += FurtherOutMetres)
            {
                HerdRoute route = From(way, herd, row, along, inside, in field, clear: false);
                if (route != null) return route;
            }
            return null;
        }

        /// <summary>
        /// Builds enter→leave along the row, adding a corner first when FirstLeg needs one. The run
        /// is checked from the rest spot behind enter, not from enter, so the herd's own depth is
        /// covered.
        /// </summary>
        private static HerdRoute From(HerdWay way, WingBody herd, FoeLine row, Spot along, float? inside,
            in HerdField field, bool clear)
        {
            Spot leave = CavalryWingPlan.AlongTheLine(row, herd.Depth);
            Spot enter = EnterOf(row, inside, field.Forward);
            // Rests uses width 36, so a herd wider than 36 m is treated as deeper.
            Spot held = Rests(herd, enter, along, 36f);
            if (!ClearAlong(herd, held, leave, along, in field, clear)) return null;
            Spot? first = FirstLeg(herd, enter, along, 36f, in field, out int corner, -1);
            // The fourth HerdRoute argument equals the index of enter in the waypoint array: 1
            // after a corner, 0 otherwise.
            return first == null ? null : new HerdRoute(way, row.Id,
                corner >= 0 ? new[] { first.Value, enter, leave } : new[] { enter, leave },
                corner >= 0 ? 1 : 0, 36f, along, inside);
        }

        /// <summary>
        /// Pace is set to 0 so ComesOn gives 0 and friends are not swept forward on the run along a
        /// row; with clear false friends are ignored entirely.
        /// </summary>
        private static bool ClearAlong(WingBody herd, Spot from, Spot leave, Spot along,
            in HerdField field, bool clear)
        {
            return ClearTo(herd, from, leave, along, 36f,
                (clear ? field : field.WithoutTheirOwn) with { Pace = 0f });
        }

        /// <summary>
        /// When width is below the herd's width, DeepAt makes the herd deeper, so the rest spot
        /// moves further back.
        /// </summary>
        internal static Spot Rests(WingBody herd, Spot place, Spot faces, float width)
        {
            float down = DeepAt(herd, width) / 2f;
            return new Spot(place.X - faces.X * down, place.Y - faces.Y * down);
        }

        /// <summary>
        /// With no offset, the entry is BesideTheLine. With an offset it lies that far along the
        /// row from Near and 30 m further along Forward.
        /// </summary>
        public static Spot EnterOf(FoeLine row, float? inside, Spot forward)
        {
            if (inside is not { } over) return CavalryWingPlan.BesideTheLine(row);
            Spot lengthwise = CavalryWingPlan.Unit(CavalryWingPlan.Minus(row.Far, row.Near));
            Spot along = CavalryWingPlan.Unit(forward);
            return new Spot(row.Near.X + lengthwise.X * over + along.X * 30f,
                row.Near.Y + lengthwise.Y * over + along.Y * 30f);
        }

        /// <summary>
        /// The near-side distance: from the herd to the entry beside the row, then along to the
        /// leave point.
        /// </summary>
        private static float WayAlong(WingBody herd, FoeLine row)
        {
            Spot beside = CavalryWingPlan.BesideTheLine(row);
            return CavalryWingPlan.MetresBetween(herd.Middle, beside)
                   + CavalryWingPlan.MetresBetween(beside, CavalryWingPlan.AlongTheLine(row, herd.Depth));
        }

        /// <summary>
        /// Looks for a front line seen from the Far end toward Near and returns its id; when there
        /// is none, the near line's id is reused.
        /// </summary>
        private static int AtTheOtherEnd(WingBody herd, in HerdField field, FoeLine near, bool linesMet)
        {
            return CavalryWingPlan.Toward(near.Far, near.Near)
                   is { } toThem && CavalryWingPlan.FrontLineOf(herd, field.Enemies, field.Forward, toThem,
                       linesMet) is { } far
                ? far.Id : near.Id;
        }

        /// <summary>
        /// Always returns a route to the block's Through point; the clear result only switches the
        /// fifth HerdRoute value between 0 and 36.
        /// </summary>
        private static HerdRoute Through(WingBody herd, in HerdField field, int block)
        {
            IReadOnlyList<WingEnemy> enemies = field.Enemies;
            Spot gap = CavalryWingPlan.Through(herd, enemies[block].Body);
            // Unlike HalfLane, this half width is not capped at 18 m.
            float half = Math.Max(0f, herd.Width) / 2f;
            bool clear = !ComesHeadOn(herd.Middle, gap, half, enemies)
                         && !OverTheirOwn(herd.Middle, gap, half, in field);
            return new HerdRoute(HerdWay.ThroughABlock, enemies[block].Id, new[] { gap }, -1,
                clear ? 0f : 36f, default, null);
        }

        /// <summary>
        /// Searches for a gap between two in-front blocks that is at least LeastGapMetres wide. The
        /// route rides to a point 30 m before the gap, through it to the depth of the front line,
        /// and then turns out past the farther end of that line. The shortest route whose legs are
        /// all clear wins.
        /// </summary>
        private static HerdRoute ThroughAGap(WingBody herd, in HerdField field)
        {
            IReadOnlyList<WingEnemy> enemies = field.Enemies;
            // The front line is asked for with linesMet true, whatever the caller's linesMet.
            if (CavalryWingPlan.FrontLineOf(herd, enemies, field.Forward, null, true) is not { } near) return null;
            Spot along = CavalryWingPlan.Unit(field.Forward);
            Spot toUs = new(-along.X, -along.Y);
            Spot across = CavalryWingPlan.RightOf(toUs);
            Spot PointAt(float where, float outBy) => new(across.X * where + toUs.X * outBy,
                across.Y * where + toUs.Y * outBy);

            // Foremost is the largest front toward the herd among in-line enemies; InFront keeps
            // blocks within 20 m behind it, so blocks far back do not make gaps.
            float foremost = Foremost(herd, enemies, toUs);
            HerdRoute best = null;
            for (int at = 0; at < enemies.Count; at++)
            {
                if (!InFront(herd, enemies[at], toUs, foremost)) continue;
                float span = CavalryWingPlan.Dot(enemies[at].Body.Middle, across)
                             + CavalryWingPlan.HalfAlong(enemies[at].Body, across);
                float wide = float.MaxValue;
                for (int i = 0; i < enemies.Count; i++)
                {
                    float middle = CavalryWingPlan.Dot(enemies[i].Body.Middle, across);
                    float unto = CavalryWingPlan.HalfAlong(enemies[i].Body, across);
                    // Among the other in-front blocks reaching past this block's high edge (span),
                    // wide keeps the lowest low edge, so the gap is measured to the next block
                    // across.
                    if (i != at && middle + unto > span && InFront(herd, enemies[i], toUs, foremost))
                        wide = Math.Min(wide, middle - unto);
                }
                // Example: span 10 and wide 40 give a 30 m gap, which passes; a block with nothing
                // beyond it leaves wide at MaxValue and is skipped.
                if (wide == float.MaxValue || wide - span < LeastGapMetres) continue;
                // The lane is the gap less 6 m, capped at 36; the 30 m gap above gives a 24 m lane
                // centred at reach = 25.
                float lane = Math.Min(36f, wide - span - 6f);
                float reach = (span + wide) / 2f;
                float passedOut = CavalryWingPlan.Dot(near.Near, toUs);
                float huddled = CavalryWingPlan.Dot(near.Near, across);
                float far = CavalryWingPlan.Dot(near.Far, across);
                // Whichever line end lies farther across from the gap centre is the one to turn
                // round; a tie picks Far.
                float claimedTo = Math.Abs(far - reach) >= Math.Abs(huddled - reach) ? far : huddled;
                Spot take = PointAt(reach, foremost + 30f);
                Spot onward = PointAt(reach, passedOut - DeepAt(herd, lane) / 2f);
                // turnTo lies OutBy(herd.Depth) beyond that end on the side away from the gap; if
                // the end sits exactly at the gap centre, Sign is 0 and no offset is added.
                Spot turnTo = PointAt(claimedTo + Math.Sign(claimedTo - reach)
                                      * CavalryWingPlan.OutBy(herd.Depth), passedOut);
                float laneHalf = HalfLane(Math.Min(lane, herd.Width));
                // still is the line's speed toward the herd. startFrom divides the distance to the
                // take point (less half the herd's depth) by 4 + still, and TakeAt moves the point
                // toward the herd by 2 × still for each unit of that, so cover allows for the line
                // coming on.
                float still = (float)Math.Sqrt(CavalryWingPlan.Dot(near.Comes, near.Comes));
                float startFrom = Math.Max(0f, CavalryWingPlan.MetresBetween(herd.Middle, take)
                                               - DeepAt(herd, lane) / 2f)
                                  / (4f + still);
                Spot TakeAt(float pace) => PointAt(reach, foremost + 30f + DeepAt(herd, lane)
                                                          + 2f * still * pace);
                Spot cover = TakeAt(startFrom);
                // The leg from take to cover must not cross friends, and take→onward→turnTo must
                // pass Clear at the lane's half width.
                if (OverTheirOwn(take, cover, laneHalf, in field)
                    || !Clear(take, onward, laneHalf, in field)
                    || !Clear(onward, turnTo, laneHalf, in field)) continue;
                Spot? first = FirstLeg(herd, take, along, lane, in field, out int corner, -1);
                if (first == null) continue;
                var route = new HerdRoute(HerdWay.ThroughAGap, enemies[at].Id,
                    corner >= 0 ? new[] { first.Value, take, onward, turnTo } : new[] { take, onward, turnTo },
                    corner >= 0 ? 1 : 0, lane, default, null);
                if (best == null || route.Metres(herd.Middle) < best.Metres(herd.Middle)) best = route;
            }
            return best;
        }

        /// <summary>
        /// Crosses the near or far end block of the enemy front, trying both ends and several
        /// crossing angles and outward offsets, and keeps the shortest clear route. With sure set
        /// and nothing clear, it returns an unchecked slanted crossing of the end nearer the herd.
        /// </summary>
        private static HerdRoute AcrossTheEnd(WingBody herd, in HerdField field, bool sure = false)
        {
            IReadOnlyList<WingEnemy> enemies = field.Enemies;
            Spot along = CavalryWingPlan.Unit(field.Forward);
            Spot toUs = new(-along.X, -along.Y);
            Spot across = CavalryWingPlan.RightOf(toUs);
            (int near, int far) = Ends(herd, enemies, toUs, across);
            // Ends only returns −1 when no enemy is in front and no foot of 10 or more men exists.
            if (near < 0) return null;
            float herdAt = CavalryWingPlan.Dot(herd.Middle, across);
            float nearAt = CavalryWingPlan.Dot(enemies[near].Body.Middle, across)
                           - CavalryWingPlan.HalfAlong(enemies[near].Body, across);
            float farAt = CavalryWingPlan.Dot(enemies[far].Body.Middle, across)
                          + CavalryWingPlan.HalfAlong(enemies[far].Body, across);
            // cutFar is true when the herd's across position is nearer the far end's outer edge;
            // only the forced route uses it.
            bool cutFar = Math.Abs(herdAt - farAt) < Math.Abs(herdAt - nearAt);

            HerdRoute best = null;
            for (int span = 0; span < 2; span++)
            {
                WingEnemy block = enemies[span == 0 ? far : near];
                Spot outward = span == 0 ? across : new Spot(-across.X, -across.Y);
                // When the two ends are the same block, or the block faces along outward (Guards),
                // the outer-side crossing is also tried; otherwise it starts at AtASlant.
                // Crossings then run in enum order up to FromItsInnerSide.
                for (Crossing crossing = near == far || Guards(block.Body, outward)
                     ? Crossing.FromItsOuterSide : Crossing.AtASlant;
                     crossing <= Crossing.FromItsInnerSide; crossing++)
                for (int step = 0; step < LooksOut; step++)
                {
                    (Spot enter, Spot leave) = Across(herd, block.Body, outward, toUs, crossing,
                        step * FurtherOutMetres);
                    HerdRoute route = Crosses(herd, block, enter, leave, in field);
                    if (route == null) continue;
                    best = best == null || route.Metres(herd.Middle) < best.Metres(herd.Middle)
                        ? route : best;
                    // break only leaves the step loop: the smallest offset that works is kept for
                    // this crossing, and the next crossing is still tried.
                    break;
                }
            }
            // Without sure, null is returned when nothing was clear.
            if (best != null || !sure) return best;
            int squares = cutFar ? far : near;
            (Spot enter0, Spot leave0) = Across(herd, enemies[squares].Body,
                cutFar ? across : new Spot(-across.X, -across.Y), toUs, Crossing.AtASlant, 0f);
            return new HerdRoute(HerdWay.AcrossTheEnd, enemies[squares].Id, new[] { enter0, leave0}, 0,
                36f, default, null);
        }

        /// <summary>
        /// Returns enter and leave points for crossing the block along a track. The track is
        /// straight across the block's width for the inner and outer sides, or at 70° to its facing
        /// for AtASlant. The crossing point is moved further outward (or away from the herd) by
        /// further, and enter starts 30 m outside the block.
        /// </summary>
        private static (Spot enter, Spot leave) Across(WingBody herd, WingBody block, Spot outward, Spot toUs,
            Crossing crossing, float further)
        {
            Spot faces = CavalryWingPlan.Unit(block.Facing);
            Spot his = CavalryWingPlan.RightOf(faces);
            bool guards = Guards(block, outward);
            // For a guarding block, across is the side of its right axis pointing away from the
            // herd; otherwise it is the side pointing outward.
            Spot across = (guards ? -CavalryWingPlan.Dot(his, toUs) : CavalryWingPlan.Dot(his, outward)) >= 0f
                ? his : new Spot(-his.X, -his.Y);
            const double slant = 70 * Math.PI / 180;
            // For the slant, the track is sin 70° across plus cos 70° against the facing, so the
            // herd enters from the block's front.
            float pace = crossing == Crossing.AtASlant ? (float)Math.Cos(slant) : 0f;
            float turn = crossing == Crossing.FromItsInnerSide ? 1f
                : crossing == Crossing.AtASlant ? (float)Math.Sin(slant) : -1f;
            Spot track = new(across.X * turn - faces.X * pace, across.Y * turn - faces.Y * pace);
            // The slanted crossing of a block that does not guard aims a third of its width out
            // from its middle, toward across.
            float slide = crossing == Crossing.AtASlant && !guards ? block.Width / 3f : 0f;
            Spot sideward = crossing == Crossing.AtASlant || guards ? outward : new Spot(-toUs.X, -toUs.Y);
            Spot point = new(block.Middle.X + across.X * slide + sideward.X * further,
                block.Middle.Y + across.Y * slide + sideward.Y * further);
            // Dividing by pace (cos 70°) makes the enter point lie exactly depth/2 + 30 m in front
            // of the crossing point along the facing; the square crossings start width/2 + 30 m to
            // the side.
            float paces = crossing == Crossing.AtASlant ? (block.Depth / 2f + 30f) / pace
                : block.Width / 2f + 30f;
            float leavingPaces = CavalryWingPlan.HalfAlong(block, track) + CavalryWingPlan.OutBy(herd.Depth);
            return (new Spot(point.X - track.X * paces, point.Y - track.Y * paces),
                new Spot(point.X + track.X * leavingPaces, point.Y + track.Y * leavingPaces));
        }

        /// <summary>
        /// True when the block's right axis is within 60° of perpendicular to outward (|dot| &lt;
        /// 0.5), so it faces, or has its back, roughly toward outward.
        /// </summary>
        private static bool Guards(WingBody block, Spot outward)
        {
            return Math.Abs(CavalryWingPlan.Dot(CavalryWingPlan.RightOf(CavalryWingPlan.Unit(block.Facing)),
                       outward)) < 0.5f;
        }

        /// <summary>
        /// Accepts a crossing only if the enter→leave track crosses the block at a lane narrowed by
        /// 4 m, and the run from the rest spot behind enter to leave neither meets spears head on
        /// nor crosses friends. Then a first leg to enter is added when FirstLeg needs one.
        /// </summary>
        private static HerdRoute Crosses(WingBody herd, WingEnemy block, Spot enter, Spot leave,
            in HerdField field)
        {
            float half = HalfLane(herd.Width);
            Spot sideward = CavalryWingPlan.Unit(CavalryWingPlan.Minus(leave, enter));
            Spot rests = Rests(herd, enter, sideward, 36f);
            // Math.Max keeps the narrowed half lane at least 0 for lanes of 4 m or less.
            if (!CavalryWingPlan.Crosses(enter, leave, block.Body, Math.Max(0f, half - 4f))
                || ComesHeadOn(rests, leave, half, field.Enemies)
                || OverTheirOwn(rests, leave, half, in field)) return null;
            Spot? first = FirstLeg(herd, enter, sideward, 36f, in field, out int corner, -1);
            return first == null ? null : new HerdRoute(HerdWay.AcrossTheEnd, block.Id,
                corner >= 0 ? new[] { first.Value, enter, leave } : new[] { enter, leave },
                corner >= 0 ? 1 : 0, 36f, default, null);
        }

        /// <summary>
        /// Finds the in-front enemies with the lowest and highest across edges. beside tracks the
        /// foot of 10 or more men with the smallest Gap, in front or not, and is returned for both
        /// ends when nothing is in front.
        /// </summary>
        private static (int near, int far) Ends(WingBody herd, IReadOnlyList<WingEnemy> enemies,
            Spot toUs, Spot across)
        {
            float foremost = Foremost(herd, enemies, toUs);
            int near = -1, far = -1, beside = -1;
            float nearAt = float.MaxValue, farAt = float.MinValue, runAt = float.MaxValue;
            for (int i = 0; i < enemies.Count; i++)
            {
                WingEnemy foe = enemies[i];
                // Gap is computed twice only when the foe wins; ties keep the earlier index.
                if (foe.Kind == WingTargetKind.Foot && foe.Body.Men >= 10
                    && CavalryWingPlan.Gap(herd, foe.Body) < runAt) { runAt = CavalryWingPlan.Gap(herd, foe.Body); beside = i; }
                if (!InFront(herd, foe, toUs, foremost)) continue;
                float middle = CavalryWingPlan.Dot(foe.Body.Middle, across);
                float unto = CavalryWingPlan.HalfAlong(foe.Body, across);
                if (middle - unto < nearAt) { near = i; nearAt = middle - unto; }
                if (middle + unto > farAt) { far = i; farAt = middle + unto; }
            }
            // When nothing is in front and no foot qualifies, beside stays −1, so both ends are
            // −1.
            return near < 0 ? (beside, beside) : (near, far);
        }

        /// <summary>
        /// Single-waypoint route through whatever StraightTarget picks; null when it returns a
        /// negative index.
        /// </summary>
        private static HerdRoute Straight(WingBody herd, IReadOnlyList<WingEnemy> enemies)
        {
            int block = CavalryWingPlan.StraightTarget(herd, enemies);
            return block < 0 ? null : new HerdRoute(HerdWay.Straight, enemies[block].Id,
                new[] { CavalryWingPlan.Through(herd, enemies[block].Body) }, -1, 0f, default, null);
        }

        /// <summary>
        /// Foot counts as his when it carries spears or lines up with the herd.
        /// </summary>
        private static bool IsOfHisFoot(WingBody herd, WingEnemy enemy)
            => HasSpears(enemy) || CavalryWingPlan.InALine(herd, enemy);

        private static bool HasALine(WingBody herd, IReadOnlyList<WingEnemy> enemies)
        {
            for (int i = 0; i < enemies.Count; i++) if (CavalryWingPlan.InALine(herd, enemies[i])) return true;
            return false;
        }

        /// <summary>
        /// Returns float.MinValue when no enemy is in line, so every in-line check against it
        /// passes.
        /// </summary>
        private static float Foremost(WingBody herd, IReadOnlyList<WingEnemy> enemies, Spot toUs)
        {
            float ahead = float.MinValue;
            for (int i = 0; i < enemies.Count; i++)
                if (CavalryWingPlan.InALine(herd, enemies[i]))
                    ahead = Math.Max(ahead, CavalryWingPlan.FrontTo(enemies[i].Body, toUs));
            return ahead;
        }

        /// <summary>
        /// Example: with foremost 100, an in-line block whose front is at 85 is in front and one at
        /// 75 is not.
        /// </summary>
        private static bool InFront(WingBody herd, WingEnemy enemy, Spot toUs, float foremost)
            => CavalryWingPlan.InALine(herd, enemy) && CavalryWingPlan.FrontTo(enemy.Body, toUs) >= foremost - 20f;

        /// <summary>
        /// Keeps the herd's area when it narrows: depth 10 and width 40 at a 20 m lane give depth
        /// 20. Widths that are 0 or less, or at least the herd's width, leave the depth as it is.
        /// </summary>
        private static float DeepAt(WingBody herd, float width)
            => width > 0f && width < herd.Width ? herd.Depth * herd.Width / width : herd.Depth;

        /// <summary>
        /// Any enemy except the one with id but, of 10 or more men and of a kind that does not
        /// ride, that blocks the leg counts.
        /// </summary>
        private static bool RunsInto(Spot from, Spot to, float half, IReadOnlyList<WingEnemy> enemies, int but)
        {
            for (int i = 0; i < enemies.Count; i++)
            {
                WingEnemy it = enemies[i];
                if (it.Id != but && !CavalryWingPlan.Rides(it.Kind) && it.Body.Men >= 10
                    && CavalryWingPlan.BlockedBy(from, to, it.Body, half)) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by Equals, and a null list matches nothing.
        /// </summary>
        private static bool IsOneOf(WingBody body, IReadOnlyList<WingBody> bodies)
        {
            for (int i = 0; bodies != null && i < bodies.Count; i++) if (bodies[i].Equals(body)) return true;
            return false;
        }

        /// <summary>
        /// AcrossTheEnd steps through these with ++, so their order sets the order crossings are
        /// tried in.
        /// </summary>
        private enum Crossing { FromItsOuterSide, AtASlant, FromItsInnerSide }
    }
}
