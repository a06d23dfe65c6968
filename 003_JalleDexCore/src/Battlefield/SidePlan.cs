/*
 * Coordinates several sides in one battle. Each side files a SideReport per tick and asks back for
 * a SideCall saying who leads, where the leader's front is and which span of the line it owns.
 * Reports come from an IArmyBrain through Report, or from the standing blocks through
 * ReportByHand, which only fills in while brain accounts are missing. Both end in Take, which
 * stamps and rotates the member's three report buffers. CallFor works out shared state once per
 * distinct time: who is live, the leader, each follower's standing beside the leader, and the
 * sectors. Tell then copies that into the caller's call; Report, ReportByHand and CallFor hold
 * _gate.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield {
    public sealed class SidePlan {
        public const float ApartMetres    = 10f;
        public const float SilentSeconds  =  5f; // a side gone this long with no word is not in the fight
        public const float ComesOnSeconds =  2f;
        /// <summary>
        /// BehindMetres and BesideMetres are a hysteresis pair for StandsBehind: more than 10 m of
        /// overlap sets it, and it clears only once the overlap falls to 2 m or less.
        /// </summary>
        public const float BehindMetres   = 10f;
        public const float BesideMetres   =  2f;
        /// <summary>
        /// AheadMetres is how far one front must lead another for GoesBefore to rank by position.
        /// </summary>
        public const float AheadMetres    = 30f;
        /// <summary>
        /// LevelMetres/NoLongerLevelMetres and RoomMetres/TooMuchRoomMetres are the enter and leave
        /// limits for Together, so a follower near a limit does not flip every tick.
        /// </summary>
        public const float LevelMetres    = 40f;
        public const float NoLongerLevelMetres = 80f;
        public const float RoomMetres     = 100f;
        public const float TooMuchRoomMetres = 150f;
        /// <summary>
        /// RowMetres is added to the leader's depth to give LevelBack for a side standing behind.
        /// </summary>
        public const float RowMetres      = 20f;

        /// <summary>
        /// -1 while no side is live.
        /// </summary>
        public int Leader => _leader?.Team ?? -1;

        /// <summary>
        /// Team ids preferred by GoesBefore; null prefers no team.
        /// </summary>
        private readonly int? _warLeader;
        private readonly int? _notAlone;
        private const float MostInHandSpeed = 8f;
        private readonly object _gate = new object();
        private readonly List<Member> _members = new List<Member>();
        /// <summary>
        /// _live is a bitmask of live members by their index in the team-sorted _members; _ledAmong
        /// and _sharedAmong hold the mask the leader and the sectors were last worked out for.
        /// </summary>
        private int _live;
        private int _ledAmong;
        private int _sharedAmong;
        /// <summary>
        /// NaN never equals a time, so NaN forces the next CallFor to recompute.
        /// </summary>
        private float _readAt = float.NaN;
        private Member _leader;

        private sealed class Member {
            /// <summary>
            /// Three rotating buffers: _last is the newest filed report, _before the one prior, and
            /// _next the blank the side writes into.
            /// </summary>
            private SideReport _next = new SideReport();
            private SideReport _last = new SideReport();
            private SideReport _before = new SideReport();

            public Member(int team) { Team = team; }

            public int Team { get; }
            public SideReport Next => _next;
            public SideReport Last => _last;
            public float SpokeAt => _last.At;
            /// <summary>
            /// Own is the newest report filed strictly before the read time; Live is Own while it
            /// still counts in the fight.
            /// </summary>
            public SideReport Own { get; private set; }
            public SideReport Live { get; private set; }
            public SideCall Call { get; } = new SideCall();
            /// <summary>
            /// These carry over between ticks so their thresholds can latch.
            /// </summary>
            public bool LetIn { get; set; }
            public bool StandsBehind { get; set; }
            public bool Together { get; set; }
            public SideSector Sector { get; set; } = SideSector.Whole;

            public void Speak() {
                // The written _next becomes _last, _last slips to _before, and the old _before is
                // reused as the next blank, so no report object is allocated per tick.
                var note = _next; _next = _before; _before = _last; _last = note;
            }

            public void Read(float now) {
                // A report taken at the read time itself is skipped for the one before it, so what
                // sides see within a tick does not depend on which side reported first.
                Own = _last.At < now ? _last : _before.At < now ? _before : null;
            }

            public bool Lives(float latest) {
                var note = Own;
                // Age is measured against the newest report of any side, not against now. Example:
                // with the freshest report at 12 s, a report at 6.5 s is dropped (5.5 > 5); Men =
                // 0 is dropped at any age.
                Live = note != null && note.Men > 0 && latest - Own.At <= SilentSeconds ? Own : null;
                return Live != null;
            }
        }

        public SidePlan(int? warLeader = null, int? notAlone = null) {
            _warLeader = warLeader;
            _notAlone = notAlone;
        }

        /// <summary>The section id each side's own men get: <c>-1 - team*100 - regiment</c>.</summary>
        public static int FriendId(int team, int regiment) => -1 - (team * 100 + regiment);

        public void Report(int team, float now, IArmyBrain brain) {
            lock (_gate) {
                // The brain writes straight into the blank; ByHand is cleared first because the
                // recycled buffer may hold an old hand account.
                var report = Blank(team);
                report.ByHand = false;
                brain.GiveAccount(report);
                Take(team, now);
            }
        }

        /// <summary>The same account, drawn from the men standing rather than the head's orders, but only
        /// when the last account was drawn this way too or the side had not spoken inside the last five
        /// seconds.</summary>
        public void ReportByHand(int team, float now, IReadOnlyList<AdvanceBody> foot,
                                 IReadOnlyList<AdvanceBody> enemies, bool charges) {
            lock (_gate) {
                var member = MemberOf(team);
                // A brain account filed within the last 5 s blocks hand accounts; once a hand
                // account is last, every later one is written.
                if (member.Last.ByHand || !(now - member.SpokeAt <= 5f)) {
                    WriteByHand(member.Next, member.Last, now, foot, enemies, charges);
                    Take(team, now);
                }
            }
        }

        /// <summary>The account says where the side stands and marches, and sends no claims.</summary>
        private static void WriteByHand(SideReport into, SideReport last, float now,
                                        IReadOnlyList<AdvanceBody> foot, IReadOnlyList<AdvanceBody> enemies,
                                        bool charges) {
            into.ByHand = true;
            into.Stands = false;
            into.BetweenWaves = false;
            into.Phase = charges ? ArmyPhase.Charging : ArmyPhase.Marching;
            into.Fighting = false;
            into.Closes = false;
            // Hand accounts carry no claims; Needing is rebuilt below.
            into.Sent.Clear();
            into.Needing.Clear();
            into.Men = 0;
            float x = 0f, y = 0f;
            for (int i = 0; i < foot.Count; ++i) {
                var body = foot[i];
                into.Men += body.Men;
                x += body.Facing.X * body.Men;
                y += body.Facing.Y * body.Men;
                int nearMen = 0;
                for (int j = 0; j < enemies.Count; ++j) {
                    var enemy = enemies[j];
                    float d = RegimentAdvance.Gap(body, enemy);
                    nearMen += d <= 8f ? enemy.Men : 0;
                    // Enemy blocks of at most a fifth of this block's men still count toward
                    // nearMen but cannot make the side Fighting (within 8 m) or Closes (within 45
                    // m).
                    if (enemy.Men <= body.Men * 0.2f) continue;
                    into.Fighting |= d <= 8f;
                    into.Closes   |= d <= 45f;
                }
                // Example: a 100-man block with 130 enemy men within 8 m is listed as needing help
                // (130 ≥ 125).
                if (nearMen >= body.Men * 1.25f) into.Needing.Add(body.Id);
            }
            float length = (float)Math.Sqrt(x * x + y * y);
            // The summed facing must be at least half the men long, else the facings disagree and
            // the last direction is kept. Example: 100 men east and 100 north give length 141 ≥
            // 100, so forward is north-east; 100 east and 100 west give 0, so last.Forward stays.
            var forward = into.Men > 0 && length >= into.Men * 0.5f ? new Spot(x / length, y / length)
                : last.Forward;
            // The front's depth is the one shared by the most men.
            float rowDepth = 0f; int bestRow = 0;
            // Each block's front depth is tried as a row centre, scoring the men within 20 m of
            // it; ties go to the deeper, more forward row.
            for (int i = 0; i < foot.Count; ++i) {
                float depth = Dot(foot[i].Front, forward);
                int men = 0;
                for (int j = 0; j < foot.Count; ++j)
                    men += Math.Abs(Dot(foot[j].Front, forward) - depth) <= 20f ? foot[j].Men : 0;
                if (men > bestRow || (men == bestRow && depth > rowDepth)) { rowDepth = depth; bestRow = men; }
            }
            var across = new Spot(forward.Y, -forward.X);
            float ahead = 0f, behind = float.MaxValue, minSpread = float.MaxValue, maxSpread = float.MinValue;
            // Only blocks in the chosen row set the front: ahead is their men-weighted mean depth
            // (bestRow is exactly their men total), and their reaches set the spread.
            for (int i = 0; i < foot.Count; ++i) {
                var body = foot[i];
                float depth = Dot(body.Front, forward);
                var along = body.Facing;
                // reach is how far the block extends across forward: half its width along its own
                // side axis plus its depth along its facing, each scaled by how much that axis
                // lies across.
                float reach = Math.Abs(Dot(new Spot(along.Y, -along.X), across)) * body.Width / 2f
                            + Math.Abs(Dot(along, across)) * body.Depth;
                if (Math.Abs(depth - rowDepth) <= 20f) {
                    ahead += depth * body.Men / bestRow;
                    minSpread = Math.Min(minSpread, Dot(body.Front, across) - reach);
                    maxSpread = Math.Max(maxSpread, Dot(body.Front, across) + reach);
                }
                // behind is the rearmost point of any block no more than 150 m behind the row,
                // blocks ahead of the row included.
                if (rowDepth - depth <= 150f)
                    behind = Math.Min(behind, depth - body.Depth);
            }
            // spread is the row's centre across, so Left and Right come out relative to Front.
            float spread = foot.Count == 0 ? 0f : (minSpread + maxSpread) / 2f;
            float gap = now - last.At;
            into.Forward = forward;
            // Depths and spread are projections from the origin, so this rebuilds an absolute
            // point; with no blocks, Front and Forward carry over and the sizes are zero.
            into.Front = foot.Count == 0 ? last.Front : new Spot(forward.X * ahead + across.X * spread,
                                                                 forward.Y * ahead + across.Y * spread);
            into.Left  = foot.Count == 0 ? 0f : minSpread - spread;
            into.Right = foot.Count == 0 ? 0f : maxSpread - spread;
            into.Depth = foot.Count == 0 ? 0f : Math.Max(0f, ahead - behind);
            float drift = Dot(Minus(into.Front, last.Front), forward);
            // Speed is only taken between two hand accounts, and drift over 8 m per second gives
            // 0. Example: gap 0.5 s and drift 3 m give 6 m/s; drift 5 m exceeds 4 m and gives 0.
            into.Speed = last.ByHand && gap > 0f && Math.Abs(drift) <= 8f * gap ? drift / gap : 0f;
        }

        /// <summary>The empty account a side writes next.</summary>
        public SideReport Blank(int team) => MemberOf(team).Next;

        public void Take(int team, float now) {
            var member = MemberOf(team);
            // Only the first account at a given time is kept: a second one at the same now stays
            // in Next unrotated and is overwritten by the next write.
            if (member.SpokeAt != now) { member.Next.At = now; member.Speak(); }
        }

        /// <summary>What a side is tasked with right now.</summary>
        public SideCall CallFor(int team, float now) {
            lock (_gate) {
                var member = MemberOf(team);
                // Shared state is worked out once per distinct now; the first side to ask in a
                // tick computes it and the rest reuse it.
                if (now != _readAt) {
                    _readAt = now;
                    ReadWhoHasAMind(now);
                    ChooseTheLeader();
                    // Followers with no own report keep StandsBehind and Together from earlier
                    // ticks.
                    foreach (var other in _members) if (other != _leader) {
                        var own = other.Own; var lead = _leader?.Live;
                        if (own != null && lead != null) ReadWhereItStands(other, own, lead);
                    }
                    ShareTheFront();
                }
                Tell(member, now);
                return member.Call;
            }
        }

        /// <summary>
        /// Teams are added on first mention and kept sorted by team; since that shifts indices and
        /// bits, _readAt is cleared so the next CallFor recomputes.
        /// </summary>
        private Member MemberOf(int team) {
            foreach (var member in _members) if (member.Team == team) return member;
            var joining = new Member(team);
            _members.Add(joining);
            _members.Sort((one, other) => one.Team.CompareTo(other.Team));
            _readAt = float.NaN;
            return joining;
        }

        private void ReadWhoHasAMind(float now) {
            var latest = float.NegativeInfinity;
            // latest is the newest report time of any side; if none has one it stays negative
            // infinity and no side lives.
            foreach (var member in _members) { member.Read(now); latest = Math.Max(latest, member.Own?.At ?? latest); }
            _live = 0;
            // Members at index 30 and above share bit 30.
            for (int i = 0; i < _members.Count; ++i)
                _live |= _members[i].Lives(latest) ? 1 << Math.Min(i, 30) : 0;
        }

        private void ChooseTheLeader() {
            // The leader is kept while the live set is unchanged and it is still live, so a close
            // contest does not swap leaders each tick.
            if (_ledAmong == _live && _leader?.Live != null) return;
            _ledAmong = _live; _leader = null;
            foreach (var member in _members)
                if (member.Live != null && (_leader == null || GoesBefore(member, _leader))) _leader = member;
        }

        private bool GoesBefore(Member one, Member other) {
            var a = one.Live; var b = other.Live;
            // Order of tests: a standing side first; then, between a hand account and a brain
            // account from the _notAlone team, the hand account; then a side at least 30 m further
            // ahead, only when each overlaps the other by more than 10 m across; then _warLeader;
            // then more men, ties to the lower team.
            if (a.Stands != b.Stands) return a.Stands;
            if (a.ByHand != b.ByHand && (a.ByHand ? other : one).Team == _notAlone) return a.ByHand;
            float ahead = Ahead(a, b);
            if (Math.Abs(ahead) >= AheadMetres && Math.Min(Into(a, b), Into(b, a)) > 10f)
                return ahead > 0f;
            if (one.Team == _warLeader) return true;
            if (other.Team == _warLeader) return false;
            return a.Men == b.Men ? one.Team < other.Team : a.Men > b.Men;
        }

        private static float Ahead(SideReport one, SideReport other) {
            var both = new Spot(one.Forward.X + other.Forward.X, one.Forward.Y + other.Forward.Y);
            float length = (float)Math.Sqrt(Dot(both, both));
            // Front distance is measured along the normalised sum of both headings; sides facing
            // nearly opposite get 0.
            return length < 0.01f ? 0f : Dot(Minus(one.Front, other.Front), both) / length;
        }

        private void Tell(Member member, float now) {
            var says = member.Call;
            says.Claims.Clear(); says.Needing.Clear();
            says.Alone = true; says.OthersFight = false;
            says.Leader = Leader; says.Sector = member.Sector;
            // Every other live side clears Alone and passes on its claims and its needy regiments
            // as FriendId section ids.
            foreach (var other in _members) if (other != member) {
                var heard = other.Live;
                if (heard == null) continue;
                says.Alone = false;
                says.OthersFight |= heard.Fighting && !heard.BetweenWaves;
                foreach (var claim in heard.Sent) says.Claims.Add(claim);
                foreach (int regiment in heard.Needing) says.Needing.Add(FriendId(other.Team, regiment));
            }
            var lead = _leader?.Live;
            // The leader, or any side while none leads, moves freely and is told to march apart
            // only while some live side stands behind it or is not together with it.
            if (lead == null || member == _leader) { says.Gate = SideGate.Free; says.MarchesApart = !EveryoneIsBeside(member); member.LetIn = false; return; }
            // The leader's front is pushed forward by its speed for the report's age, capped at 2
            // s. Example: 3 m/s and a report 1.5 s old give 4.5 m; at 5 s old, 6 m.
            says.LevelFront = Along(lead.Front, lead.Forward, Math.Max(0f, lead.Speed) * Math.Min(now - lead.At, ComesOnSeconds));
            says.LevelForward = lead.Forward;
            var own = member.Own;
            says.LevelBack = member.StandsBehind ? lead.Depth + RowMetres : 0f;
            says.MarchesApart = member.StandsBehind || !member.Together;
            // A follower is bound while the leader is closing or fighting outside a wave break, or
            // while it is itself closing, fighting or near the enemy.
            bool bound = lead.Phase == ArmyPhase.Closing || (lead.Fighting && !lead.BetweenWaves)
                      || (own != null && (own.Phase == ArmyPhase.Closing || own.Fighting || own.Closes));
            // LetIn latches: once bound it stays set until the side has no own report or is
            // between waves.
            member.LetIn = (member.LetIn || bound) && own != null && !own.BetweenWaves;
            says.Gate = bound || member.LetIn ? SideGate.Bound : SideGate.Hold;
        }

        private static void ReadWhereItStands(Member member, SideReport own, SideReport lead) {
            float beside = Into(own, lead);
            // Overlap across the leader's front means standing behind (or ahead of) it; the limit
            // drops from 10 m to 2 m once set.
            member.StandsBehind = beside > (member.StandsBehind ? BesideMetres : BehindMetres);
            // -beside is the across gap between the two; Together needs a level front and a small
            // enough gap, with wider limits once together.
            member.Together = Math.Abs(Ahead(own, lead)) <= (member.Together ? NoLongerLevelMetres : LevelMetres)
                           && -beside <= (member.Together ? TooMuchRoomMetres : RoomMetres);
        }

        private bool EveryoneIsBeside(Member leader) {
            foreach (var member in _members) if (member != leader && member.Live != null)
                if (member.StandsBehind || !member.Together) return false;
            return true;
        }

        private void ShareTheFront() {
            bool fighting = false;
            foreach (var member in _members) fighting |= member.Live?.Fighting == true || member.Live?.Phase == ArmyPhase.Closing;
            // While any side fights or closes, sectors stay frozen unless the live set changes;
            // otherwise they are redrawn every tick.
            if (_live == _sharedAmong && fighting) return;
            _sharedAmong = _live;
            foreach (var member in _members) {
                var lead = _leader?.Live; var own = member.Live;
                member.Sector = lead == null || own == null ? SideSector.Whole : SectorOf(member, own, lead.Forward);
            }
        }

        private SideSector SectorOf(Member member, SideReport own, Spot forward) {
            var across = new Spot(forward.Y, -forward.X);
            var sector = SideSector.Whole; sector.Across = across;
            var (start, end) = Ends(own, across);
            foreach (var other in _members) if (other != member) {
                var heard = other.Live;
                if (heard == null) continue;
                var (othersStart, othersEnd) = Ends(heard, across);
                // Sides overlapping by 2 m or less are left alone; a deeper overlap is split at
                // the midpoint of the overlapping ends, 5 m back on each side.
                if (Math.Min(end, othersEnd) - Math.Max(start, othersStart) <= BesideMetres) continue;
                // Example: own 0..50 and other 40..90 overlap 10 m; other's centre is higher, so
                // Most = (50 + 40) / 2 - 5 = 40, and the other side gets Least = 50.
                if (othersStart + othersEnd > start + end) sector.Most = Math.Min(sector.Most, (end + othersStart) / 2f - 5f);
                else sector.Least = Math.Max(sector.Least, (start + othersEnd) / 2f + 5f);
            }
            return sector;
        }

        private static float Into(SideReport one, SideReport other) {
            var across = new Spot(other.Forward.Y, -other.Forward.X);
            var (start, end) = Ends(one, across); var (otherStart, otherEnd) = Ends(other, across);
            // Positive is overlap across other's front, negative the gap between them.
            return Math.Min(end, otherEnd) - Math.Max(start, otherStart);
        }

        private static (float Start, float End) Ends(SideReport report, Spot across) {
            var side = new Spot(report.Forward.Y, -report.Forward.X);
            float one = Dot(Along(report.Front, side, report.Left), across);
            float other = Dot(Along(report.Front, side, report.Right), across);
            return (Math.Min(one, other), Math.Max(one, other));
        }

        /// <summary>Which side the neighbouring block stands on: -1 for its least side, 1 for its most,
        /// 0 while they overlap or either is empty.</summary>
        public static int EndBeside(IReadOnlyList<AdvanceBody> own, IReadOnlyList<AdvanceBody> other, Spot forward) {
            var (start, end) = Span(own, forward); var (otherStart, otherEnd) = Span(other, forward);
            // An empty list leaves start above end; overlap up to 10 m still counts as beside.
            if (start > end || otherStart > otherEnd || Math.Min(end, otherEnd) - Math.Max(start, otherStart) > 10f)
                return 0;
            return otherStart + otherEnd <= start + end ? -1 : 1;
        }

        private static (float Start, float End) Span(IReadOnlyList<AdvanceBody> blocks, Spot forward) {
            var across = new Spot(forward.Y, -forward.X);
            float start = float.MaxValue, end = float.MinValue;
            for (int i = 0; i < blocks.Count; ++i) {
                var block = blocks[i];
                float reach = Math.Abs(Dot(new Spot(block.Facing.Y, -block.Facing.X), across)) * block.Width / 2f
                            + Math.Abs(Dot(block.Facing, across)) * block.Depth / 2f;
                float at = Dot(block.Front, across);
                start = Math.Min(start, at - reach); end = Math.Max(end, at + reach);
            }
            return (start, end);
        }

        private static Spot Minus(Spot one, Spot other) => new Spot(one.X - other.X, one.Y - other.Y);
        private static float Dot(Spot one, Spot other) => one.X * other.X + one.Y * other.Y;
        private static Spot Along(Spot from, Spot direction, float metres) =>
            new Spot(from.X + direction.X * metres, from.Y + direction.Y * metres);
    }
}
