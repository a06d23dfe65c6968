using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        /// <summary>
        /// Shared empty results handed out by many callers, so nothing may ever be added to them.
        /// </summary>
        private static readonly Dictionary<int, int> NobodyGoes = new Dictionary<int, int>();
        /// <summary>
        /// Shared empty result, so it must never be written to.
        /// </summary>
        private static readonly Dictionary<int, float> NoStrengthGoes = new Dictionary<int, float>();
        /// <summary>
        /// Shared empty result, so it must never be written to.
        /// </summary>
        private static readonly Dictionary<int, (float Front, float Deep)> NoShapes
            = new Dictionary<int, (float Front, float Deep)>();

        private sealed class DrawnUpShape
        {
            public Dictionary<int, (float Front, float Deep)> Shapes
            { get; } = new Dictionary<int, (float Front, float Deep)>();
            public Dictionary<int, BrainRegiment> Here { get; }
                = new Dictionary<int, BrainRegiment>();
            public Dictionary<int, (float Front, float Deep, float Across, float Behind)> Placed { get; }
                = new Dictionary<int, (float Front, float Deep, float Across, float Behind)>();
        }

        // Whether the reserve should go in now: at once when only his archers are left; for a
        // line drawn up as planned, once the wait after first contact has run out, a battle was
        // lost, or a strong enemy nobody is fighting gets round the front of the middle.
        private bool ReserveGoes()
        {
            if (OnlyHisArchersAreLeft())
                return true;
            if (_asDrawnUp)
            {
                // Drawn up as planned, the reserve is held until first contact has been seen.
                if (float.IsNaN(_firstContact))
                    return false;
                if (_lostABattle
                    || _now - _firstContact >= ReserveWaitSeconds(_tactics))
                    return true;
                foreach (var enemy in _melee)
                {
                    // Parties under 20 men, and enemies drawing off, never force the reserve in.
                    if (enemy.Body.Men < 20 || GoingAway(enemy.Body.Id))
                        continue;
                    var nearest = float.MaxValue;
                    var engaged = false;
                    var screened = false;
                    foreach (var own in _own)
                    {
                        if (!IsFoot(own))
                            continue;
                        var gap = RegimentAdvance.Gap(BodyOf(own), enemy.Body);
                        if (gap < nearest)
                        {
                            nearest = gap;
                            // Screening is judged only against the nearest foot regiment, so it is
                            // recomputed each time a nearer one turns up.
                            screened = RegimentAdvance.Screened(BodyOf(own), enemy.Body, _bodies);
                        }

                        // && binds tighter than ||, so the TryGetValue and target test form one
                        // alternative: a foot regiment within 8 m, or one whose block is aimed at
                        // this enemy.
                        engaged = engaged || gap <= 8f
                                  || _blocks.TryGetValue(own.Id, out var block) && block.Target == enemy.Body.Id;
                    }

                    // A null ally list counts as no ally engaged.
                    engaged = engaged
                              || (_allies?.Any(ally => RegimentAdvance.Gap(ally, enemy.Body) <= 8f) ?? false);
                    // With no foot of ours, nearest stays at float.MaxValue and the 100 m test
                    // keeps this from ever firing.
                    if (!engaged && !screened && nearest <= 100f && GetsRoundHisFrontRow(enemy.Body))
                        return true;
                }

                return false;
            }

            // || binds looser than &&, so this goes once our own fight began, or while closing,
            // not between waves, with no foot left in the middle.
            return !float.IsNaN(_ownFightBegan)
                   || _phase == ArmyPhase.Closing && !_betweenWaves && !AnyOfTheLineLeft();
        }

        // Whether an enemy stands wholly behind the anchor, or outside the frontage of every
        // regiment of the middle.
        private bool GetsRoundHisFrontRow(AdvanceBody enemy)
        {
            var across = Right;
            var rising = Minus(Centre(enemy), _anchor);
            // The centre's distance ahead of the anchor plus the enemy's half extent gives its
            // forward edge; below zero it lies wholly behind. Centre 10 m behind with a half depth
            // of 4 gives -6, so behind.
            if (Dot(rising, _forward) + HalfAlong(enemy, _forward) < 0)
                return true;
            var mid = Dot(rising, across);
            var reach = HalfAlong(enemy, across);
            foreach (var own in _own)
            {
                // Overlap along the line is measured from the block's planned Across, not from
                // where the regiment stands. Mid 12, Across 0, reach 5, width 20: 12 <= 15, so
                // inside that frontage.
                if (_blocks.TryGetValue(own.Id, out var block) && block.Role == ArrayRole.Middle
                    && Math.Abs(mid - block.Across)
                    <= reach + own.Width / 2)
                    return false;
            }

            // With no regiment holding the middle, every enemy counts as getting round.
            return true;
        }

        // Whether any foot regiment still holds a place in the middle.
        private bool AnyOfTheLineLeft()
        {
            foreach (var regiment in _own)
            {
                if (IsFoot(regiment) && _blocks.TryGetValue(regiment.Id, out var block)
                    && block.Role == ArrayRole.Middle)
                    return true;
            }

            return false;
        }

        // Commit every held reserve and horse block of ours, then place the freshly committed
        // foot reserves: in close support where the plan names a slot, otherwise out to the
        // ends of the line, with one of the rest kept as a second line.
        private void CommitTheReserve()
        {
            NoteReserveGone();
            var sweeps = new List<Block>();
            foreach (var block in _blocks.Values)
            {
                if (block.Role == ArrayRole.Reserve || block.Role == ArrayRole.Horse)
                {
                    // Broken blocks and ones not ours are left uncommitted.
                    if (block.State != BlockState.InLine || !IsOurs(block.Id))
                        continue;
                    // Read before Committed is set, so only blocks committed by this call are
                    // placed; a repeat call places none of the earlier ones.
                    var fresh = !block.Committed;
                    block.Committed = true;
                    Free(block);
                    if (fresh && block.Role == ArrayRole.Reserve && IsReserveFoot(block.Id))
                        sweeps.Add(block);
                }
            }

            // Any plan naming a support slot ends here: nothing goes to the ends or the second
            // line, even when that slot's block is not among the fresh ones.
            if (_plan?.SupportSlot is { } slot)
            {
                var support = sweeps.Find(block => block.Id == slot);
                if (support != null && !_asDrawnUp && !float.IsNaN(_firstContact)
                    && !OnlyHisArchersAreLeft() && !HasASecondLine(support))
                {
                    support.CompactSupport = true;
                    support.SecondLine = true;
                }

                return;
            }

            // Lifted comparison: with no plan this is false, so two fresh reserves are needed
            // unless a plan sets none for the ends.
            var asProposed = _plan?.ReservesToTheEnds == 0;
            if (sweeps.Count >= (asProposed ? 1 : 2) && _tactics >= 30 && !_asDrawnUp
                && !float.IsNaN(_firstContact) && !OnlyHisArchersAreLeft())
            {
                // Ascending Across puts the right-most last, which goes to +1, and the left-most
                // first, which goes to -1.
                sweeps.Sort((one, other) => one.Across.CompareTo(other.Across));
                if (!asProposed)
                {
                    if (!AllyBeside(+1))
                    {
                        // The right end is taken off first so index 0 still names the left-most;
                        // at least two are present here, so index 0 stays valid.
                        SendToItsEnd(sweeps[sweeps.Count - 1], +1);
                        sweeps.RemoveAt(sweeps.Count - 1);
                    }

                    if (!AllyBeside(-1))
                    {
                        SendToItsEnd(sweeps[0], -1);
                        sweeps.RemoveAt(0);
                    }
                }

                if (sweeps.Count >= 1)
                {
                    // With no plan the middle counts as SecondLine; a second line is named only
                    // when that value is the enum's default and none stands yet.
                    if ((_plan?.Middle ?? MiddleReserves.SecondLine) == default(MiddleReserves)
                        && !HasASecondLine(null))
                    {
                        // Men at arms first, then the one nearest the middle's centre.
                        var held = sweeps[0];
                        for (var index = 1; index < sweeps.Count; index++)
                        {
                            // bool.CompareTo ranks true above false, so men at arms win; ties go
                            // to the smallest |Across|, and full ties keep the earlier, more
                            // leftward block.
                            var better = IsMenAtArms(sweeps[index].Id).CompareTo(
                                IsMenAtArms(held.Id));
                            if (better > 0 || better == 0 && Math.Abs(sweeps[index].Across)
                                < Math.Abs(held.Across))
                                held = sweeps[index];
                        }

                        // Only one block is marked, so there is at most one second line per
                        // commit.
                        held.SecondLine = true;
                    }
                }
            }
        }

        // The end of the line a held foot reserve goes to: +1 for the right-most of them,
        // -1 for the left-most, where no ally already stands beside that end; else 0.
        private int EndItWillHold(Block block)
        {
            // Mirrors the end rules of CommitTheReserve but counts uncommitted reserves, so the
            // end can be known before commitment.
            if (_tactics < 30 || _asDrawnUp || _plan is { ReservesToTheEnds: 0 }
                || _plan?.SupportSlot != null || OnlyHisArchersAreLeft())
                return 0;
            Block outer = null, other = null;
            var asked = 0;
            foreach (var wing in _blocks.Values)
            {
                if (wing.Role != ArrayRole.Reserve || wing.State != BlockState.InLine || wing.Committed
                    || !IsOurs(wing.Id) || !IsReserveFoot(wing.Id))
                    continue;
                asked++;
                // outer ends as the smallest Across and other as the largest; on equal values the
                // first seen is kept.
                outer = outer == null || wing.Across < outer.Across ? wing : outer;
                other = other == null || wing.Across > other.Across ? wing : other;
            }

            // A lone reserve never goes to an end, matching the two-reserve rule when committing.
            if (asked < 2)
                return 0;
            // The right-most is tried first; one not at +1 gets -1 only if it is the left-most and
            // no ally stands at that end.
            if (block != other || AllyBeside(+1))
                return block != outer || AllyBeside(-1) ? 0 : -1;

            return 1;
        }

        // Whether some living regiment of ours already stands as the second line. `butFor` is
        // skipped, so the candidate does not count as its own back-up.
        private bool HasASecondLine(Block butFor)
        {
            foreach (var regiment in _own)
            {
                // Dead regiments and those not ours never count; with a null butFor no regiment is
                // skipped.
                if (regiment.Men <= 0 || !regiment.Ours || regiment.Id == butFor?.Id
                    || !_blocks.TryGetValue(regiment.Id, out var block))
                    continue;
                if (block.SecondLine)
                    return true;
            }

            return false;
        }

        // Whether a regiment carries men at arms.
        private bool IsMenAtArms(int id)
        {
            foreach (var regiment in _own)
            {
                // An id not among our regiments gives false.
                if (regiment.Id == id)
                    return regiment.Kind == ArrayKind.MenAtArms;
            }

            return false;
        }

        // Whether a held regiment is one our side raised and is managing, not one that came
        // along to fight on ours.
        private bool IsOurs(int id)
        {
            foreach (var regiment in _own)
            {
                if (regiment.Id == id)
                    return regiment.Ours;
            }

            return false;
        }

        // Send a block to a park at an end of the line and hold it there.
        private void SendToItsEnd(Block block, int side)
        {
            block.End = side;
            block.ToItsEnd = true;
        }

        // The nearest foot regiment of the middle to this one, or none.
        private AdvanceBody? NearestOfTheLine(in BrainRegiment regiment)
        {
            AdvanceBody? nearest = null;
            var gap = float.MaxValue;
            foreach (var other in _own)
            {
                // Distance is taken between fronts, not centres, and the regiment itself is
                // skipped.
                if (other.Id == regiment.Id || !IsFoot(other) || !_blocks.TryGetValue(other.Id, out var block)
                    || block.Role != ArrayRole.Middle)
                    continue;
                var distance = Distance(regiment.Front, other.Front);
                if (distance < gap)
                {
                    gap = distance;
                    nearest = BodyOf(other);
                }
            }

            return nearest;
        }

        // Whether a regiment is foot of ours that is neither the guard nor the champions.
        private bool IsReserveFoot(int id)
        {
            foreach (var regiment in _own)
            {
                if (regiment.Id != id)
                    continue;
                return regiment.Ours && IsFoot(regiment) && !regiment.Guard
                    && !regiment.Champions;
            }

            return false;
        }

        // Whether an enemy is gone: no target of that id with four men or more.
        private bool EnemyGone(int id)
        {
            foreach (var body in _targets)
            {
                // A target below four men counts as gone, as does an id not found at all.
                if (body.Id == id && body.Men >= 4)
                    return false;
            }

            return true;
        }

        // Whether enemy foot stands ahead of a regiment within its lane, a few metres either side.
        private bool EnemyInLane(in BrainRegiment regiment)
        {
            var across = Right;
            // Half the regiment's width plus 3 m each side: width 20 gives 13 m, widened by the
            // enemy's own half extent.
            var lane = regiment.Width / 2 + 3f;
            foreach (var enemy in _targets)
            {
                if (enemy.Riders || enemy.Men < 4 || !Readable(enemy))
                    continue;
                var offset = Minus(Centre(enemy), regiment.Front);
                // The test uses the enemy's far edge, so a body overlapping the regiment's front
                // still counts as ahead.
                if (Dot(offset, _forward) + HalfAlong(enemy, _forward) >= 0
                    && Math.Abs(Dot(offset, across)) <= lane + HalfAlong(enemy, across))
                    return true;
            }

            return false;
        }

        // Whether any enemy in the melee is within so many metres of a regiment.
        private bool FootWithin(in BrainRegiment regiment, float metres)
        {
            var body = BodyOf(regiment);
            foreach (var enemy in _melee)
            {
                if (RegimentAdvance.Gap(body, enemy.Body) <= metres)
                    return true;
            }

            return false;
        }

        // Whether enemy foot is coming at a regiment: within most of its reach, and further out
        // for a foe seen closing on it.
        private bool FootComingAt(in BrainRegiment regiment)
        {
            var body = BodyOf(regiment);
            var reach = ReachOf(regiment) * 0.7f;
            // A defending army allows nothing extra for a foe closing in.
            if (Defending)
                return FootWithin(regiment, reach);
            foreach (var enemy in _melee)
            {
                // A falling Away means closing; it is clamped to 0..5 and adds six metres a unit.
                // Reach 40 gives 28 m; Away -3 adds 18, so 46 m.
                var closing = _tracks.TryGetValue(enemy.Body.Id, out var track)
                    ? Math.Max(0f, Math.Min(5f, -track.Away))
                    : 0f;
                if (RegimentAdvance.Gap(body, enemy.Body) <= reach + closing * 6f)
                    return true;
            }

            return false;
        }

        // Why enemy horse threaten a regiment - near, or fast and not far off - or null.
        private string HorseComing(in BrainRegiment regiment)
        {
            var body = BodyOf(regiment);
            foreach (var other in _bodies)
            {
                if (!other.Riders || other.Men < 4)
                    continue;
                var gap = RegimentAdvance.Gap(body, other);
                // The cap holds the fast test to 150 m at most: speed 8 reaches 80 m, and under 5
                // only the 40 m test applies. The message reports the raw speed.
                var pace = Math.Min(other.Speed, 15f);
                if (gap <= 40f || pace >= 5f && gap <= pace * 10f)
                    return $"his horse are {gap:0} m off them, reading {other.Speed:0.0} m/s";
            }

            return null;
        }

        // Our other foot regiments and the allies, as bodies.
        private void FillFriends(int own)
        {
            _friends.Clear();
            foreach (var regiment in _own)
            {
                if (regiment.Id != own && IsFoot(regiment))
                    _friends.Add(BodyOf(regiment));
            }

            if (_allies != null)
                _friends.AddRange(_allies);
        }

        // For each target, the men already sent at it by our other regiments and by its side.
        private void FillClaims(Block own)
        {
            _claims.Clear();
            foreach (var target in _targets)
            {
                var men = 0;
                foreach (var regiment in _own)
                {
                    // Only blocks out of the In state count, and the regiment being decided for is
                    // left out.
                    if (regiment.Id != own.Id && _blocks.TryGetValue(regiment.Id, out var block)
                        && block.State != BlockState.InLine && block.Target == target.Id)
                        men += regiment.Men;
                }

                // One entry per target in the same order, so _claims[i] belongs to _targets[i].
                _claims.Add(men + SentByItsSide(target.Id));
            }
        }

        private static float ReachOf(in BrainRegiment regiment)
        {
            // A reach of zero or less falls back to UsualReachMetres.
            return regiment.Reach > 0 ? regiment.Reach : UsualReachMetres;
        }

        private static bool IsFoot(in BrainRegiment regiment)
        {
            return regiment.Kind == ArrayKind.Foot || regiment.Kind == ArrayKind.MenAtArms;
        }

        private static AdvanceBody BodyOf(in BrainRegiment regiment)
        {
            return new AdvanceBody(regiment.Front, regiment.Facing, regiment.Width,
                regiment.Depth, regiment.Men, regiment.Id, regiment.Kind == ArrayKind.Horse, 0f);
        }

        // How far a body reaches out from its centre along a line.
        private static float HalfAlong(AdvanceBody body, Spot line)
        {
            var facing = Unit(body.Facing);
            // Depth counts along the facing and width across it. Facing along the line: depth 6
            // gives 3; facing across it: width 20 gives 10.
            return Math.Abs(Dot(facing, line)) * body.Depth / 2
                   + Math.Abs(Dot(new Spot(facing.Y, -facing.X), line)) * body.Width / 2;
        }

        private static Spot Centre(AdvanceBody body)
        {
            var facing = Unit(body.Facing);
            // Front is the front edge, so the centre lies half a depth behind it.
            return new Spot(body.Front.X - facing.X * body.Depth / 2, body.Front.Y - facing.Y * body.Depth / 2);
        }

        // Whether a body's front, facing and size are finite and its facing not degenerate.
        private static bool Readable(AdvanceBody body)
        {
            return Finite(body.Front) && Finite(body.Facing) && Dot(body.Facing, body.Facing) >= 0.0001f
                && !float.IsNaN(body.Width) && !float.IsInfinity(body.Width)
                && !float.IsNaN(body.Depth) && !float.IsInfinity(body.Depth);
        }

        private static bool Finite(Spot value)
        {
            return !float.IsNaN(value.X) && !float.IsInfinity(value.X) && !float.IsNaN(value.Y)
                   && !float.IsInfinity(value.Y);
        }

        private static float Distance(Spot one, Spot other)
        {
            var delta = Minus(one, other);
            return (float)Math.Sqrt(Dot(delta, delta));
        }

        private static Spot Toward(Spot from, Spot to)
        {
            var delta = Minus(to, from);
            // Coincident or non-finite points fall back to (1, 0), unlike Unit, which falls back
            // to (0, 1).
            return Dot(delta, delta) < 0.0001f || !Finite(delta) ? new Spot(1, 0) : Unit(delta);
        }

        private static Spot Along(Spot from, Spot direction, float metres)
        {
            return new Spot(from.X + direction.X * metres, from.Y + direction.Y * metres);
        }

        private static Spot Minus(Spot one, Spot other)
        {
            return new Spot(one.X - other.X, one.Y - other.Y);
        }

        private static float Dot(Spot one, Spot other)
        {
            return one.X * other.X + one.Y * other.Y;
        }

        private static Spot Unit(Spot value)
        {
            var length = (float)Math.Sqrt(Dot(value, value));
            // Near-zero, NaN or infinite lengths fall back to (0, 1) rather than dividing.
            return length <= 0.0001f || float.IsNaN(length) || float.IsInfinity(length)
                ? new Spot(0, 1)
                : new Spot(value.X / length, value.Y / length);
        }

        Spot IArmyBrain.FacingOf(in BrainPost post)
        {
            return FacingOf(in post);
        }

        Spot IArmyBrain.PlaceOf(in BrainPost post)
        {
            return PlaceOf(in post);
        }

        void IArmyBrain.RejectOrder(in ArmyOrder order)
        {
            RejectOrder(in order);
        }

        void IArmyBrain.TakeTheFieldAsDrawnUp(float now, in ArmySituation seen, bool stands)
        {
            TakeTheFieldAsDrawnUp(now, in seen, stands);
        }

        void IArmyBrain.TakeTheFieldWhereItStands(float now, in ArmySituation seen, bool stands)
        {
            TakeTheFieldWhereItStands(now, in seen, stands);
        }

        void IArmyBrain.TakeTheStand(float now, in ArmySituation seen, Spot centre, Spot forward,
            DefensivePlan plan, int anchoredSide, float archersForward = 0f)
        {
            TakeTheStand(now, in seen, centre, forward, plan, anchoredSide, archersForward);
        }

        IReadOnlyList<ArmyOrder> IArmyBrain.Tick(float now, in ArmySituation seen)
        {
            return Tick(now, in seen);
        }

        // A way round to an enemy: the pass behind where there is one, the edge it goes by,
        // the facing of the line there, the run, and the ground it ends on.
        private readonly record struct EdgeRoute(Spot? Behind, Spot Edge, Spot LineFacing, float Run,
            AdvanceBody Ground);

        private sealed class ReserveTask
        {
            public ReserveTask(ReserveTaskKind kind, int target, EdgeRoute? route = null)
            {
                Kind = kind;
                Target = target;
                Route = route;
                // A task with no route starts at leg 2, past the legs that follow a route.
                Leg = route is null ? 2 : 0;
            }

            public ReserveTaskKind Kind { get; }
            /// <summary>
            /// NaN in these times means the event has not happened yet.
            /// </summary>
            public float ChargedAt { get; set; } = float.NaN;
            public float ClearSince { get; set; } = float.NaN;
            public float FaceBlockedSince { get; set; } = float.NaN;
            public float GroundTakenSince { get; set; } = float.NaN;
            public int GroundTakenBy { get; set; } = -1;
            public float MovedFromAt { get; set; } = float.NaN;
            public InfantryContactFace? Face { get; set; }
            public float Width { get; set; }
            public bool RoundHisCorner { get; set; }
            public int Target { get; }
            public string Why { get; set; }
            public EdgeRoute? Route { get; }
            public int Leg { get; set; }
            public Spot? MovedFrom { get; set; }
            public bool Charging => !float.IsNaN(ChargedAt);
            public float LeavingSince = float.NaN;
        }

        // Counts of a side's men over the last seconds, to tell how fast it is losing them.
        private sealed class LossWatch
        {
            private readonly Queue<(float At, int Men, int Coming)> _counts
                = new Queue<(float At, int Men, int Coming)>();

            public void Count(float now, int men, int coming)
            {
                // Counts more than 15 s older than the newest are dropped before it is added.
                while (_counts.Count > 0 && now - _counts.Peek().At > 15f)
                    _counts.Dequeue();
                _counts.Enqueue((now, men, men + coming));
            }

            // The men lost since the fullest count in the window, the men at that count, and
            // the span from it to the last count.
            public (int Men, int Coming, float Span) Lately()
            {
                (float At, int Men, int Coming)? first = null, last = null;
                foreach (var count in _counts)
                {
                    // The fullest count is the one with most men plus those coming; on ties the
                    // earliest is kept.
                    if (first is null || count.Coming > first.Value.Coming)
                        first = count;
                    last = count;
                }

                if (first is null || last is null)
                    return (0, 0, 0);
                // Gains since the fullest count give zero loss, not a negative one; an empty
                // window gives all zeros.
                return (Math.Max(0, first.Value.Coming - last.Value.Coming), first.Value.Men,
                    last.Value.At - first.Value.At);
            }

            // Whether a side big enough to count has lost a fifth of its men within the window.
            public bool Fast()
            {
                var (lost, men, span) = Lately();
                // 100 men at the fullest count and 20 lost is fast enough.
                return men >= FewestForATask && lost >= men * 0.2f;
            }
        }

        private sealed class LordsTask
        {
            public LordsTaskKind Kind { get; }
            public bool Riders { get; }
            public int Target { get; }
            public int Side { get; }
            public float Run { get; }
            public int Men { get; }
            public float Pace { get; }
            public float Since { get; }
            public float ChargedAt { get; set; } = float.NaN;
            public float LeavingSince = float.NaN;

            public LordsTask(LordsTaskKind kind, int target, int side, float run, int men, float pace, float since, bool riders)
            {
                Kind = kind;
                Target = target;
                Side = side;
                Run = run;
                Men = men;
                Pace = pace;
                Since = since;
                Riders = riders;
            }
        }

        // Where one enemy was last seen, and therefore which way it has been going since.
        private readonly partial record struct EnemyTrack(Spot Front, float At, float Away);
    }
}
