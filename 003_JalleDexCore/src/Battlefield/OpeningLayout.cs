/*
 * Picks an opening order for an army and turns a list of groups into a placement plan, with each
 * group sized in metres as a rectangle of files and ranks, laid out in rows from back 0 rearward
 * and with mounted wings at the sides. Plan and PlanV2 check their input and hand off to one of
 * three layouts: a single as-they-arrived row, a battle array, or a line of battle that asks
 * DefensiveArray which regiments stay in reserve. The layouts size groups into Sized records
 * through AsPlanned, Shape and Line, and shrink rows to the allowed room with Narrow. They then
 * write places with Place and OnTheWings and, except for an empty as-they-arrived plan, finish in
 * Centred, which recentres the plan across. Row tables hold the same list objects that later steps
 * reshape, so helpers that reshape such a row change the list in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public static class OpeningLayout
    {
        /// <summary>
        /// Metres between neighbouring groups in the archer and rear rows of a line of battle and
        /// in every battle-array row. It is also added beside each wing by Wings and subtracted
        /// between bodies by SharedAcross.
        /// </summary>
        public const float SideGap = 3f;
        /// <summary>
        /// Metres between successive rows, between groups in the line-of-battle front, behind
        /// non-elephant wing groups, and behind the last row when rear depth is worked out.
        /// </summary>
        public const float RowGap = 6f;
        /// <summary>
        /// Metres before the guard and knights row of a battle array, used in place of RowGap.
        /// </summary>
        public const float ReserveGap = 10f;
        /// <summary>
        /// Metres between neighbours in the single as-they-arrived row.
        /// </summary>
        public const float ArrivedSideGap = 2f;
        /// <summary>
        /// Metres added behind the deepest as-they-arrived group to give the plan's rear depth.
        /// </summary>
        public const float ArrivedRowGap = 3f;
        /// <summary>
        /// Metres from half the width of the widest line-of-battle row to the inner edge of each
        /// wing.
        /// </summary>
        public const float WingGapMetres = 15f;

        /// <summary>
        /// Widest a line-of-battle wing group may stand; Wing gives groups planned wider than this
        /// more ranks.
        /// </summary>
        public const float MostWingMetres = 50f;

        /// <summary>
        /// Metres behind an elephant group before the next group stacked on the same wing, used in
        /// place of RowGap.
        /// </summary>
        public const float HerdGapMetres = 10f;

        /// <summary>
        /// Distance in metres from its place at which LeftItsPlace reports a group as moved.
        /// </summary>
        public const float MovedMetres = 5f;

        /// <summary>
        /// Angle in degrees between headings at which LeftItsPlace reports a group as turned.
        /// </summary>
        public const float TurnedDegrees = 15f;

        /// <summary>
        /// Slack in metres for float width comparisons, so rounding alone does not start another
        /// narrowing pass or change which archer split wins.
        /// </summary>
        internal const float FitTolerance = 0.01f;

        /// <summary>
        /// Largest archer count InTwoRows searches exhaustively; it tries 2^(n-1)-1 splits, which
        /// is 32767 for 16 bodies, and alternates bodies beyond that.
        /// </summary>
        private const int MostSplitBodies = 16;

        /// <summary>
        /// Tactics below CommanderTactics.FirstPlan give AsTheyArrived whatever underOneMind is. At
        /// or above it, an army not under one mind gets BattleArray. One under one mind gets a line
        /// of battle, with a reserve only when ArmyBrain.AttackPlan yields LineAndReserve.
        /// </summary>
        public static OpeningOrder OrderFor(int tactics, bool underOneMind = false)
        {
            if (tactics < CommanderTactics.FirstPlan)
            {
                return OpeningOrder.AsTheyArrived;
            }

            if (!underOneMind)
            {
                return OpeningOrder.BattleArray;
            }

            return ArmyBrain.AttackPlan(tactics) == DefensivePlan.LineAndReserve
                ? OpeningOrder.LineOfBattleAndReserve
                : OpeningOrder.LineOfBattle;
        }

        /// <summary>
        /// Returns the opposite of WallSplit.Applies for the same siege and wall-holding state.
        /// </summary>
        public static bool DrawsUp(bool siege, bool holdsTheWalls)
        {
            return !WallSplit.Applies(siege, holdsTheWalls);
        }

        /// <summary>
        /// Measures the straight-line distance from ordered to place and the angle between the way
        /// and placeWay direction vectors, and reports true when either reaches its threshold. Both
        /// out values are set on every call. Example: ordered (3, 4) against place (0, 0) is 5
        /// metres away, which is enough on its own.
        /// </summary>
        public static bool LeftItsPlace(
            Spot ordered,
            Spot way,
            Spot place,
            Spot placeWay,
            out float metres,
            out float degrees)
        {
            float dx = ordered.X - place.X;
            float dy = ordered.Y - place.Y;
            metres = (float)Math.Sqrt(dx * dx + dy * dy);
            double lengths =
                Math.Sqrt((way.X * way.X + way.Y * way.Y) * (placeWay.X * placeWay.X + placeWay.Y * placeWay.Y));
            // If either direction vector has zero length the cosine is taken as 1, so the angle is
            // 0 degrees instead of a division by zero.
            double cosine = lengths > 0d ? (way.X * placeWay.X + way.Y * placeWay.Y) / lengths : 1d;
            // Clamping to [-1, 1] stops Math.Acos from returning NaN when rounding pushes the
            // cosine just past 1; the result runs from 0 to 180 degrees.
            degrees = (float)(Math.Acos(Math.Max(-1d, Math.Min(1d, cosine))) * 180d / Math.PI);
            return metres >= MovedMetres || degrees >= TurnedDegrees;
        }

        /// <summary>
        /// Guard and champion kinds are settled by kind alone; every other kind is settled by its
        /// slot family, using the dismounted slot when onFoot is set.
        /// </summary>
        public static OpeningRole RoleOf(
            FormationGroupKind kind,
            FormationSlot declares,
            bool onFoot = false)
        {
            switch (kind)
            {
                case FormationGroupKind.KingsGuard:
                    return OpeningRole.Guard;
                case FormationGroupKind.Champions:
                case FormationGroupKind.ChampionsOnFoot:
                    return OpeningRole.Knights;
                default:
                    FormationSlot slot = FormationSlots.Family(
                        onFoot ? FormationSlots.Dismounted(declares) : declares);
                    // The slot tests come before the Levies test, so a levy group that declares a
                    // ranged slot becomes Archers and one that declares a cavalry slot becomes
                    // Cavalry.
                    if (slot == FormationSlot.Ranged)
                    {
                        return OpeningRole.Archers;
                    }

                    if (slot == FormationSlot.Cavalry || slot == FormationSlot.HorseArcher)
                    {
                        return OpeningRole.Cavalry;
                    }

                    return kind == FormationGroupKind.Levies
                        ? OpeningRole.Levies
                        : OpeningRole.Foot;
            }
        }

        /// <summary>
        /// Throws on null groups or block, on a null or non-positive spacing, and on two groups
        /// sharing a Slot, because later steps key sets and dictionaries by slot. Orders other than
        /// the three named ones fall to the as-they-arrived layout, which ignores block, wingsTo,
        /// holdsOneBack and archersNoWiderThanTheLine.
        /// </summary>
        public static OpeningPlan Plan(
            IReadOnlyList<OpeningGroup> groups,
            OpeningOrder order,
            BannerlordBlock block,
            OpeningSpacing foot,
            OpeningSpacing horse,
            float? room = null,
            int wingsTo = 0,
            bool holdsOneBack = false,
            int mostRanks = 0,
            bool archersNoWiderThanTheLine = false)
        {
            if (groups == null)
            {
                throw new ArgumentNullException(nameof(groups));
            }

            if (block == null)
            {
                throw new ArgumentNullException(nameof(block));
            }

            Check(foot, nameof(foot));
            Check(horse, nameof(horse));
            if (groups.Select(g => g.Slot).Distinct().Count() != groups.Count)
            {
                throw new ArgumentException("Two groups share a slot.", nameof(groups));
            }

            // A NaN or infinite room means no width limit, and a negative room is raised to zero,
            // so each layout sees either null or a finite width of at least 0.
            float? limit = room is { } narrow && !float.IsNaN(narrow) && !float.IsInfinity(narrow)
                ? Math.Max(0f, narrow)
                : (float?)null;
            switch (order)
            {
                case OpeningOrder.BattleArray:
                    return Array(groups, block, foot, horse, limit, mostRanks);
                case OpeningOrder.LineOfBattle:
                    return LineOfBattle(
                        groups,
                        block,
                        foot,
                        horse,
                        limit,
                        reserve: false,
                        wingsTo,
                        holdsOneBack,
                        mostRanks,
                        archersNoWiderThanTheLine);
                case OpeningOrder.LineOfBattleAndReserve:
                    return LineOfBattle(
                        groups,
                        block,
                        foot,
                        horse,
                        limit,
                        reserve: true,
                        wingsTo,
                        holdsOneBack,
                        mostRanks,
                        archersNoWiderThanTheLine);
                default:
                    return AsTheyArrived(groups, foot, horse, limit, mostRanks);
            }
        }

        /// <summary>
        /// Stacks the line of battle as rows: archers at back 0, then the front line, then reserve
        /// rows, then the guard-and-knights row, with Cavalry-role groups on the wings level with
        /// the front. DefensiveArray.Assign decides which foot, levy and guard regiments are held
        /// back, and is given DefensivePlan.Line when reserve is false. The result adds the
        /// supporting foot slot, the count of held men-at-arms regiments, and a record of any
        /// archer two-row split.
        /// </summary>
        private static OpeningPlan LineOfBattle(
            IReadOnlyList<OpeningGroup> groups,
            BannerlordBlock block,
            OpeningSpacing foot,
            OpeningSpacing horse,
            float? limit,
            bool reserve,
            int wingsTo,
            bool holdsOneBack,
            int mostRanks,
            bool archersNoWiderThanTheLine)
        {
            List<Sized> levies = Line(
                InSlotOrder(groups, OpeningRole.Levies), block, foot, horse, mostRanks);
            List<Sized> footLine = Line(
                InSlotOrder(groups, OpeningRole.Foot), block, foot, horse, mostRanks);
            List<Sized> archers = InSlotOrder(groups, OpeningRole.Archers)
                .Select(g => AsPlanned(g, foot, horse))
                .ToList();
            // Any Knights-role group on the field moves every guard group, foot or mounted, out of
            // the front line and into the rear row with the knights.
            bool lordsOnTheField = InSlotOrder(groups, OpeningRole.Knights).Any();
            // Foot guard joins the line only when there are no knights, and is shaped as near
            // square as its men allow, ignoring block and mostRanks.
            List<Sized> guard = InSlotOrder(groups, OpeningRole.Guard)
                .Where(g => !g.Mounted && !lordsOnTheField)
                .Select(g => Shape(g, Squarest(g.Men), foot))
                .ToList();
            HashSet<int> held = new HashSet<int>();
            // Regiments go to DefensiveArray in levy, foot, guard order, using slot as the id that
            // held and rowOf look up; At stays default because no positions exist yet.
            List<ArrayRegiment> forArray = levies
                .Concat(footLine)
                .Concat(guard)
                .Select(g => new ArrayRegiment(
                    g.Group.Slot,
                    g.Group.Role == OpeningRole.Levies ? ArrayKind.Levies : ArrayKind.MenAtArms,
                    g.Group.Men,
                    g.Width,
                    g.Depth,
                    At: default,
                    Guard: g.Group.Role == OpeningRole.Guard,
                    AssaultFoot: g.Group.AssaultFoot))
                .ToList();
            // Only Reserve roles are collected; a group given any other role stays in the front
            // line.
            foreach (KeyValuePair<int, ArrayRole> role in DefensiveArray.Assign(
                         reserve
                             ? DefensivePlan.LineAndReserve
                             : DefensivePlan.Line,
                         forArray))
            {
                if (role.Value == ArrayRole.Reserve)
                {
                    held.Add(role.Key);
                }
            }

            // Unheld foot and guard are split into two halves around the unheld levies, and the
            // first half takes the extra group when the count is odd. Example: foot A, B, C and
            // levy L give a front of A, B, L, C.
            List<Sized> footFront = footLine.Concat(guard).Where(g => !held.Contains(g.Group.Slot)).ToList();
            List<Sized> front = new List<Sized>();
            front.AddRange(footFront.Take((footFront.Count + 1) / 2));
            front.AddRange(levies.Where(g => !held.Contains(g.Group.Slot)));
            front.AddRange(footFront.Skip((footFront.Count + 1) / 2));
            // Guard that cannot stand in the line, because it is mounted or because knights are
            // present, shares one rear row with the knights; mounted groups use horse spacing and
            // the rest foot spacing.
            List<Sized> cavalry = InSlotOrder(groups, OpeningRole.Guard)
                .Where(g => g.Mounted || lordsOnTheField)
                .Concat(InSlotOrder(groups, OpeningRole.Knights))
                .Select(g => Shape(g, Squarest(g.Men), g.Mounted ? horse : foot))
                .ToList();
            List<Sized> wings = InSlotOrder(groups, OpeningRole.Cavalry)
                .Select(g => Wing(g, foot, horse))
                .ToList();
            // Each row entry holds its groups, the gap between neighbours in the row, and the gap
            // behind the previous row's deepest group; the first row's third value is never read.
            // The front entry keeps the very list object front, which later code finds with
            // ReferenceEquals.
            List<ValueTuple<List<Sized>, float, float>> heldRows =
                new List<ValueTuple<List<Sized>, float, float>>
                {
                    new ValueTuple<List<Sized>, float, float>(archers, SideGap, RowGap),
                    new ValueTuple<List<Sized>, float, float>(front, RowGap, RowGap),
                };
            // RowsBehind gives each held regiment a row number; held groups sharing a number form
            // one row, rows follow in number order, and each stands 4 metres behind the row
            // before.
            IReadOnlyDictionary<int, int> rowOf = DefensiveArray.RowsBehind(
                forArray.Where(r => held.Contains(r.Id)));
            foreach (IGrouping<int, Sized> row in levies
                         .Concat(footLine)
                         .Concat(guard)
                         .Where(g => held.Contains(g.Group.Slot))
                         .GroupBy(g => rowOf[g.Group.Slot])
                         .OrderBy(row => row.Key))
            {
                heldRows.Add(new ValueTuple<List<Sized>, float, float>(row.ToList(), RowGap, 4f));
            }

            heldRows.Add(new ValueTuple<List<Sized>, float, float>(cavalry, SideGap, RowGap));
            // Empty rows are dropped because the placement loop takes Max over the previous row,
            // which throws on an empty list.
            heldRows.RemoveAll(row => row.Item1.Count == 0);
            // The front is first held to a fixed 125 metres with RowGap between groups, whether or
            // not a room was given. This pass honours mostRanks for unmounted foot and levies.
            Narrow(front, 125f, RowGap, mostRanks);
            // With a room, every row is narrowed to the room minus both wings and their side gaps,
            // each with its own in-row gap. These passes take no rank cap, so they can deepen foot
            // beyond mostRanks.
            if (limit is { } cap)
            {
                float width = cap - Wings(wings);
                foreach (ValueTuple<List<Sized>, float, float> row in heldRows)
                {
                    Narrow(row.Item1, width, row.Item2);
                }
            }

            // A group to hold back is sought only when Assign held no foot-line group.
            // WouldHoldBack asks which groups LineAndReserve would reserve among those now in the
            // front.
            Sized? holdingBack = footLine.Any(g => held.Contains(g.Group.Slot))
                ? null
                : WouldHoldBack(front, forArray);
            // The chosen group leaves the front and gets a row of its own directly behind it, 4
            // metres back, and it becomes SupportSlot below.
            if (holdsOneBack && holdingBack != null)
            {
                front.Remove(holdingBack);
                heldRows.Insert(heldRows.FindIndex(row => ReferenceEquals(row.Item1, front)) + 1,
                    new ValueTuple<List<Sized>, float, float>(new List<Sized> { holdingBack }, RowGap, 4f));
            }

            // The front width is taken after narrowing and any hold-back, and is the target the
            // archers are fitted to.
            float frontWidth = RowWidth(front, RowGap);
            ArchersInTwoRows twoRows = null;
            // The archer fitting runs only with the option set, at least two archer bodies, and a
            // front of some width. In every other case AcrossTheFront only acts when the archers
            // are narrower than the front.
            if (archersNoWiderThanTheLine && archers.Count > 1 && frontWidth > 0f)
            {
                bool menInTheFirstRank = front.Any(g => g.Group.Men > 0);
                // When the front holds no men, or the archers already fit it within FitTolerance,
                // the archers are only spread to the front width.
                if (menInTheFirstRank && RowWidth(archers, SideGap) > frontWidth + FitTolerance)
                {
                    float before = RowWidth(archers, SideGap);
                    // Fitting restarts from each body's planned shape rather than from any
                    // narrowing done for the room.
                    List<Sized> asPlanned = archers
                        .Select(g => AsPlanned(g.Group, foot, horse))
                        .ToList();
                    List<Sized> shared = SharedAcross(asPlanned, frontWidth);
                    archers.Clear();
                    // One shared row is kept when no body ends up more than one rank deeper than
                    // planned; otherwise the bodies are divided into two rows, and each row is
                    // fitted to the front.
                    if (HardlyDeeper(asPlanned, shared))
                    {
                        archers.AddRange(shared);
                    }
                    else
                    {
                        (List<Sized> first, List<Sized> second) = InTwoRows(asPlanned);
                        ToTheFront(first, frontWidth);
                        ToTheFront(second, frontWidth);
                        archers.AddRange(first);
                        // The second archer row goes directly behind the first, with SideGap
                        // between its bodies and RowGap in front of it. twoRows records the width
                        // before, both new widths, the target width and the slots moved back.
                        heldRows.Insert(
                            heldRows.FindIndex(row => ReferenceEquals(row.Item1, archers)) + 1,
                            new ValueTuple<List<Sized>, float, float>(second, SideGap, RowGap));
                        twoRows = new ArchersInTwoRows(
                            before,
                            RowWidth(first, SideGap),
                            RowWidth(second, SideGap),
                            frontWidth,
                            second.Select(g => g.Group.Slot).ToList());
                    }
                }
                else
                {
                    AcrossTheFront(archers, frontWidth);
                }
            }
            else
            {
                AcrossTheFront(archers, frontWidth);
            }

            // Rows are placed from back 0 rearward, and each row starts its own gap behind the
            // deepest group of the row before; front2 remembers where the front line starts, for
            // the wings.
            List<OpeningPlace> places = new List<OpeningPlace>();
            float depth = 0f;
            float width2 = 0f;
            float front2 = 0f;
            for (int i = 0; i < heldRows.Count; i++)
            {
                (List<Sized> row, float across, float ranksApart) = heldRows[i];
                if (i > 0)
                {
                    depth += heldRows[i - 1].Item1.Max(g => g.Depth) + ranksApart;
                }

                if (ReferenceEquals(row, front))
                {
                    front2 = depth;
                }

                float span = RowWidth(row, across);
                width2 = Math.Max(width2, span);
                // Groups run from positive across to negative, each placed at its centre, starting
                // at half the row span so the row is centred on zero. Example: widths 20 and 10
                // with a 6-metre gap span 36 metres, which puts the centres at 8 and -13.
                float x = span / 2f;
                foreach (Sized group in row)
                {
                    places.Add(Place(group, x - group.Width / 2f, depth));
                    x -= group.Width + across;
                }
            }

            // Rear depth is the last row's start plus its deepest group plus RowGap; when there
            // are no rows it is the wings' depth instead.
            float rearBack = heldRows.Count > 0
                ? depth + heldRows[heldRows.Count - 1].Item1.Max(g => g.Depth) + RowGap
                : 0f;
            // Wings stand WingGapMetres outside half the widest row; with no rows they start 1.5
            // metres either side of centre.
            float inner = width2 > 0f ? width2 / 2f + WingGapMetres : 1.5f;
            // OnTheWings appends its places to the same list, starting at the front line's depth.
            float cavalryBack = OnTheWings(wings, places, inner, front2, wingsTo);
            if (heldRows.Count == 0)
            {
                rearBack = cavalryBack;
            }

            // SupportSlot is the group held back by holdsOneBack if there is one. Otherwise it is
            // the held foot group nearest back 0, then nearest the centre line, judged on across
            // values before Centred shifts them. It is null when neither exists.
            int? supporting = holdingBack?.Group.Slot ?? places
                .Where(p => p.Role == OpeningRole.Foot && held.Contains(p.Slot))
                .OrderBy(p => p.Back)
                .ThenBy(p => Math.Abs(p.Across))
                .Select(p => (int?)p.Slot)
                .FirstOrDefault();
            // Centred recentres and sorts the places, and the with expression then adds the
            // line-of-battle extras. Reserves counts held regiments of the men-at-arms kind, which
            // includes held guard.
            return Centred(reserve ? OpeningOrder.LineOfBattleAndReserve : OpeningOrder.LineOfBattle, places, rearBack)
                with
                {
                    SupportSlot = supporting,
                    Reserves = forArray.Count(
                        r => r.Kind == ArrayKind.MenAtArms && held.Contains(r.Id)),
                    ArchersRows = twoRows,
                };
        }

        /// <summary>
        /// Runs Assign again with LineAndReserve over the same regiments, whatever plan the line
        /// used. Among the unmounted foot groups with men that it would reserve, it prefers assault
        /// foot, then the most men, then the lowest slot, and returns null if there are none. The
        /// role test comes first in the condition, so only Foot-role groups reach the dictionary
        /// lookup.
        /// </summary>
        private static Sized WouldHoldBack(List<Sized> line, List<ArrayRegiment> regiments)
        {
            IReadOnlyDictionary<int, ArrayRole> roles =
                DefensiveArray.Assign(DefensivePlan.LineAndReserve, regiments);
            return line
                .Where(g => g.Group.Role == OpeningRole.Foot
                    && !g.Group.Mounted
                    && g.Group.Men > 0
                    && roles[g.Group.Slot] == ArrayRole.Reserve)
                .OrderByDescending(g => g.Group.AssaultFoot)
                .ThenByDescending(g => g.Group.Men)
                .ThenBy(g => g.Group.Slot)
                .FirstOrDefault();
        }

        /// <summary>
        /// With levies, the battle array runs levies, then archers, then the foot line; without
        /// levies it runs foot line, then archers. Guard and knights, foot or mounted, form a last
        /// row ReserveGap behind. Cavalry-role groups keep their planned shapes, loosened for
        /// elephants, and stand on alternating wings from back 0.
        /// </summary>
        private static OpeningPlan Array(
            IReadOnlyList<OpeningGroup> groups,
            BannerlordBlock block,
            OpeningSpacing foot,
            OpeningSpacing horse,
            float? limit,
            int mostRanks)
        {
            List<Sized> levies = Line(
                InSlotOrder(groups, OpeningRole.Levies), block, foot, horse, mostRanks);
            List<Sized> footLine = Line(
                InSlotOrder(groups, OpeningRole.Foot), block, foot, horse, mostRanks);
            List<Sized> archers = InSlotOrder(groups, OpeningRole.Archers)
                .Select(g => AsPlanned(g, foot, horse))
                .ToList();
            List<Sized> core = InSlotOrder(groups, OpeningRole.Guard)
                .Concat(InSlotOrder(groups, OpeningRole.Knights))
                .Select(g => Shape(g, Squarest(g.Men), g.Mounted ? horse : foot))
                .ToList();
            List<ValueTuple<List<Sized>, float>> rows = new List<ValueTuple<List<Sized>, float>>();
            if (levies.Count > 0)
            {
                rows.Add(new ValueTuple<List<Sized>, float>(levies, RowGap));
                rows.Add(new ValueTuple<List<Sized>, float>(archers, RowGap));
                rows.Add(new ValueTuple<List<Sized>, float>(footLine, RowGap));
            }
            else
            {
                rows.Add(new ValueTuple<List<Sized>, float>(footLine, RowGap));
                rows.Add(new ValueTuple<List<Sized>, float>(archers, RowGap));
            }

            rows.Add(new ValueTuple<List<Sized>, float>(core, ReserveGap));
            // Empty rows are dropped because the placement loop takes Max over the previous row.
            rows.RemoveAll(row => row.Item1.Count == 0);
            List<Sized> cavalry = InSlotOrder(groups, OpeningRole.Cavalry)
                .Select(g => Loosened(AsPlanned(g, foot, horse)))
                .ToList();
            // With a room, every row is narrowed with SideGap to the room minus both wings. The
            // second tuple value is the gap in front of the row, not the gap between its groups.
            if (limit is { } cap)
            {
                float width = cap - Wings(cavalry);
                foreach ((List<Sized> row, float across) in rows)
                {
                    Narrow(row, width, SideGap);
                }
            }

            // Placement follows the line of battle, except that every row uses SideGap between its
            // groups.
            List<OpeningPlace> places = new List<OpeningPlace>();
            float depth = 0f;
            float width2 = 0f;
            for (int i = 0; i < rows.Count; i++)
            {
                List<Sized> row = rows[i].Item1;
                if (i > 0)
                {
                    depth += rows[i - 1].Item1.Max(g => g.Depth) + rows[i].Item2;
                }

                float span = row.Sum(g => g.Width) + SideGap * (row.Count - 1);
                width2 = Math.Max(width2, span);
                float x = span / 2f;
                foreach (Sized group in row)
                {
                    places.Add(Place(group, x - group.Width / 2f, depth));
                    x -= group.Width + SideGap;
                }
            }

            float rearBack = rows.Count > 0
                ? depth + rows[rows.Count - 1].Item1.Max(g => g.Depth) + RowGap
                : 0f;
            // Wings start SideGap outside half the widest row, or 1.5 metres out with no rows;
            // wingsTo is not passed, so sides alternate.
            float inner = width2 > 0f ? width2 / 2f + SideGap : 1.5f;
            float cavalryBack = OnTheWings(cavalry, places, inner, 0f);
            if (rows.Count == 0)
            {
                rearBack = cavalryBack;
            }

            return Centred(OpeningOrder.BattleArray, places, rearBack);
        }

        /// <summary>
        /// Places the right wing, then the left, and returns the rearmost point reached, including
        /// the trailing gap. Elephants, and every group when wingsTo is zero, alternate by list
        /// index, with even indices on the right. Otherwise non-elephant groups all go right for a
        /// positive wingsTo and left for a negative one. Right places take negative across and left
        /// places positive, each centred inner plus half its width from zero. Example: inner 40 and
        /// a 20-metre group give across -50 on the right.
        /// </summary>
        private static float OnTheWings(
            List<Sized> cavalry,
            List<OpeningPlace> places,
            float inner,
            float front,
            int wingsTo = 0)
        {
            float back = front;
            foreach (bool right in new[] { true, false })
            {
                float wingBack = front;
                foreach (Sized group in cavalry
                             .Where((g, index) => (wingsTo == 0 || g.Group.Elephants
                                 ? index % 2 == 0
                                 : wingsTo > 0) == right)
                             .OrderBy(g => g.Group.Elephants ? 0 : 1))
                {
                    places.Add(Place(group, (right ? -1f : 1f) * (inner + group.Width / 2f), wingBack));
                    wingBack += group.Depth + (group.Group.Elephants ? HerdGapMetres : RowGap);
                }

                back = Math.Max(back, wingBack);
            }

            return back;
        }

        /// <summary>
        /// Lays out one row in slot order, with each group in its planned shape, cut to mostRanks
        /// ranks for unmounted foot and levies. An empty list returns a plan with both numbers zero
        /// without going through Centred. With a room the row is narrowed using ArrivedSideGap and
        /// no rank cap.
        /// </summary>
        private static OpeningPlan AsTheyArrived(
            IReadOnlyList<OpeningGroup> groups,
            OpeningSpacing foot,
            OpeningSpacing horse,
            float? limit,
            int mostRanks)
        {
            List<Sized> sized = groups.OrderBy(g => g.Slot)
                .Select(g => NoDeeperThan(AsPlanned(g, foot, horse), mostRanks))
                .ToList();
            List<OpeningPlace> places = new List<OpeningPlace>();
            if (sized.Count == 0)
            {
                return new OpeningPlan(OpeningOrder.AsTheyArrived, places, 0f, 0f);
            }

            if (limit is { } cap)
            {
                Narrow(sized, cap, ArrivedSideGap);
            }

            // The walk starts at half the row span and moves toward negative across, so the row is
            // centred before Centred runs.
            float left = (sized.Sum(g => g.Width)
                + ArrivedSideGap * (sized.Count - 1)) / 2f;
            foreach (Sized group in sized)
            {
                places.Add(Place(group, left - group.Width / 2f, 0f));
                left -= group.Width + ArrivedSideGap;
            }

            return Centred(OpeningOrder.AsTheyArrived, places, sized.Max(g => g.Depth) + ArrivedRowGap);
        }

        /// <summary>
        /// Finds the outer edges of all places, shifts every across so their midpoint sits at zero,
        /// sorts by slot, and records the negated shift in the plan. Example: edges at -10 and 30
        /// give a shift of 10, so each place moves 10 metres toward negative across and -10 is
        /// recorded. With no places the plan's third value is 0.
        /// </summary>
        private static OpeningPlan Centred(OpeningOrder order, List<OpeningPlace> places, float rearBack)
        {
            if (places.Count == 0)
            {
                return new OpeningPlan(order, places, 0f, rearBack);
            }

            float right = places.Max(p => p.Across + p.Width / 2f);
            float left = places.Min(p => p.Across - p.Width / 2f);
            float shift = (left + right) / 2f;
            return new OpeningPlan(
                order,
                places
                    .Select(p => p with { Across = p.Across - shift })
                    .OrderBy(p => p.Slot)
                    .ToList(),
                -shift,
                rearBack);
        }

        /// <summary>
        /// Spreads the archers across the front width in proportion to their men. It does nothing
        /// when no archer has men or the row is already at least as wide as front. Entries are
        /// overwritten one by one rather than the list being replaced, because a row table holds
        /// this same list object.
        /// </summary>
        private static void AcrossTheFront(List<Sized> archers, float front)
        {
            if (archers.Sum(g => Math.Max(0, g.Group.Men)) <= 0 || front <= RowWidth(archers, SideGap))
            {
                return;
            }

            List<Sized> shared = SharedAcross(archers, front);
            for (int i = 0; i < archers.Count; i++)
            {
                archers[i] = shared[i];
            }
        }

        /// <summary>
        /// Returns a new list that gives each body with men a share of the front, after side gaps,
        /// in proportion to its men. Each body gets as many files as fit in its share, at least one
        /// and at most its men, and enough ranks to hold them. Bodies without men are copied
        /// unchanged. Example: front 100, bodies of 60 and 40 men, file 1 and diameter 0.5 leave 97
        /// metres to share. The shares of 58.2 and 38.8 give 58 and 39 files in 2 ranks each, 99
        /// metres in all.
        /// </summary>
        private static List<Sized> SharedAcross(List<Sized> archers, float front)
        {
            int men = archers.Sum(g => Math.Max(0, g.Group.Men));
            float gaps = SideGap * Math.Max(0, archers.Count - 1);
            List<Sized> shared = new List<Sized>(archers);
            if (men <= 0)
            {
                return shared;
            }

            for (int i = 0; i < shared.Count; i++)
            {
                Sized group = shared[i];
                if (group.Group.Men <= 0)
                {
                    continue;
                }

                float share = (front - gaps) * group.Group.Men / men;
                int fit = Math.Max(1, (int)((share - group.Spacing.Diameter) / group.Spacing.File) + 1);
                fit = Math.Min(group.Group.Men, fit);
                int ranks = Ceiling(group.Group.Men, fit);
                shared[i] = new Sized(
                    group.Group,
                    (fit - 1) * group.Spacing.File + group.Spacing.Diameter,
                    (ranks - 1) * group.Spacing.Rank + group.Spacing.Diameter,
                    fit,
                    group.Spacing);
            }

            return shared;
        }

        /// <summary>
        /// Matches bodies by index and returns false as soon as one body with men needs more than
        /// one rank beyond its planned depth at its shared files. Example: 60 men planned in 20
        /// files stand 3 deep, and shared to 12 files they stand 5 deep, so the result is false.
        /// </summary>
        private static bool HardlyDeeper(List<Sized> before, List<Sized> shared)
        {
            for (int i = 0; i < before.Count; i++)
            {
                int men = before[i].Group.Men;
                if (men <= 0)
                {
                    continue;
                }

                int depth = Ceiling(men, shared[i].Files);
                int asPlanned = Ceiling(men, Math.Max(1, before[i].Files));
                if (depth > asPlanned + 1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Up to MostSplitBodies bodies, it tries every split that keeps body 0 in the first row
        /// and leaves neither row empty. The split whose wider row is narrowest wins, with
        /// headcount balance deciding between widths within FitTolerance. Above that count,
        /// odd-indexed bodies go to the second row. The row with more men is returned first, and on
        /// a tie the row holding body 0 is.
        /// </summary>
        private static (List<Sized> First, List<Sized> Second) InTwoRows(List<Sized> archers)
        {
            int bodies = archers.Count;
            int front = 0;
            if (bodies <= MostSplitBodies)
            {
                float widest = float.MaxValue;
                int steadiest = int.MaxValue;
                // Stepping by 2 from 0b10 keeps bit 0 clear, so a split and its mirror image are
                // not both tried and the second row is never empty.
                for (int split = 0b10; split < 1 << bodies; split += 2)
                {
                    (List<Sized> one, List<Sized> other) = Split(archers, split);
                    float width = Math.Max(RowWidth(one, SideGap), RowWidth(other, SideGap));
                    int difference = Math.Abs(MenOf(one) - MenOf(other));
                    // A split within FitTolerance of the best width can win on a smaller headcount
                    // difference even though it is slightly wider; widest keeps the smallest width
                    // seen.
                    if (width < widest - FitTolerance
                        || (width <= widest + FitTolerance && difference < steadiest))
                    {
                        front = split;
                        steadiest = difference;
                        widest = Math.Min(width, widest);
                    }
                }
            }
            else
            {
                for (int i = 1; i < bodies; i += 2)
                {
                    front |= 1 << i;
                }
            }

            (List<Sized> first, List<Sized> second) = Split(archers, front);
            return MenOf(second) <= MenOf(first) ? (first, second) : (second, first);
        }

        /// <summary>
        /// Bit i of split sends body i to the second row and a clear bit keeps it in the first;
        /// both rows keep the original order.
        /// </summary>
        private static (List<Sized> First, List<Sized> Second) Split(List<Sized> archers, int split)
        {
            List<Sized> first = new List<Sized>();
            List<Sized> second = new List<Sized>();
            for (int i = 0; i < archers.Count; i++)
            {
                (((split >> i) & 1) == 0 ? first : second).Add(archers[i]);
            }

            return (first, second);
        }

        /// <summary>
        /// Counts a row's men, treating negative headcounts as zero.
        /// </summary>
        private static int MenOf(List<Sized> row)
        {
            return row.Sum(g => Math.Max(0, g.Group.Men));
        }

        /// <summary>
        /// When the row already fits the front, it is spread across the front, but no body may lose
        /// files doing so. The restored bodies can push the row wide again, so Narrow trims it
        /// without going deeper than square. When the row is too wide, a proportional share is
        /// taken if no body ends up deeper than its squarest rank count. Otherwise Narrow trims it
        /// under the same square limit, and the row can stay wider than the front.
        /// </summary>
        private static void ToTheFront(List<Sized> row, float front)
        {
            if (RowWidth(row, SideGap) <= front + FitTolerance)
            {
                List<Sized> fuller = row.ToList();
                AcrossTheFront(row, front);
                for (int i = 0; i < row.Count; i++)
                {
                    if (row[i].Files < fuller[i].Files)
                    {
                        row[i] = fuller[i];
                    }
                }

                Narrow(row, front, SideGap, noDeeperThanWide: true);
                return;
            }

            List<Sized> shared = SharedAcross(row, front);
            bool inTheirStrength = shared.All(
                g => g.Group.Men <= 0 || Ceiling(g.Group.Men, g.Files) <= Squarest(g.Group.Men));
            if (inTheirStrength)
            {
                row.Clear();
                row.AddRange(shared);
                return;
            }

            Narrow(row, front, SideGap, noDeeperThanWide: true);
        }

        /// <summary>
        /// Sizes a line from one block: block is called with the line's total men and whether all
        /// of it is mounted, and only the depth it returns is used. That depth becomes a rank count
        /// under horse spacing if all are mounted, foot spacing otherwise. Each group with men
        /// takes the smaller of that count and its squarest count, cut to mostRanks where it
        /// applies, in its own spacing. An empty line returns an empty list without calling block.
        /// </summary>
        private static List<Sized> Line(
            List<OpeningGroup> line,
            BannerlordBlock block,
            OpeningSpacing foot,
            OpeningSpacing horse,
            int mostRanks)
        {
            if (line.Count == 0)
            {
                return new List<Sized>();
            }

            int men = line.Sum(g => Math.Max(0, g.Men));
            bool mounted = line.All(g => g.Mounted);
            (_, float specimenDepth) = block(men, mounted);
            int ranks = RanksIn(Sane(specimenDepth), mounted ? horse : foot);
            return line.Select(g => g.Men <= 0
                    ? AsPlanned(g, foot, horse)
                    : Shape(
                        g,
                        MostRanksOf(g, Math.Min(ranks, Squarest(g.Men)), mostRanks),
                        g.Mounted ? horse : foot))
                .ToList();
        }

        /// <summary>
        /// The cap applies only when mostRanks is positive and the group keeps the rank depth;
        /// otherwise ranks pass through unchanged, so passing int.MaxValue asks for the cap alone.
        /// </summary>
        private static int MostRanksOf(OpeningGroup group, int ranks, int mostRanks)
        {
            return mostRanks > 0 && KeepsTheRankDepth(group)
                ? Math.Min(ranks, mostRanks)
                : ranks;
        }

        /// <summary>
        /// Only unmounted levies and foot are held to mostRanks; archers, cavalry, guard and
        /// knights are not.
        /// </summary>
        private static bool KeepsTheRankDepth(OpeningGroup group)
        {
            return !group.Mounted
                && (group.Role == OpeningRole.Levies || group.Role == OpeningRole.Foot);
        }

        /// <summary>
        /// Reshapes to mostRanks ranks only a group with men that the cap applies to and whose
        /// current files leave it deeper than the cap; any other group comes back unchanged.
        /// </summary>
        private static Sized NoDeeperThan(Sized group, int mostRanks)
        {
            return group.Group.Men > 0
                && MostRanksOf(group.Group, int.MaxValue, mostRanks) < Ceiling(group.Group.Men, group.Files)
                ? Shape(group.Group, mostRanks, group.Spacing)
                : group;
        }

        /// <summary>
        /// Repeatedly takes the widest body that still has more than one file and has not been
        /// ruled out, and reshapes it for one file fewer. The new shape is kept only if it is
        /// narrower, within the rank cap and, with noDeeperThanWide, no deeper than square;
        /// otherwise that index is ruled out. Bodies change in place, and the row can end still too
        /// wide. Example: 10 men in 10 files asking for 9 need 2 ranks, so Shape settles on 5
        /// files.
        /// </summary>
        private static void Narrow(
            List<Sized> row,
            float room,
            float gap,
            int mostRanks = 0,
            bool noDeeperThanWide = false)
        {
            HashSet<int> held = new HashSet<int>();
            // Each pass either removes files from one body or rules out one index, so the loop
            // ends once the row fits or no body is left to try.
            while (RowWidth(row, gap) > room + FitTolerance)
            {
                int widest = -1;
                for (int i = 0; i < row.Count; i++)
                {
                    if (row[i].Files > 1 && !held.Contains(i) && (widest < 0 || row[i].Width > row[widest].Width))
                    {
                        widest = i;
                    }
                }

                if (widest < 0)
                {
                    return;
                }

                Sized group = row[widest];
                Sized narrower = Shape(group.Group, Ceiling(group.Group.Men, group.Files - 1), group.Spacing);
                int deeper = Ceiling(group.Group.Men, narrower.Files);
                if (narrower.Width < group.Width
                    && deeper <= MostRanksOf(group.Group, int.MaxValue, mostRanks)
                    && (!noDeeperThanWide || deeper <= Squarest(group.Group.Men)))
                {
                    row[widest] = narrower;
                }
                else
                {
                    held.Add(widest);
                }
            }
        }

        /// <summary>
        /// Sum of widths plus one gap between each pair of neighbours; an empty row is 0 wide.
        /// </summary>
        private static float RowWidth(List<Sized> row, float gap)
        {
            return row.Sum(g => g.Width) + gap * Math.Max(0, row.Count - 1);
        }

        /// <summary>
        /// Width the wings take from a room: the widest even-indexed and the widest odd-indexed
        /// group, each with SideGap, counting a side only if it has a group. This follows the
        /// alternation OnTheWings uses when wingsTo is zero.
        /// </summary>
        private static float Wings(List<Sized> cavalry)
        {
            float left = cavalry.Where((_, index) => index % 2 == 0).Select(g => g.Width).DefaultIfEmpty(-1f).Max();
            float right = cavalry.Where((_, index) => index % 2 == 1).Select(g => g.Width).DefaultIfEmpty(-1f).Max();
            return (left >= 0f ? SideGap + left : 0f)
                + (right >= 0f ? SideGap + right : 0f);
        }

        /// <summary>
        /// Integer ceiling of men over a positive per, so 10 over 4 gives 3; per must not be zero.
        /// </summary>
        private static int Ceiling(int men, int per)
        {
            return (men + per - 1) / per;
        }

        /// <summary>
        /// Ranks that fit a depth: the depth minus one diameter, over the rank spacing, rounded
        /// with Math.Round's halves-to-even, plus one, and never below one. Example: depth 5.5,
        /// diameter 0.5 and rank 1.25 give 5.
        /// </summary>
        private static int RanksIn(float depth, OpeningSpacing spacing)
        {
            return Math.Max(1, (int)Math.Round((depth - spacing.Diameter) / spacing.Rank) + 1);
        }

        /// <summary>
        /// Floor of the square root of men, at least 1; zero or negative men give 1. Example: 50
        /// men give 7.
        /// </summary>
        private static int Squarest(int men)
        {
            return Math.Max(1, (int)Math.Floor(Math.Sqrt(Math.Max(1, men))));
        }

        /// <summary>
        /// Asks for at least one rank, takes files as men over ranks rounded up, and takes the real
        /// depth as men over files rounded up, which can be fewer ranks than asked. Example: 10 men
        /// in 6 ranks give 2 files and 5 ranks. Width and depth are the spacing between files or
        /// ranks plus one body diameter.
        /// </summary>
        private static Sized Shape(OpeningGroup group, int ranks, OpeningSpacing spacing)
        {
            if (group.Men <= 0)
            {
                // A group without men keeps its planned size, with the given spacing used whether
                // or not it is mounted.
                return AsPlanned(group, spacing, spacing);
            }

            ranks = Math.Max(1, ranks);
            int per = Ceiling(group.Men, ranks);
            int depth = Ceiling(group.Men, per);
            return new Sized(
                group,
                (per - 1) * spacing.File + spacing.Diameter,
                (depth - 1) * spacing.Rank + spacing.Diameter,
                per,
                spacing);
        }

        /// <summary>
        /// A group planned wider than MostWingMetres is reshaped to the ranks it needs at the most
        /// files that fit that width, then loosened for elephants. Example: file 1.5, diameter 1
        /// and 100 men fit 33 files, which needs 4 ranks, so Shape settles on 25 files 37 metres
        /// wide.
        /// </summary>
        private static Sized Wing(OpeningGroup group, OpeningSpacing foot, OpeningSpacing horse)
        {
            Sized planned = AsPlanned(group, foot, horse);
            if (group.Men <= 0 || planned.Width <= MostWingMetres)
            {
                return Loosened(planned);
            }

            OpeningSpacing spacing = group.Mounted ? horse : foot;
            return Loosened(Shape(group, Ceiling(group.Men, (int)((MostWingMetres - spacing.Diameter) / spacing.File) + 1), spacing));
        }

        /// <summary>
        /// For elephant groups with men and more than one body's width, keeps the width, works out
        /// the files it holds, and recomputes the depth with 5.1 metres between ranks. Other groups
        /// pass through unchanged. FitTolerance stops a width that is an exact file count from
        /// losing a file to float rounding.
        /// </summary>
        private static Sized Loosened(Sized group)
        {
            if (!group.Group.Elephants || group.Group.Men <= 0 || group.Width <= group.Spacing.Diameter)
            {
                return group;
            }

            int per = Math.Min(
                group.Group.Men,
                (int)((group.Width - group.Spacing.Diameter) / group.Spacing.File + FitTolerance) + 1);
            return group with
            {
                Depth = (Ceiling(group.Group.Men, per) - 1) * 5.1f
                    + group.Spacing.Diameter,
            };
        }

        /// <summary>
        /// Keeps the group's own width and depth, cleaned by Sane, and derives files from the
        /// depth: ranks that fit it, at most the men, then men over ranks rounded up. A group
        /// without men counts as one file. Example: 40 men in a depth holding 5 ranks give 8 files.
        /// </summary>
        private static Sized AsPlanned(OpeningGroup group, OpeningSpacing foot, OpeningSpacing horse)
        {
            OpeningSpacing spacing = group.Mounted ? horse : foot;
            float depth = Sane(group.Depth);
            int files = group.Men > 0
                ? Ceiling(group.Men, Math.Min(group.Men, RanksIn(depth, spacing)))
                : 1;
            return new Sized(group, Sane(group.Width), depth, files, spacing);
        }

        /// <summary>
        /// Across is the group's centre, which is how Centred reads a place's edges.
        /// </summary>
        private static OpeningPlace Place(Sized group, float across, float back)
        {
            return new OpeningPlace(group.Group.Slot, group.Group.Role, across, back, group.Width, group.Depth);
        }

        /// <summary>
        /// Returns a new list of the groups with that role, in ascending slot order.
        /// </summary>
        private static List<OpeningGroup> InSlotOrder(IReadOnlyList<OpeningGroup> groups, OpeningRole role)
        {
            return groups.Where(g => g.Role == role).OrderBy(g => g.Slot).ToList();
        }

        /// <summary>
        /// NaN, infinite or negative metres become 0.
        /// </summary>
        private static float Sane(float metres)
        {
            return !float.IsNaN(metres) && !float.IsInfinity(metres) && metres >= 0f ? metres : 0f;
        }

        /// <summary>
        /// Throws ArgumentNullException for a missing spacing, and ArgumentException unless file,
        /// rank and diameter are all finite and above zero. Later divisions by the file and rank
        /// spacings rely on this.
        /// </summary>
        private static void Check(OpeningSpacing spacing, string name)
        {
            if (spacing == null)
            {
                throw new ArgumentNullException(name);
            }

            if (!Positive(spacing.File) || !Positive(spacing.Rank) || !Positive(spacing.Diameter))
            {
                throw new ArgumentException(
                    $"A spacing must be positive metres: {spacing}.",
                    name);
            }
        }

        /// <summary>
        /// Finite and strictly above zero.
        /// </summary>
        private static bool Positive(float metres)
        {
            return !float.IsNaN(metres) && !float.IsInfinity(metres) && metres > 0f;
        }

        /// <summary>
        /// Runs the same checks and room handling as Plan, then hands off to layouts that take no
        /// rank cap, no hold-back option and no archer row limit.
        /// </summary>
        public static OpeningPlan PlanV2(
            IReadOnlyList<OpeningGroup> groups,
            OpeningOrder order,
            BannerlordBlock block,
            OpeningSpacing foot,
            OpeningSpacing horse,
            float? room = null,
            int wingsTo = 0)
        {
            if (groups == null)
            {
                throw new ArgumentNullException(nameof(groups));
            }

            if (block == null)
            {
                throw new ArgumentNullException(nameof(block));
            }

            Check(foot, nameof(foot));
            Check(horse, nameof(horse));
            if (groups.Select(g => g.Slot).Distinct().Count() != groups.Count)
            {
                throw new ArgumentException("Two groups share a slot.", nameof(groups));
            }

            float? limit = room is { } narrow && !float.IsNaN(narrow) && !float.IsInfinity(narrow)
                ? Math.Max(0f, narrow)
                : (float?)null;
            switch (order)
            {
                case OpeningOrder.BattleArray:
                    return ArrayV2(groups, block, foot, horse, limit);
                case OpeningOrder.LineOfBattle:
                    return LineOfBattleV2(groups, block, foot, horse, limit, reserve: false, wingsTo);
                case OpeningOrder.LineOfBattleAndReserve:
                    return LineOfBattleV2(groups, block, foot, horse, limit, reserve: true, wingsTo);
                default:
                    return AsTheyArrivedV2(groups, foot, horse, limit);
            }
        }

        /// <summary>
        /// Builds the same rows and reserve split as LineOfBattle, but narrows without a rank cap
        /// and spreads archers with AcrossTheFront after narrowing. It returns the centred plan
        /// without a support slot, reserve count or archer rows.
        /// </summary>
        private static OpeningPlan LineOfBattleV2(
            IReadOnlyList<OpeningGroup> groups,
            BannerlordBlock block,
            OpeningSpacing foot,
            OpeningSpacing horse,
            float? limit,
            bool reserve,
            int wingsTo)
        {
            List<Sized> levies = LineV2(InSlotOrder(groups, OpeningRole.Levies), block, foot, horse);
            List<Sized> footLine = LineV2(InSlotOrder(groups, OpeningRole.Foot), block, foot, horse);
            List<Sized> archers = InSlotOrder(groups, OpeningRole.Archers)
                .Select(g => AsPlanned(g, foot, horse))
                .ToList();
            bool lordsOnTheField = InSlotOrder(groups, OpeningRole.Knights).Any();
            List<Sized> guard = InSlotOrder(groups, OpeningRole.Guard)
                .Where(g => !g.Mounted && !lordsOnTheField)
                .Select(g => Shape(g, Squarest(g.Men), foot))
                .ToList();
            HashSet<int> held = new HashSet<int>();
            List<ArrayRegiment> forArray = levies
                .Concat(footLine)
                .Concat(guard)
                .Select(g => new ArrayRegiment(
                    g.Group.Slot,
                    g.Group.Role == OpeningRole.Levies ? ArrayKind.Levies : ArrayKind.MenAtArms,
                    g.Group.Men,
                    g.Width,
                    g.Depth,
                    At: default,
                    Guard: g.Group.Role == OpeningRole.Guard,
                    AssaultFoot: g.Group.AssaultFoot))
                .ToList();
            foreach (KeyValuePair<int, ArrayRole> role in DefensiveArray.Assign(
                         reserve
                             ? DefensivePlan.LineAndReserve
                             : DefensivePlan.Line,
                         forArray))
            {
                if (role.Value == ArrayRole.Reserve)
                {
                    held.Add(role.Key);
                }
            }

            List<Sized> footFront = footLine.Concat(guard).Where(g => !held.Contains(g.Group.Slot)).ToList();
            List<Sized> front = new List<Sized>();
            front.AddRange(footFront.Take((footFront.Count + 1) / 2));
            front.AddRange(levies.Where(g => !held.Contains(g.Group.Slot)));
            front.AddRange(footFront.Skip((footFront.Count + 1) / 2));
            List<Sized> cavalry = InSlotOrder(groups, OpeningRole.Guard)
                .Where(g => g.Mounted || lordsOnTheField)
                .Concat(InSlotOrder(groups, OpeningRole.Knights))
                .Select(g => Shape(g, Squarest(g.Men), g.Mounted ? horse : foot))
                .ToList();
            List<Sized> wings = InSlotOrder(groups, OpeningRole.Cavalry)
                .Select(g => Wing(g, foot, horse))
                .ToList();
            List<ValueTuple<List<Sized>, float, float>> heldRows =
                new List<ValueTuple<List<Sized>, float, float>>
                {
                    new ValueTuple<List<Sized>, float, float>(archers, SideGap, RowGap),
                    new ValueTuple<List<Sized>, float, float>(front, RowGap, RowGap),
                };
            IReadOnlyDictionary<int, int> rowOf = DefensiveArray.RowsBehind(
                forArray.Where(r => held.Contains(r.Id)));
            foreach (IGrouping<int, Sized> row in levies
                         .Concat(footLine)
                         .Concat(guard)
                         .Where(g => held.Contains(g.Group.Slot))
                         .GroupBy(g => rowOf[g.Group.Slot])
                         .OrderBy(row => row.Key))
            {
                heldRows.Add(new ValueTuple<List<Sized>, float, float>(row.ToList(), RowGap, 4f));
            }

            heldRows.Add(new ValueTuple<List<Sized>, float, float>(cavalry, SideGap, RowGap));
            heldRows.RemoveAll(row => row.Item1.Count == 0);
            NarrowV2(front, 125f, RowGap);
            if (limit is { } cap)
            {
                float width = cap - Wings(wings);
                foreach (ValueTuple<List<Sized>, float, float> row in heldRows)
                {
                    NarrowV2(row.Item1, width, row.Item2);
                }
            }

            // Archers are spread to the width of the front as it stands after every narrowing
            // pass.
            AcrossTheFront(archers, RowWidth(front, RowGap));
            List<OpeningPlace> places = new List<OpeningPlace>();
            float depth = 0f;
            float width2 = 0f;
            float front2 = 0f;
            for (int i = 0; i < heldRows.Count; i++)
            {
                (List<Sized> row, float across, float ranksApart) = heldRows[i];
                if (i > 0)
                {
                    depth += heldRows[i - 1].Item1.Max(g => g.Depth) + ranksApart;
                }

                if (ReferenceEquals(row, front))
                {
                    front2 = depth;
                }

                float span = RowWidth(row, across);
                width2 = Math.Max(width2, span);
                float x = span / 2f;
                foreach (Sized group in row)
                {
                    places.Add(Place(group, x - group.Width / 2f, depth));
                    x -= group.Width + across;
                }
            }

            float rearBack = heldRows.Count > 0
                ? depth + heldRows[heldRows.Count - 1].Item1.Max(g => g.Depth) + RowGap
                : 0f;
            float inner = width2 > 0f ? width2 / 2f + WingGapMetres : 1.5f;
            float cavalryBack = OnTheWings(wings, places, inner, front2, wingsTo);
            if (heldRows.Count == 0)
            {
                rearBack = cavalryBack;
            }

            return Centred(reserve ? OpeningOrder.LineOfBattleAndReserve : OpeningOrder.LineOfBattle, places, rearBack);
        }

        /// <summary>
        /// Uses the same row order, gaps and wing placement as Array, shaping lines and narrowing
        /// rows without a rank cap.
        /// </summary>
        private static OpeningPlan ArrayV2(
            IReadOnlyList<OpeningGroup> groups,
            BannerlordBlock block,
            OpeningSpacing foot,
            OpeningSpacing horse,
            float? limit)
        {
            List<Sized> levies = LineV2(InSlotOrder(groups, OpeningRole.Levies), block, foot, horse);
            List<Sized> footLine = LineV2(InSlotOrder(groups, OpeningRole.Foot), block, foot, horse);
            List<Sized> archers = InSlotOrder(groups, OpeningRole.Archers)
                .Select(g => AsPlanned(g, foot, horse))
                .ToList();
            List<Sized> core = InSlotOrder(groups, OpeningRole.Guard)
                .Concat(InSlotOrder(groups, OpeningRole.Knights))
                .Select(g => Shape(g, Squarest(g.Men), g.Mounted ? horse : foot))
                .ToList();
            List<ValueTuple<List<Sized>, float>> rows = new List<ValueTuple<List<Sized>, float>>();
            if (levies.Count > 0)
            {
                rows.Add(new ValueTuple<List<Sized>, float>(levies, RowGap));
                rows.Add(new ValueTuple<List<Sized>, float>(archers, RowGap));
                rows.Add(new ValueTuple<List<Sized>, float>(footLine, RowGap));
            }
            else
            {
                rows.Add(new ValueTuple<List<Sized>, float>(footLine, RowGap));
                rows.Add(new ValueTuple<List<Sized>, float>(archers, RowGap));
            }

            rows.Add(new ValueTuple<List<Sized>, float>(core, ReserveGap));
            rows.RemoveAll(row => row.Item1.Count == 0);
            List<Sized> cavalry = InSlotOrder(groups, OpeningRole.Cavalry)
                .Select(g => Loosened(AsPlanned(g, foot, horse)))
                .ToList();
            if (limit is { } cap)
            {
                float width = cap - Wings(cavalry);
                foreach ((List<Sized> row, float across) in rows)
                {
                    NarrowV2(row, width, SideGap);
                }
            }

            List<OpeningPlace> places = new List<OpeningPlace>();
            float depth = 0f;
            float width2 = 0f;
            for (int i = 0; i < rows.Count; i++)
            {
                List<Sized> row = rows[i].Item1;
                if (i > 0)
                {
                    depth += rows[i - 1].Item1.Max(g => g.Depth) + rows[i].Item2;
                }

                float span = row.Sum(g => g.Width) + SideGap * (row.Count - 1);
                width2 = Math.Max(width2, span);
                float x = span / 2f;
                foreach (Sized group in row)
                {
                    places.Add(Place(group, x - group.Width / 2f, depth));
                    x -= group.Width + SideGap;
                }
            }

            float rearBack = rows.Count > 0
                ? depth + rows[rows.Count - 1].Item1.Max(g => g.Depth) + RowGap
                : 0f;
            float inner = width2 > 0f ? width2 / 2f + SideGap : 1.5f;
            float cavalryBack = OnTheWings(cavalry, places, inner, 0f);
            if (rows.Count == 0)
            {
                rearBack = cavalryBack;
            }

            return Centred(OpeningOrder.BattleArray, places, rearBack);
        }

        /// <summary>
        /// Builds one slot-ordered row of planned shapes as AsTheyArrived does, without cutting any
        /// group to a rank cap.
        /// </summary>
        private static OpeningPlan AsTheyArrivedV2(
            IReadOnlyList<OpeningGroup> groups,
            OpeningSpacing foot,
            OpeningSpacing horse,
            float? limit)
        {
            List<Sized> sized = groups.OrderBy(g => g.Slot)
                .Select(g => AsPlanned(g, foot, horse))
                .ToList();
            List<OpeningPlace> places = new List<OpeningPlace>();
            if (sized.Count == 0)
            {
                return new OpeningPlan(OpeningOrder.AsTheyArrived, places, 0f, 0f);
            }

            if (limit is { } cap)
            {
                NarrowV2(sized, cap, ArrivedSideGap);
            }

            float left = (sized.Sum(g => g.Width)
                + ArrivedSideGap * (sized.Count - 1)) / 2f;
            foreach (Sized group in sized)
            {
                places.Add(Place(group, left - group.Width / 2f, 0f));
                left -= group.Width + ArrivedSideGap;
            }

            return Centred(OpeningOrder.AsTheyArrived, places, sized.Max(g => g.Depth) + ArrivedRowGap);
        }

        /// <summary>
        /// Works as Line without mostRanks: each group with men takes the smaller of the block's
        /// rank count and its squarest count.
        /// </summary>
        private static List<Sized> LineV2(
            List<OpeningGroup> line,
            BannerlordBlock block,
            OpeningSpacing foot,
            OpeningSpacing horse)
        {
            if (line.Count == 0)
            {
                return new List<Sized>();
            }

            int men = line.Sum(g => Math.Max(0, g.Men));
            bool mounted = line.All(g => g.Mounted);
            (_, float specimenDepth) = block(men, mounted);
            int ranks = RanksIn(Sane(specimenDepth), mounted ? horse : foot);
            return line.Select(g => g.Men <= 0
                    ? AsPlanned(g, foot, horse)
                    : Shape(g, Math.Min(ranks, Squarest(g.Men)), g.Mounted ? horse : foot))
                .ToList();
        }

        /// <summary>
        /// Works as Narrow with no rank cap and no square limit: it keeps any one-file-fewer
        /// reshape that is narrower and rules out a body whose reshape is not.
        /// </summary>
        private static void NarrowV2(List<Sized> row, float room, float gap)
        {
            HashSet<int> held = new HashSet<int>();
            while (RowWidth(row, gap) > room + FitTolerance)
            {
                int widest = -1;
                for (int i = 0; i < row.Count; i++)
                {
                    if (row[i].Files > 1 && !held.Contains(i) && (widest < 0 || row[i].Width > row[widest].Width))
                    {
                        widest = i;
                    }
                }

                if (widest < 0)
                {
                    return;
                }

                Sized group = row[widest];
                Sized narrower = Shape(group.Group, Ceiling(group.Group.Men, group.Files - 1), group.Spacing);
                if (narrower.Width < group.Width)
                {
                    row[widest] = narrower;
                }
                else
                {
                    held.Add(widest);
                }
            }
        }

        /// <summary>
        /// A group's shape as laid out: its source group, width and depth in metres, files across,
        /// and the spacing used to size it. With expressions such as the one in Loosened give a
        /// changed copy.
        /// </summary>
        private sealed record Sized(
            OpeningGroup Group,
            float Width,
            float Depth,
            int Files,
            OpeningSpacing Spacing);
    }
}
