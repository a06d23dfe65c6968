/*
 * Builds the army's account for the side it fights with and reads the side's replies back.
 * GiveAccount fills a SideReport with front, pace, phase, men, the line's lateral span, its depth,
 * the regiments needing help and, through SentAt, the enemies its regiments are sent at. The
 * side's claims, sector and level then feed back in. SentByItsSide, TakenByItsSide and
 * CoveredByItsSide read the claims, KeepLevel holds the anchor back to the side's level, and
 * TurnsInOn and InItsOwnStretch place the army against the sector. ChooseATask picks a reserve's
 * job round an end of the line, using EndFor, AnothersEnd and EndOfTheLine to split the two ends
 * between reserves.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield {
    public sealed partial class ArmyBrain : IArmyBrain {
        /// <summary>
        /// Returns the body a non-fighting regiment runs at, the gap to it and whether it is
        /// charging, or null when the id has no block, its regiment is fighting or absent, or no
        /// body in _bodies has the target id.
        /// </summary>
        public System.Nullable<System.ValueTuple<int, float, bool>> RunInOf(int id)
        {
            if (!this._blocks.TryGetValue(id, out var block)) {
                return default;
            }

            // A charging block runs at its Target; otherwise it runs at GoesInAt.
            var charging = block.State == BlockState.Charging;
            var toward   = charging ? block.Target : block.GoesInAt;
            foreach (var r in this._own) {
                if (r.Id != id || r.Fighting) {
                    continue;
                }

                foreach (var b in this._bodies) {
                    if (b.Id != toward) {
                        continue;
                    }

                    return (toward, RegimentAdvance.Gap(BodyOf(r), b), charging);
                }
            }

            return default;
        }

        /// <summary>
        /// Rebuilds the list from scratch with one claim per enemy and cover pair, summing men.
        /// Regiments that are fighting, have fewer than 4 men or have no block are left out. For
        /// example, regiments of 30 and 20 men both charging enemy 7 give one claim (7, 50, not
        /// covering). A third regiment covering horse 7 adds a separate claim.
        /// </summary>
        public void SentAt(List<SideClaim> into)
        {
            into.Clear();
            for (var k = 0; k < this._own.Count; k++) {
                var r = this._own[k];
                if (r.Fighting || r.Men < 4 || !this._blocks.TryGetValue(r.Id, out var block)) {
                    continue;
                }

                // The target is taken in a fixed order of precedence: the charge target, then
                // GoesInAt, then a non-negative edge-task target, then LordsOn, and last the
                // Target of a Free block. A negative result means the regiment is not counted.
                int at;
                if (block.State == BlockState.Charging) {
                    at = block.Target;
                } else if (block.GoesInAt >= 0) {
                    at = block.GoesInAt;
                } else if (block.EdgeTask != null && block.EdgeTask.Target >= 0) {
                    at = block.EdgeTask.Target;
                } else if (block.LordsOn >= 0) {
                    at = block.LordsOn;
                } else {
                    at = block.State == BlockState.Free ? block.Target : -1;
                }
                if (at < 0) {
                    continue;
                }

                // A claim only counts as covering when the regiment is neither charging nor going
                // in and its edge task is CoverHorse. Covering claims are kept apart from
                // attacking ones on the same enemy.
                var covers = block.State != BlockState.Charging && block.GoesInAt < 0 &&
                             block.EdgeTask != null && block.EdgeTask.Kind == ReserveTaskKind.CoverHorse;
                var at0      = -1;
                var updated0 = new SideClaim(at, default, default);
                // Linear search for an existing claim with the same enemy and the same covering
                // flag. at0 stays -1 if none matches.
                for (var at1 = 0; at1 < into.Count; at1++) {
                    updated0 = into[at1];
                    if (updated0.Enemy != at) {
                        continue;
                    }

                    updated0 = into[at1];
                    if (updated0.Covers != covers) {
                        continue;
                    }

                    at0 = at1;
                    break;
                }

                if (at0 < 0) {
                    into.Add(new SideClaim(at, r.Men, covers));
                } else {
                    // The matching entry is read, given the added men and stored back at the same
                    // index, so the summed count stays in the list.
                    var update         = into;
                    var at2            = at0;
                    var updated1       = into[at0];
                    updated1.Men = into[at0].Men + r.Men;
                    update[at2]        = updated1;
                }
            }
        }

        /// <summary>
        /// Fills the report in place. Needing is cleared here, and Sent is cleared inside SentAt,
        /// so earlier contents never leak into a new report.
        /// </summary>
        public void GiveAccount(SideReport into)
        {
            into.Front   = this._anchor;
            into.Forward = this._forward;
            into.Speed   = this._frameSpeed;
            into.Phase   = this._phase;
            into.Stands  = this.Defending;
            into.BetweenWaves = this._betweenWaves;
            into.Fighting     = this.FightsHisFoot();
            into.Closes       = this.HisFootCloseOnIt();
            into.Needing.Clear();
            var men       = 0;
            var least     = float.MaxValue;
            var most      = float.MinValue;
            var depth     = 0f;
            // Horse regiments are skipped entirely. Men counts every other regiment marked Ours,
            // even ones under 4 men or without a block, because the sum comes before the skip.
            for (var k = 0; k < this._own.Count; k++) {
                var r = this._own[k];
                if (r.Kind == ArrayKind.Horse) {
                    continue;
                }

                men += r.Ours ? r.Men : 0;
                if (r.Men < 4 || !this._blocks.TryGetValue(r.Id, out var block)) {
                    continue;
                }

                var body    = BodyOf(r);
                var spot    = Minus(Centre(body), this._anchor);
                var forward = Dot(spot, this._forward);
                // Depth is how far a regiment's rear reaches behind the anchor along the forward
                // axis. It only counts for bodies whose centre is no more than 150 behind. For
                // example, a centre 50 behind with half-depth 20 gives 70. It starts at 0, so it
                // never goes negative.
                if (forward >= -150f) {
                    depth = Math.Max(depth, HalfAlong(body, this._forward) - forward);
                }

                if (!IsFoot(r)) {
                    continue;
                }

                if (r.Fighting && r.Men >= 4 && Needs(block, r) != null) {
                    into.Needing.Add(r.Id);
                }

                // Only our own Line-role foot whose centre is at most 80 metres behind the anchor
                // widen the lateral span.
                if (block.Role != ArrayRole.Line || !r.Ours || forward < -80f) {
                    continue;
                }

                var beside0 = Dot(spot, this.Right);
                least       = Math.Min(least, beside0 - HalfAlong(body, this.Right));
                most        = Math.Max(most,  beside0 + HalfAlong(body, this.Right));
            }

            into.Men   = men;
            // With no qualifying regiment, least stays at MaxValue above most, and both edges are
            // reported as 0.
            into.Left  = least <= most ? least : 0f;
            into.Right = least <= most ? most : 0f;
            into.Depth = depth;
            this.SentAt(into.Sent);
        }

        private bool HisFootCloseOnIt() => this.HisFootWithin(45f);

        /// <summary>
        /// True when any body in _melee that is not going away is within the given gap of any of
        /// our foot regiments. The body only counts if its men exceed a fifth of that regiment's
        /// men: against 100 men, a body of 20 is ignored and a body of 21 counts.
        /// </summary>
        private bool HisFootWithin(float metres)
        {
            foreach (var e in this._melee) {
                if (this.GoingAway(e.Body.Id)) {
                    continue;
                }

                for (var k = 0; k < this._own.Count; k++) {
                    var r = this._own[k];
                    if (!IsFoot(r) || e.Body.Men <= r.Men * 0.2f) {
                        continue;
                    }

                    if (RegimentAdvance.Gap(BodyOf(r), e.Body) <= metres) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Needs a side whose gate says Go or whose other armies fight, and a line gap no greater
        /// than MostStandOffMetres.
        /// </summary>
        private bool GoesInWithItsSide()
            => this._side != null && (this._side.Gate == SideGate.Go || this._side.OthersFight) &&
               this._lineGap <= MostStandOffMetres;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the move happens either when formed with no foot
        /// fighting, or at least 10 seconds after the wave ended.
        /// </summary>
        private bool GoesToItsSide()
            => this._betweenWaves && !this._fallingBack && this._side is { OthersFight: true } &&
               (this.Formed() && !this.AnyFootInAFight() || this._now - this._waveEndedAt >= 10f);

        private bool FightsHisFoot() => this.HisFootWithin(8f);

        /// <summary>
        /// Keeps the anchor from running ahead of the side's level line during a frame that started
        /// at from. It pulls the anchor back and caps the speed when the advance would pass it.
        /// </summary>
        private void KeepLevel(Spot from, float seconds)
        {
            // Without a side holding it, or on a zero or negative step, nothing is limited and any
            // waiting is cancelled.
            if (!this._heldByItsSide || seconds <= 0f) {
                this._waitsToBeLeft = false;
                return;
            }

            var met    = Dot(Minus(this._anchor, from), this._forward);
            // Converts the side's allowed advance into metres along our own forward. The cosine is
            // floored at 0.5, so a crosswise or reversed heading cannot divide by a tiny or
            // negative number.
            var forward = Math.Max(0.5f, Dot(this._forward, this._side.LevelForward));
            var allowed = Math.Max(
                0f, (Dot(Minus(this._side.LevelFront, from), this._side.LevelForward) - this._side.LevelBack) / forward);
            // Hysteresis: the army starts waiting when the room left is under half a frame's move,
            // for example 0.5 m at speed 2 over 0.5 s. Once waiting, it only resumes when 6 m of
            // room open up. While waiting, the allowed advance is zero.
            this._waitsToBeLeft = allowed < (this._waitsToBeLeft ? 6f : this._speed * seconds * 0.5f);
            allowed             = this._waitsToBeLeft ? 0f : allowed;
            if (met <= allowed) {
                return;
            }

            // For example, with met 1.2, allowed 0.8 and 0.5 s, the anchor moves back 0.4. Speed
            // is capped at 1.6, and the advance and frame speed are recomputed from the moved
            // anchor, giving 0.8 m and 1.6.
            this._anchor             = Along(this._anchor, this._forward, allowed - met);
            this._speed              = Math.Min(this._speed, allowed / seconds);
            this._lineAdvanceMetres  = Dot(Minus(this._anchor, from), this._forward);
            this._frameSpeed         = this._lineAdvanceMetres / seconds;
        }

        /// <summary>
        /// Uses the same 6-metre margin past LevelBack that ends waiting in KeepLevel.
        /// </summary>
        private bool BehindTheLineItFollows()
            => this._heldByItsSide &&
               Dot(Minus(this._side.LevelFront, this._anchor), this._side.LevelForward) - this._side.LevelBack > 6f;

        /// <summary>
        /// Gives a spot beyond the enemy end beside the sector, only when the side's gate is not
        /// Plain and HisEndBeside finds such a body; otherwise null.
        /// </summary>
        private System.Nullable<Spot> TurnsInOn()
        {
            if (this._side is { Gate: not SideGate.Plain } side &&
                this.HisEndBeside(side) is { } his) {
                return TurnsInOn0(side, his);
            }

            return default;

            System.Nullable<Spot> TurnsInOn0(SideCall side0, AdvanceBody his)
            {
                var sector = side0.Sector;
                var useful = sector.Across;
                // The open side of the sector sets the outward direction: -1 when Least is
                // unbounded, +1 otherwise.
                var outward = float.IsNegativeInfinity(sector.Least) ? -1f : 1f;
                var half   = HalfAlong(his, useful);
                // The attack spot sits half the enemy's width outward from his front. A quarter of
                // our frontage is added when the plan's ally part is TurnsHisFlank.
                var wantsTheSide = half + (this._plan != null &&
                                           this._plan.Ally == AllyPart.TurnsHisFlank
                    ? Frontage() / 4f
                    : 0f);
                var attack = Along(his.Front, useful, outward * wantsTheSide);
                if (!this._heldByItsSide) {
                    return attack;
                }

                // Finds the outermost edge of the allies on the outward side. If there are no
                // allies, most keeps its start value and the plain attack spot is used.
                var most = outward < 0f ? float.MaxValue : float.MinValue;
                foreach (var body in this._allies ?? Array.Empty<AdvanceBody>()) {
                    var beside = sector.At(Centre(body));
                    var half0  = HalfAlong(body, useful);
                    most = outward < 0f ? Math.Min(most, beside - half0) : Math.Max(most, beside + half0);
                }

                if (most is float.MaxValue or float.MinValue) {
                    return attack;
                }

                const float Clear   = 10f;
                var halfFrontage    = this.Frontage() / 2f;
                var         current = sector.At(attack);
                // The spot is only ever pushed further out, to at least 10 m plus half our
                // frontage past the allies' edge. For example, outward +1, allied edge 50, half
                // frontage 20 and current 60 give want 80, so it shifts 20.
                var         want    = outward < 0f
                    ? Math.Min(current, most - Clear - halfFrontage)
                    : Math.Max(current, most + Clear + halfFrontage);
                return Along(attack, useful, want - current);
            }
        }

        /// <summary>
        /// Returns the outermost enemy foot body beside the sector's open side, or null when there
        /// is none.
        /// </summary>
        private System.Nullable<AdvanceBody> HisEndBeside(SideCall side)
        {
            var sector  = side.Sector;
            var belowOnly  = float.IsNegativeInfinity(sector.Least) && !float.IsPositiveInfinity(sector.Most);
            var aboveOnly  = float.IsPositiveInfinity(sector.Most) && !float.IsNegativeInfinity(sector.Least);
            // The sector must be open on exactly one side. Fully bounded and fully unbounded
            // sectors both give null.
            if (belowOnly == aboveOnly) {
                return null;
            }

            // ours and theirs become the low and high edges, along sector.Across, of our own Line
            // foot. If there is no such regiment they stay crossed and the method gives null.
            var ours = float.MaxValue;
            var theirs = float.MinValue;
            foreach (var r in this._own) {
                if (!IsFoot(r) || !r.Ours || !this._blocks.TryGetValue(r.Id, out var block) ||
                    block.Role != ArrayRole.Line) {
                    continue;
                }

                var body = BodyOf(r);
                var at   = sector.At(Centre(body));
                var half = HalfAlong(body, sector.Across);
                ours   = Math.Min(ours,   at - half);
                theirs = Math.Max(theirs, at + half);
            }

            if (ours > theirs) {
                return null;
            }

            System.Nullable<AdvanceBody> best = default;
            var at0 = 0f;
            foreach (var e in this._melee) {
                var body = e.Body;
                if (body.Riders || body.Men < 4) {
                    continue;
                }

                var at    = sector.At(Centre(body));
                var half  = HalfAlong(body, sector.Across);
                // Any enemy foot body of 4 or more men overlapping our line's span cancels the
                // whole result, not just that candidate.
                if (at + half > ours && at - half < theirs) {
                    return null;
                }

                // The first candidate is always taken. After that, the lowest position wins when
                // the sector opens below, and the highest when it opens above.
                if (best != null) {
                    if (!(belowOnly ? at < at0 : at > at0)) {
                        continue;
                    }
                }

                best = body;
                at0  = at;
            }

            return best;
        }

        /// <summary>
        /// Sums the men of the side's non-covering claims on the enemy; it gives 0 without a side.
        /// </summary>
        private int SentByItsSide(int enemy)
        {
            var men = 0;
            if (this._side != null) {
                foreach (var claim in this._side.Claims) {
                    men += claim.Enemy == enemy && !claim.Covers ? claim.Men : 0;
                }
            }

            return men;
        }

        /// <summary>
        /// For example, claims of 30 and 25 on a 50-man body give true. No claims, or a body
        /// missing from _bodies, gives false.
        /// </summary>
        private bool TakenByItsSide(int enemy)
        {
            var men = this.SentByItsSide(enemy);
            if (men <= 0) {
                return false;
            }

            foreach (var b in this._bodies) {
                if (b.Id != enemy) {
                    continue;
                }

                return men >= b.Men;
            }

            return false;
        }

        /// <summary>
        /// True as soon as the side holds any covering claim on this horse, whatever its men.
        /// </summary>
        private bool CoveredByItsSide(int horse)
        {
            if (this._side != null) {
                foreach (var claim in this._side.Claims) {
                    if (!claim.Covers || claim.Enemy != horse) {
                        continue;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Without a side this is false. Otherwise the spot is taken from Slot with an offset of
        /// side times half the frontage plus 16 (36 for a 40-metre frontage). The result is true
        /// when the side's sector does not hold that spot within a margin of 10.
        /// </summary>
        private bool EndIsItsSides(int side)
        {
            if (this._side == null) {
                return false;
            }

            var spot = this.Slot(side * (this.Frontage() / 2f + 6f + 10f), 0f);
            return !this._side.Sector.Holds(spot, 10f);
        }

        /// The nearest ally within 60 metres of <paramref name="own"/> that its side lists as needing help.
        private System.Nullable<AdvanceBody> NearestOfItsSideNeeding(AdvanceBody own)
        {
            System.Nullable<AdvanceBody> best = default;
            if (this._side != null && this._allies != null) {
                // bestGap starts at 60, so farther allies never qualify. An ally with a gap equal
                // to the best so far replaces the earlier one.
                float? bestGap = 60f;
                for (var k = 0; k < this._allies.Count; k++) {
                    var ally = this._allies[k];
                    var gap = RegimentAdvance.Gap(own, ally);
                    if (gap > bestGap || !this._side.Needing.Contains(ally.Id)) {
                        continue;
                    }

                    bestGap = gap;
                    best = ally;
                }
            }

            return best;
        }

        private Spot InItsOwnStretch(Spot place, AdvanceBody body)
            => this._side == null ? place : this.InItsOwnStretch0(place, body, this._side);

        /// <summary>
        /// Slides the place along sector.Across until the body's half-width fits between Least and
        /// Most. For example, bounds 0 to 100, half 15 and position 95 shift the place by -10. An
        /// unbounded side limits nothing.
        /// </summary>
        private Spot InItsOwnStretch0(Spot place, AdvanceBody body, SideCall side)
        {
            var sector   = side.Sector;
            var half     = HalfAlong(body, sector.Across);
            var beside   = sector.At(place);
            var least    = sector.Least + half;
            var most     = sector.Most - half;
            // A sector narrower than the body cannot hold it, and the place is returned unchanged.
            if (least > most) {
                return place;
            }

            var wanted = Math.Max(least, Math.Min(most, beside));
            return wanted == beside ? place : Along(place, sector.Across, wanted - beside);
        }

        /// <summary>
        /// Without a side, every body counts as inside the sector.
        /// </summary>
        private bool InItsSector(AdvanceBody body)
            => this._side == null || this._side.Sector.Holds(Centre(body), HalfAlong(body, this._side.Sector.Across));

        public bool HoldsTheSecondLine(int id) => this._blocks.TryGetValue(id, out var block) && block.SecondLine;

        /// <summary>
        /// An id without a block gives width 0.
        /// </summary>
        public float GivenWidthOf(int id) => !this._blocks.TryGetValue(id, out var block) ? 0f : block.GivenWidth;

        private bool LosingFast(AdvanceBody front)
        {
            foreach (var r in this._own) {
                // The body only matches when its front lies within 0.01 of that regiment's current
                // front. Any other body gives false.
                if (r.Id != front.Id || !(Distance(r.Front, front.Front) < 0.01f)) {
                    continue;
                }

                if (!this._blocks.TryGetValue(r.Id, out var block)) {
                    continue;
                }

                return block.Losses.Fast();
            }

            return false;
        }

        /// <summary>
        /// True when another reserve already backs this foe, through a BackUp edge task on it or by
        /// fighting within 8 m of it, and that reserve does not itself need help.
        /// </summary>
        private bool BackedUpAlready(Block block, AdvanceBody foe)
        {
            foreach (var r in this._own) {
                if (r.Id == block.Id || !this._blocks.TryGetValue(r.Id, out var other) || other.Role != ArrayRole.Reserve) {
                    continue;
                }

                var backsHim = other.EdgeTask is { Kind: ReserveTaskKind.BackUp } &&
                               other.EdgeTask.Target == foe.Id;
                var close     = r.Fighting && RegimentAdvance.Gap(BodyOf(r), foe) <= 8f;
                if ((backsHim || close) && Needs(other, r) == null) {
                    return true;
                }
            }

            return false;
        }

        /// Would <paramref name="foe"/>'s men be gone by the time the man reached him over <paramref name="metres"/>?
        private bool GoneBeforeItGetsThere(AdvanceBody foe, float metres, float pace)
        {
            // A foe with no loss record, no recent losses or a zero time span is never counted as
            // gone.
            if (!this._hisLosses.TryGetValue(foe.Id, out var watch)) {
                return false;
            }

            var men0 = watch.Lately();
            var men  = men0.Item1;
            var seconds0  = men0.Item3;
            if (men <= 0 || seconds0 <= 0f) {
                return false;
            }

            // Projects losses at the recent rate over the time to cover the metres, with pace
            // floored at 1 to avoid dividing by zero. For example, 20 men lost in 10 s is 2 a
            // second, and 60 m at pace 3 takes 20 s, so 40 are lost. A 45-man foe drops to 5,
            // below 10, which gives true.
            return foe.Men - men / seconds0 * metres / Math.Max(pace, 1f) < 10f;
        }

        /// <summary>
        /// Picks the catchable foot target of 4 or more men nearest to ahead, within 30 m. It must
        /// not be gone before our body arrives, and the approach must not pass through another
        /// friend.
        /// </summary>
        private System.Nullable<AdvanceBody> WhatItBacksItUpAgainst(
            AdvanceBody ahead, AdvanceBody own, float pace)
        {
            System.Nullable<AdvanceBody> best     = default;
            var                          bestNear = 30f;
            foreach (var o in this._targets) {
                if (o.Men < 4 || o.Riders || !RegimentAdvance.Catchable(o)) {
                    continue;
                }

                var near = RegimentAdvance.Gap(ahead, o);
                if (near > bestNear ||
                    this.GoneBeforeItGetsThere(o, RegimentAdvance.Gap(own, o), pace) ||
                    this.ThroughAnother(own, o, ahead)) {
                    continue;
                }

                bestNear = near;
                best     = o;
            }

            return best;
        }

        /// Does a foot regiment already at him stand between the man's own and his foe?
        private bool ThroughAnother(AdvanceBody own, AdvanceBody foe, AdvanceBody ahead)
        {
            // Tests the straight run from our front to the foe's nearest point, from NearestOfIt.
            // Any friend it crosses that does not need backing up blocks it. The body ahead is
            // excluded, matched by id and exact front.
            var nearestArm = NearestOfIt(foe, own.Front);
            foreach (var b in this._friends) {
                if (b.Id == ahead.Id && Distance(b.Front, ahead.Front) < 0.01f) {
                    continue;
                }

                if (!RegimentAdvance.Crosses(own.Front, nearestArm, b) ||
                    this.NeedsBackingUp(b) != null) {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an Opening task on the nearest target within reach, or null. Riders are only
        /// taken within 4.5 m, or within reach if that is shorter. On equal gaps the first one
        /// found is kept.
        /// </summary>
        private ReserveTask AnOpening(Block block, AdvanceBody own, float reach, float pace)
        {
            ReserveTask best = null;
            float bestGap    = float.MaxValue;
            foreach (var o in this._targets) {
                if (o.Men < 4 || !RegimentAdvance.Catchable(o) || this.GoingAway(o.Id) || this.JustGaveUp(block, o.Id)) {
                    continue;
                }

                var gap = RegimentAdvance.Gap(own, o);
                if (gap > (o.Riders ? Math.Min(reach, 4.5f) : reach) || gap >= bestGap || !this.OpenTo(own, o) ||
                    this.GoneBeforeItGetsThere(o, gap, pace)) {
                    continue;
                }

                bestGap = gap;
                best    = new ReserveTask(ReserveTaskKind.Opening, o.Id, null);
            }

            return best;
        }

        /// <summary>
        /// Tries three jobs in turn. First comes covering a threatening horse body round an end.
        /// Then, only if waited, taking a target round an end. Last, if the end was ordered and
        /// ahead is that end's regiment, holding the flank. Routes longer than mostRun, on the
        /// wrong end or on another reserve's end are skipped.
        /// </summary>
        private ReserveTask ChooseATask(
            Block block, AdvanceBody own, AdvanceBody ahead, bool waited, float pace,
            float mostRun = float.MaxValue)
        {
            var own0    = this.AtLeastEightDeep(own);
            var goalEnd = this.EndFor(block, own0, ahead, out var orderedEnd);
            System.Nullable<EdgeRoute>[] edges;
            // When heading to its end, only the route round the line's end on that side is built,
            // and the other slot stays null. Otherwise both ends of ahead are tried.
            if (block.ToItsEnd && goalEnd != 0 && this.EndOfTheLine(goalEnd) is { } end) {
                edges = new[] {
                    goalEnd >= 0 ? null : this.RoundTheEnd(own0, end, -1, true),
                    goalEnd <= 0 ? null : this.RoundTheEnd(own0, end, 1, true)
                };
            } else {
                edges = new[] { this.RoundTheEnd(own0, ahead, -1, false), this.RoundTheEnd(own0, ahead, 1, false) };
            }
            ReserveTask best = null;
            var bestOrder = float.MaxValue;
            foreach (var route in edges) {
                if (!route.HasValue || route.GetValueOrDefault().Run > mostRun ||
                    goalEnd != 0 && ArmySide(route.GetValueOrDefault().Edge) != goalEnd ||
                    (ArmySide(route.GetValueOrDefault().Edge) > 0 ? this._rightCovered : this._leftCovered) ||
                    this.AnothersEnd(route.GetValueOrDefault().Edge, block)) {
                    continue;
                }

                foreach (var h in this._bodies) {
                    if (!h.Riders || h.Men < 15 || this._horseArchers.Contains(h.Id) ||
                        this.GoingAway(h.Id) || this.MenOn(h) > 0 || this.Covered(h.Id, block) ||
                        this.JustGaveUp(block, h.Id)) {
                        continue;
                    }

                    var gap = RegimentAdvance.Gap(route.GetValueOrDefault().Ground, h);
                    // Horse is scored by route run plus gap, and the lowest score wins. Routes
                    // longer than 80 m never cover horse.
                    if (!Threatens(h, gap) || route.GetValueOrDefault().Run > 80f || route.GetValueOrDefault().Run + gap >= bestOrder) {
                        continue;
                    }

                    bestOrder = route.GetValueOrDefault().Run + gap;
                    best      = new ReserveTask(ReserveTaskKind.CoverHorse, h.Id, route);
                }
            }

            // Without having waited, the reserve only covers horse and does not go on to take
            // targets.
            if (best != null || !waited) {
                return best;
            }

            foreach (var route in edges) {
                if (!route.HasValue || route.GetValueOrDefault().Run > mostRun ||
                    goalEnd != 0 && ArmySide(route.GetValueOrDefault().Edge) != goalEnd ||
                    float.IsNaN(this._firstContact) || this.AnothersEnd(route.GetValueOrDefault().Edge, block)) {
                    continue;
                }

                foreach (var o in this._targets) {
                    var men  = this.MenOn(o);
                    var away = men > 0 && !o.Riders;
                    if (o.Men < 4 || !RegimentAdvance.Catchable(o) || o.Riders && men <= 0 ||
                        this.GoingAway(o.Id) || this.JustGaveUp(block, o.Id)) {
                        continue;
                    }

                    var nearest0  = NearestOfIt(o, route.GetValueOrDefault().Edge);
                    var ground    = route.GetValueOrDefault().Ground;
                    var gap       = RegimentAdvance.Gap(ground, o);
                    // The score adds penalties to run plus gap. Add 150 for a target partly
                    // engaged and 300 for one whose men are matched by ours. Add 150 unless it is
                    // riders, a shooter or men-at-arms, and 150 more if claimed. For example, run
                    // 20, gap 30, 40 of our men on a 60-man foot body, unclaimed: the score is
                    // 350.
                    var behind    = o.Riders || men <= 0 ? 0f : men < o.Men ? 150f : 300f;
                    var needed    = o.Riders || this.IsShooter(o) || this._hisMenAtArms.Contains(o.Id) ? 0f : 150f;
                    var order     = route.GetValueOrDefault().Run + gap + behind + needed +
                                    (this.Claimed(o.Id, block) ? 150f : 0f);
                    if (gap > 100f || order >= bestOrder ||
                        !this.CanTake(ground, o, nearest0, gap, away) ||
                        this.GoneBeforeItGetsThere(o, route.GetValueOrDefault().Run + gap, pace)) {
                        continue;
                    }

                    bestOrder = order;
                    best = new ReserveTask(
                        away ? ReserveTaskKind.TakeBack :
                        this.IsShooter(o) ? ReserveTaskKind.TakeShooter :
                        o.Riders ? ReserveTaskKind.TakeRider :
                        this._hisMenAtArms.Contains(o.Id) ? ReserveTaskKind.TakeAtArms : ReserveTaskKind.TakeUnformed,
                        o.Id, route);
                }
            }

            // EndFor only reports an ordered end with a non-zero side, so goalEnd is set from here
            // on.
            if (best != null || !orderedEnd) {
                return best;
            }

            if (!(this.EndOfTheLine(goalEnd) is { } last) || last.Id != ahead.Id) {
                return best;
            }

            foreach (var route in edges) {
                if (route.HasValue && ArmySide(route.GetValueOrDefault().Edge) == goalEnd &&
                    route.GetValueOrDefault().Run <= mostRun && !this.AnothersEnd(route.GetValueOrDefault().Edge, block)) {
                    return new ReserveTask(ReserveTaskKind.HoldsTheFlank, -1, route);
                }
            }

            return best;
        }

        /// <summary>
        /// Gives the end, -1 or 1, a reserve should go round, and whether one was found. An end set
        /// on the block wins. Otherwise the end with fewer routes already sent goes first.
        /// Otherwise the reserve splits with a men-at-arms reserve backing the same point. If none
        /// of these applies, it returns 0 with given false.
        /// </summary>
        private int EndFor(Block block, AdvanceBody own, AdvanceBody ahead, out bool given)
        {
            {
                given = true;
                if (block.End != 0) {
                    return block.End;
                }

                var east  = 0;
                var west  = 0;
                var span  = Dot(Minus(own.Front, ahead.Front), this.Right);
                var right = span >= 0 ? 1 : -1;
                foreach (var other in this._blocks.Values) {
                    if (other == block) {
                        continue;
                    }

                    if (other.EdgeTask?.Route is { } route) {
                        if (ArmySide(route.Edge) > 0) {
                            east++;
                        } else {
                            west++;
                        }
                    }
                }

                if (east != west) {
                    // For example, two other routes east and one west sends this block east (1).
                    return east < west ? 1 : -1;
                }

                foreach (var other2 in this._blocks.Values) {
                    if (other2 == block || other2.Role != ArrayRole.Reserve || other2.EdgeTask != null ||
                        other2.OwnFight || other2.Backs is not { } backsh || Distance(backsh, ahead.Front) > 0.5f) {
                        continue;
                    }

                    foreach (var b in this._own) {
                        if (b.Id != other2.Id || !b.Ours || b.Fighting || b.Kind != ArrayKind.MenAtArms) {
                            continue;
                        }

                        // The regiment farther out on our own side of ahead takes that side, and
                        // this block takes the other. A lateral tie goes by id, with the lower id
                        // sent to the other side.
                        var him = Dot(Minus(b.Front, ahead.Front), this.Right);
                        return him * right > span * right || Math.Abs(him - span) < 0.01f && other2.Id < block.Id
                            ? -right
                            : right;
                    }
                }

                given = false;
                return 0;
            }
        }

        /// <summary>
        /// Only a spot past the end regiment's front on its side can belong to another reserve.
        /// There it does when another reserve foot regiment with men heads to that end, routes past
        /// it, or is committed or fighting beyond it.
        /// </summary>
        private bool AnothersEnd(Spot spot, Block asking)
        {
            var side = ArmySide(spot);
            if (!this.PastTheMiddleOfTheEnd(spot, side)) {
                return false;
            }

            foreach (var r in this._own) {
                if (r.Id == asking.Id || r.Men <= 0 || !IsFoot(r) ||
                    !this._blocks.TryGetValue(r.Id, out var other) || other.Role != ArrayRole.Reserve) {
                    continue;
                }

                if (other.ToItsEnd && other.End == side) {
                    return true;
                }

                if (other.EdgeTask?.Route is { } route && this.PastTheMiddleOfTheEnd(route.Edge, side)) {
                    return true;
                }

                if ((other.Committed || r.Fighting) && this.BeyondTheEnd(r.Front, side)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Beyond means farther out than the end regiment's front by more than its half-width.
        /// </summary>
        private bool BeyondTheEnd(Spot spot, int side)
            => this.EndOfTheLine(side) is { } end &&
               side * Dot(Minus(spot, end.Front), this.Right) > HalfAlong(end, this.Right);

        private bool PastTheMiddleOfTheEnd(Spot spot, int side)
            => this.EndOfTheLine(side) is { } end && side * Dot(Minus(spot, end.Front), this.Right) > 0f;

        /// <summary>
        /// True when a readable ally of 4 or more men stands outside the line's end on that side.
        /// Its gap between edges must be at most 60 m, and its centre no more than 60 m ahead or
        /// behind.
        /// </summary>
        private bool AllyBeside(int side)
        {
            if (this._allies == null || this.EndOfTheLine(side) is not { } end) {
                return false;
            }

            foreach (var ally in this._allies) {
                if (ally.Men < 4 || !Readable(ally)) {
                    continue;
                }

                var spot    = Minus(Centre(ally), Centre(end));
                var beside0 = side * Dot(spot, this.Right);
                if (beside0 <= 0 || beside0 - HalfAlong(end, this.Right) - HalfAlong(ally, this.Right) > 60f ||
                    Math.Abs(Dot(spot, this._forward)) > 60f) {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks our own Line foot whose front lies farthest toward the side along Right from the
        /// anchor, keeping the first on ties. It gives null when there is none.
        /// </summary>
        private System.Nullable<AdvanceBody> EndOfTheLine(int side)
        {
            System.Nullable<AdvanceBody> atEnd = default;
            var                           spot = float.MinValue;
            foreach (var r in this._own) {
                if (!IsFoot(r) || !r.Ours || !this._blocks.TryGetValue(r.Id, out var block) || block.Role != ArrayRole.Line) {
                    continue;
                }

                var beside = side * Dot(Minus(r.Front, this._anchor), this.Right);
                if (beside <= spot) {
                    continue;
                }

                spot  = beside;
                atEnd = BodyOf(r);
            }

            return atEnd;
        }
    }
}
