/*
 * Places archer blocks in one or more rows behind the fighting foot line, and moves them up, back
 * or sideways as the line and the enemy shift. LayTheRow rebuilds every row whenever RowKey
 * changes. InTheRow then pins a block's slot once the fight has begun and later moves it, waiting
 * five seconds before most moves. Both depend on RowStands and RowDepth to keep archers behind
 * their own foot and behind earlier rows. Placement stamps (PlacedAt, PlacedAcross, PlacedAhead)
 * let later archers placed in the same tick keep clear. The rest of the file holds order helpers
 * for spent archers and for foot blocks on the attack.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield {

    public sealed partial class ArmyBrain : IArmyBrain {

        /// <summary>
        /// Returns where an archer block in the row should stand this tick. Positions are worked as
        /// across (along Right) and ahead (along _forward) from _anchor. Before the fight begins
        /// the laid slot is returned but not pinned, so it follows the line. After that RowAt holds
        /// a world point, and only the step logic below moves it.
        /// </summary>
        private Spot InTheRow(Block block, in BrainRegiment regiment) {
            long key = RowKey();
            // Relays the whole row when this block has not been laid yet, or when the set of live
            // archers and line foot or the Reforms count has changed.
            if (!block.InTheRow || key != _rowKey) { LayTheRow(key); }
            block.BehindAFight = _fightBegun;
            block.OverTheLine = true;
            if (block.RowAt == null) {
                block.RowAhead = RowStands(block, in regiment, block.RowAcross,
                                           OwnWidthOf(block, in regiment));
                // Before the fight the slot is recomputed every tick from the laid across, so
                // RowAt stays null and none of the pinning below runs.
                if (!_fightBegun) { return PlacedBehindItsFoot(block,
                                                               block.RowAcross,
                                                               block.RowAhead); }
                block.RowAt = Slot(block.RowAcross, block.RowAhead);
                // A block that keeps its turn keeps the RowFacing and RowTurnedAt that LayTheRow
                // restored. Any other block faces the angled way worked out when the row was laid.
                if (!KeepsItsTurn(block)) {
                    block.RowFacing = WayIn(block.RowFacingAcross,
                                            block.RowFacingAhead);
                    block.RowTurnedAt = float.NaN;
                }
                // The forward direction is stored at pin time, because later moves push the pinned
                // point along this stored direction, not along the current _forward.
                block.RowForward = _forward;
                block.HasGiven = false;
                // Records whether the foot in this lane was already fighting when the block was
                // pinned. If it was, the close-up check below is skipped for good.
                block.RowTakenInItsFight = TheLineInItsLaneFights(
                    block.RowAcross, OwnWidthOf(block, in regiment));
                block.RowFoughtSince = float.NaN;
            }
            Spot row = block.RowAt.Value;
            // The pinned point is re-expressed against the current anchor and forward, so ahead
            // can drift from wanted as the line moves.
            Spot seen = Minus(row, _anchor);
            float across = Dot(seen, Right);
            float ahead = Dot(seen, _forward);
            float wanted = RowStands(block, in regiment, across,
                                     OwnWidthOf(block, in regiment));
            float original = ahead;
            float hisSight = ReachOf(in regiment) * 2.142857f;
            bool infrontLinedUp = this.OnTheRowInFront(block, in regiment, across, ahead);
            // Steps back when the block overlaps an earlier row, or when its wanted depth lies
            // more than 8 m behind where it stands. Example: ahead -40 and wanted -50 gives -50 <
            // -48, so it steps back.
            bool stepBack = infrontLinedUp || wanted < ahead - 8f;
            // Counts as out of reach only when it is not stepping back, is shooting less than 0.2,
            // and no melee or shooting enemy is within the scaled sight.
            bool outOfReach = !stepBack && regiment.Shooting < 0.2f
                && !HisMenWithin(in regiment, across, ahead, hisSight);
            bool closesUp = false;
            // Closing up is judged once per pin. The lane must fight for 5 s in a row, and any
            // earlier-row archers over this block must have taken their place first. A lull clears
            // the timer.
            if (!block.RowTakenInItsFight) {
                if (!TheLineInItsLaneFights(across, OwnWidthOf(block, in regiment))) {
                    block.RowFoughtSince = float.NaN;
                } else if (float.IsNaN(block.RowFoughtSince)) {
                    block.RowFoughtSince = _now;
                } else if (_now - block.RowFoughtSince >= 5f
                           && TheRowInFrontHasTakenItsPlace(block, in regiment, across)) {
                    block.RowTakenInItsFight = true;
                    // After that wait the block closes up only when its wanted depth is more than
                    // 8 m ahead of it. The flag is set either way, so this check never runs again.
                    closesUp = !stepBack && wanted > ahead + 8f;
                }
            }
            // Overlapping the row in front, or a wanted depth more than a full block depth plus
            // the stand-back distance behind, forces a move this tick without the 5 s delay.
            bool atOnce = infrontLinedUp
                || stepBack && wanted < ahead - regiment.Depth - OverTheirHeads.StandsBackMetres;
            // Closing up moves at once, and it cancels any pending step timer.
            if (closesUp) {
                SayArchers(string.Format("group {0} ({1}) of archers closes up {2:0} m straight up: the line in its fight stands further on than they were placed behind it",
                                         block.Id + 1, regiment.Men, wanted - ahead));
                block.RowStepSince = float.NaN;
                ahead = wanted;
            } else if (!stepBack && !outOfReach) {
                block.RowStepSince = float.NaN;
            } else if (float.IsNaN(block.RowStepSince) && !atOnce) {
                block.RowStepSince = _now;
            } else if (atOnce || _now - block.RowStepSince >= 5f) {
                block.RowStepSince = float.NaN;
                if (stepBack) {
                    SayArchers(string.Format("group {0} ({1}) of archers steps {2:0} m straight back: the line stands in the ground before them",
                                             block.Id + 1, regiment.Men, ahead - wanted));
                    ahead = wanted;
                } else if (wanted > ahead + 1f && HisMenWithin(in regiment, across, wanted, hisSight)) {
                    SayArchers(string.Format("group {0} ({1}) of archers steps {2:0} m straight up: nobody of his was in their reach",
                                             block.Id + 1, regiment.Men, wanted - ahead));
                    ahead = wanted;
                } else {
                    // Searches sideways inside the gap left by same-row neighbours for the nearest
                    // across at which an enemy would be in reach. A hit re-pins the block at its
                    // proper depth for that across and returns at once.
                    float? inReach = InReachAcross(block, in regiment, across,
                                                   OwnWidthOf(block, in regiment),
                                                   NeighboursRoom(block, in regiment, across),
                                                   hisSight);
                    if (inReach.HasValue) {
                        float to = inReach.Value;
                        float stands = RowStands(block, in regiment, to, OwnWidthOf(block, in regiment));
                        SayArchers(string.Format("group {0} ({1}) of archers goes {2:0} m in towards him: nobody of his was in their reach",
                                                 block.Id + 1, regiment.Men, Math.Abs(to - across)));
                        block.HasGiven = false;
                        // Slot takes across and ahead against the current anchor and forward. The
                        // return then reads them back from the new RowAt for the placement stamp.
                        block.RowAt = Slot(to, stands);
                        Spot there = Minus(block.RowAt.Value, _anchor);
                        return PlacedBehindItsFoot(block, Dot(there, Right), Dot(there, _forward));
                    }
                    if (wanted > ahead + 1f) {
                        SayArchers(string.Format("group {0} ({1}) of archers steps {2:0} m straight up: nobody of his is in their reach",
                                                 block.Id + 1, regiment.Men, wanted - ahead));
                        ahead = wanted;
                    }
                }
            }
            // A depth change shifts the pinned point along the stored RowForward by the
            // difference. Example: ahead going from -40 to -50 moves it 10 m back along that
            // direction.
            if (ahead != original) {
                block.HasGiven = false;
                Spot facing = block.RowForward;
                // The shift moves only the point's depth. Across, as seen along the stored
                // forward, is unchanged.
                row = new Spot(row.X + facing.X * (ahead - original), row.Y + facing.Y * (ahead - original));
                block.RowAt = row;
            }
            Spot back = Minus(row, _anchor);
            return PlacedBehindItsFoot(block, Dot(back, Right), Dot(back, _forward));
        }

        /// <summary>
        /// Lays every archer row from scratch and reports the layout through SayArchers. Each row
        /// is spaced abreast with 6 m gaps. Blocks with no enemy in reach are first given a wanted
        /// across toward one, and the row is spaced again. Existing pins are cleared, but a block
        /// that keeps its turn keeps its facing.
        /// </summary>
        private void LayTheRow(long key) {
            _rowKey = key;
            var archers = new List<(Block block, BrainRegiment regiment)>();
            foreach (BrainRegiment regiment in _own) {
                Block block;
                // Only live archer regiments whose block currently has the Archers role take part.
                // Others keep their old row fields.
                if (regiment.Kind != ArrayKind.Archers || regiment.Men <= 0
                    || !_blocks.TryGetValue(regiment.Id, out block)
                    || block.Role != ArrayRole.Archers) continue;
                block.LaidInRow = ArcherRowOf(regiment.Id);
                archers.Add((block, regiment));
            }
            Spot? inFrontOfHimFoot = HisFootMiddle();
            var laid = new List<string>();
            // Rows are laid in ascending LaidInRow order. RowStands for a later row reads the
            // RowAcross and RowAhead already set on earlier rows, so this order matters.
            foreach (int row in archers.Select(body => body.block.LaidInRow)
                                       .Distinct().OrderBy(row => row).ToList()) {
                List<(Block block, BrainRegiment regiment)> inTheRow = archers
                    .Where(body => body.block.LaidInRow == row).ToList();
                // Sorts by rear across, and by Id when equal, so the row is drawn up left to right
                // in a stable order before spacing.
                inTheRow.Sort((one, other) => one.block.RearAcross == other.block.RearAcross
                    ? one.block.Id.CompareTo(other.block.Id)
                    : one.block.RearAcross.CompareTo(other.block.RearAcross));
                var rear = inTheRow.Select(body =>
                    new ArcherRow.Body(body.block.RearAcross,
                                       OwnWidthOf(body.block, in body.regiment))).ToList();
                // The first spacing uses only each block's rear across and width, with a 6 m gap
                // between neighbours.
                float[] across = ArcherRow.Abreast(rear, 6f);
                bool reordered = false;
                for (int place = 0; place < inTheRow.Count; place++) {
                    (Block block, BrainRegiment regiment) = inTheRow[place];
                    float width = OwnWidthOf(block, in regiment);
                    float reach = _fightBegun ? ReachOf(in regiment) * 2.142857f : ReachOf(in regiment);
                    // Before the fight the test uses the plain reach. Once the fight has begun it
                    // uses the same scaled sight as InTheRow.
                    if (HisMenWithin(in regiment, across[place],
                                     RowStands(block, in regiment, across[place], width), reach))
                        continue;
                    // The sideways search here is unbounded, because neighbours are resolved
                    // afterwards when the row is spaced again.
                    float? inReach = InReachAcross(block, in regiment, across[place], width,
                                                   (float.MinValue, float.MaxValue), reach);
                    if (!inReach.HasValue) continue;
                    ArcherRow.Body body = rear[place];
                    body.Wanted = inReach.Value;
                    rear[place] = body;
                    reordered = true;
                }
                // Spaces the row again only if some block was given a wanted across, so blocks
                // already in reach keep the first spacing.
                if (reordered) {
                    across = ArcherRow.Abreast(rear, 6f);
                }
                for (int place = 0; place < inTheRow.Count; place++) {
                    (Block block, BrainRegiment regiment) = inTheRow[place];
                    // Reads the facing and turn time before UnpinArcherRow clears them, so they
                    // can be put back for a block that keeps its turn.
                    bool keepsTurn = KeepsItsTurn(block);
                    Spot? facing = block.RowFacing;
                    float turnedAt = block.RowTurnedAt;
                    block.InTheRow = true;
                    UnpinArcherRow(block);
                    block.RowAcross = across[place];
                    block.RowAhead = RowStands(block, in regiment, across[place], OwnWidthOf(block, in regiment));
                    // Turns each slot toward the men-weighted middle of the enemy foot. With no
                    // readable enemy foot it faces straight along _forward.
                    Spot way = inFrontOfHimFoot.HasValue
                        ? ArcherRow.AngledIn(_forward, Slot(block.RowAcross, block.RowAhead), inFrontOfHimFoot.Value)
                        : _forward;
                    block.RowFacingAcross = Dot(way, Right);
                    block.RowFacingAhead = Dot(way, _forward);
                    block.HasGiven = false;
                    // A block that keeps its turn but has no facing stored falls back to the new
                    // angled way.
                    bool kept = keepsTurn && facing.HasValue;
                    if (kept) {
                        block.RowFacing = facing;
                        block.RowTurnedAt = turnedAt;
                    }
                    Spot faces = kept ? facing.Value : way;
                    // The angle is atan2 of the across part over the ahead part, so a positive
                    // value means turned to the right. Example: equal parts give 45 degrees to the
                    // right.
                    float degrees = (float)(Math.Atan2(Dot(faces, Right), Dot(faces, _forward)) * 180d / Math.PI);
                    laid.Add(string.Format("group {0} ({1}) {2:0} across {3:0} ahead, {4:0} m wide, ",
                                           block.Id + 1, regiment.Men, block.RowAcross, block.RowAhead,
                                           OwnWidthOf(block, in regiment))
                             + (row > 0 ? "in the second row, " : string.Empty)
                             + (kept ? "keeping the way it has turned to face, " : string.Empty)
                             + (Math.Abs(degrees) < 1f
                                 ? "facing straight ahead"
                                 : string.Format("angled {0:0} degrees to the {1}", Math.Abs(degrees),
                                                 degrees > 0f ? "right" : "left")));
                }
            }
            if (laid.Count > 0)
                SayArchers("the archers' row is laid behind the line, left to right as drawn up: "
                           + string.Join("; ", laid));
        }

        /// <summary>
        /// Gives the depth (ahead) a block should stand at for a given across. The base is RowDepth
        /// behind its own foot. A block in a later row is also pulled back behind any earlier-row
        /// archer block that overlaps it across.
        /// </summary>
        private float RowStands(Block block, in BrainRegiment regiment, float across,
                                float width) {
            float stands = RowDepth(in regiment, across, width);
            // A row number of zero or less stands on RowDepth alone.
            if (block.LaidInRow <= 0) return stands;
            float half = width / 2f;
            foreach (BrainRegiment other in _own) {
                Block block_;
                if (other.Id == regiment.Id || other.Kind != ArrayKind.Archers
                    || other.Men <= 0 || !_blocks.TryGetValue(other.Id, out block_)
                    || block_.Role != ArrayRole.Archers || !block_.InTheRow
                    || block_.LaidInRow >= block.LaidInRow) continue;
                Spot seen = Minus(RowPlace(block_), _anchor);
                // Overlap means the centres are closer than the two half-widths together.
                if (Math.Abs(Dot(seen, Right) - across) >= half + OwnWidthOf(block_, in other) / 2f)
                    continue;
                // Stands at the overlapping block's rear minus 6 m. Example: a front-row block at
                // ahead -30 and 8 m deep caps this block at -44.
                stands = Math.Min(stands, Dot(seen, _forward) - other.Depth - 6f);
            }
            return stands;
        }

        /// <summary>
        /// Tells whether the foot line is fighting in the lane of the given across and width. All
        /// line foot that overlap the lane must be fighting. If none overlap, the answer is that of
        /// the nearest line body, and false when there is none.
        /// </summary>
        private bool TheLineInItsLaneFights(float across, float width) {
            float half = width / 2f;
            Spot right = Right;
            // First finds the most advanced front among line foot. Line bodies more than 80 m
            // behind it are ignored unless they are fighting.
            float front = float.MinValue;
            foreach (BrainRegiment regiment in _own) {
                Block block;
                if (IsFoot(in regiment) && _blocks.TryGetValue(regiment.Id, out block)
                    && block.Role == ArrayRole.Line) {
                    front = Math.Max(front, Dot(Minus(regiment.Front, _anchor), _forward));
                }
            }
            int inLane = 0;
            int fighting = 0;
            float nearest = float.MaxValue;
            bool nearestFights = false;
            foreach (BrainRegiment regiment in _own) {
                Block block;
                if (!IsFoot(in regiment) || !_blocks.TryGetValue(regiment.Id, out block)
                    || block.Role != ArrayRole.Line) continue;
                // This 80 m rule matches the one in RowDepth, so both judge the lane against the
                // same bodies.
                if (!regiment.Fighting && Dot(Minus(regiment.Front, _anchor), _forward) < front - 80f) continue;
                AdvanceBody body = BodyOf(in regiment);
                if (body.Men <= 0 || !Readable(body)) continue;
                // The result is negative when the body's extent along Right overlaps the lane.
                // Otherwise it is the gap in metres between them.
                float off = Math.Abs(Dot(Minus(Centre(body), _anchor), right) - across) - half - HalfAlong(body, right);
                if (off < 0f) {
                    inLane++;
                    fighting += regiment.Fighting ? 1 : 0;
                }
                if (off < nearest) {
                    nearest = off;
                    nearestFights = regiment.Fighting;
                }
            }
            if (inLane <= 0) return nearestFights;
            return fighting == inLane;
        }

        /// <summary>
        /// True for a front-row block. For a later row, any overlapping earlier-row archer block
        /// that is not pinned, or has not taken its place in the fight, makes this false.
        /// </summary>
        private bool TheRowInFrontHasTakenItsPlace(Block block, in BrainRegiment regiment, float across) {
            if (block.LaidInRow <= 0) return true;
            float half = OwnWidthOf(block, in regiment) / 2f;
            foreach (BrainRegiment other in _own) {
                Block inFront;
                if (other.Id == regiment.Id || other.Kind != ArrayKind.Archers || other.Men <= 0
                    || !_blocks.TryGetValue(other.Id, out inFront) || inFront.Role != ArrayRole.Archers
                    || !inFront.InTheRow || inFront.LaidInRow >= block.LaidInRow) continue;
                if (Math.Abs(Dot(Minus(RowPlace(inFront), _anchor), Right) - across)
                    >= half + OwnWidthOf(inFront, in other) / 2f) continue;
                // The first such blocker is enough, so the result is the same whatever order _own
                // is read in.
                if (!inFront.RowAt.HasValue || !inFront.RowTakenInItsFight) return false;
            }
            return true;
        }

        /// <summary>
        /// True when this later-row block's depth span overlaps an earlier-row archer block that
        /// also overlaps it across. InTheRow then forces an immediate step back.
        /// </summary>
        private bool OnTheRowInFront(Block block, in BrainRegiment regiment, float across, float ahead) {
            if (block.LaidInRow <= 0) return false;
            float half = OwnWidthOf(block, in regiment) / 2f;
            foreach (BrainRegiment other in _own) {
                Block inFront;
                if (other.Id == regiment.Id || other.Kind != ArrayKind.Archers || other.Men <= 0
                    || !_blocks.TryGetValue(other.Id, out inFront) || inFront.Role != ArrayRole.Archers
                    || !inFront.InTheRow || inFront.LaidInRow >= block.LaidInRow) continue;
                Spot seen = Minus(RowPlace(inFront), _anchor);
                float itsAhead = Dot(seen, _forward);
                // The spans run from ahead back by the block's depth. The 1 m slack treats
                // touching the rear of the front block as overlapping too.
                if (Math.Abs(Dot(seen, Right) - across) < half + OwnWidthOf(inFront, in other) / 2f
                    && ahead > itsAhead - other.Depth - 1f
                    && ahead - regiment.Depth < itsAhead) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a rolling number from Reforms and the ids of live archer and line foot blocks, in
        /// _own order. Any change in that set, or in how it is ordered, changes the key and makes
        /// InTheRow lay the row again.
        /// </summary>
        private long RowKey() {
            long key = 3L;
            key = key * 31L + Reforms;
            foreach (BrainRegiment regiment in _own) {
                Block block;
                if (!_blocks.TryGetValue(regiment.Id, out block) || regiment.Men <= 0) continue;
                // Archer ids add 2·id+1 and line foot ids add 2·id+2. Example: id 3 adds 7 as
                // archers and 8 as line, so the same id in a different role gives a different key.
                if (block.Role == ArrayRole.Archers && regiment.Kind == ArrayKind.Archers) {
                    key = key * 31L + 2 * regiment.Id + 1L;
                } else if (block.Role == ArrayRole.Line && IsFoot(in regiment)) {
                    key = key * 31L + 2 * regiment.Id + 2L;
                }
            }
            return key;
        }

        /// <summary>
        /// Works out how far ahead archers may stand in a lane: the stand-back distance behind the
        /// rear of the nearest line body. It then keeps stepping back past any foot or allied body
        /// that overlaps the lane and the archers' depth span. It fills the shared _rowsInTheWay
        /// list as scratch space.
        /// </summary>
        private float RowDepth(in BrainRegiment archers, float across, float width) {
            float half = width / 2f;
            Spot right = Right;
            float lineRear = float.NaN;
            float nearest = float.MaxValue;
            // Riders, empty bodies and unreadable bodies are ignored. Only line bodies set the
            // base rear, but line and allied bodies can both block the lane.
            void Read(AdvanceBody body, bool line) {
                if (body.Men <= 0 || body.Riders || !Readable(body)) return;
                Spot seen = Minus(Centre(body), _anchor);
                float off = Math.Abs(Dot(seen, right) - across) - half - HalfAlong(body, right);
                float middle = Dot(seen, _forward);
                float halfDeep = HalfAlong(body, _forward);
                // The nearest line body is judged by its lateral gap from the lane, not by its
                // depth.
                if (line && off < nearest) {
                    nearest = off;
                    lineRear = middle - halfDeep;
                }
                // The spans are stored as (front, rear) along _forward.
                if (off < 0f) {
                    _rowsInTheWay.Add((middle + halfDeep, middle - halfDeep));
                }
            }
            float front = float.MinValue;
            foreach (BrainRegiment regiment in _own) {
                Block block;
                if (IsFoot(in regiment) && _blocks.TryGetValue(regiment.Id, out block)
                    && block.Role == ArrayRole.Line) {
                    front = Math.Max(front, Dot(Minus(regiment.Front, _anchor), _forward));
                }
            }
            // Cleared only here, before any Read call, because Read appends to the list.
            _rowsInTheWay.Clear();
            foreach (BrainRegiment regiment in _own) {
                Block block;
                if (!IsFoot(in regiment) || !_blocks.TryGetValue(regiment.Id, out block)
                    || block.Role != ArrayRole.Line) continue;
                if (regiment.Fighting || Dot(Minus(regiment.Front, _anchor), _forward) >= front - 80f) {
                    Read(BodyOf(in regiment), true);
                }
            }
            // A null allies list is read as empty.
            foreach (AdvanceBody ally in _allies ?? Array.Empty<AdvanceBody>()) {
                Read(ally, false);
            }
            // With no line body at all, the base is the anchor's depth minus the stand-back
            // distance.
            float stands = (float.IsNaN(lineRear) ? 0f : lineRear) - OverTheirHeads.StandsBackMetres;
            // Walks the blocking spans from the front back, so each push can only meet bodies
            // further back.
            _rowsInTheWay.Sort((one, other) => other.Item1.CompareTo(one.Item1));
            foreach ((float start, float end) in _rowsInTheWay) {
                // A push applies when the archers' span [stands − depth, stands] overlaps the body
                // span widened by the stand-back distance. Example: a body from -20 to -30 with a
                // stand-back of S moves archers standing between -30−S and -20+depth to -30−S.
                if (stands > end - OverTheirHeads.StandsBackMetres && stands - archers.Depth < start) {
                    stands = end - OverTheirHeads.StandsBackMetres;
                }
            }
            return stands;
        }

        /// <summary>
        /// Places the archers' body with its front at the given slot and tests whether any enemy
        /// melee or shooting body is within reach by RegimentAdvance.Gap.
        /// </summary>
        private bool HisMenWithin(in BrainRegiment archers, float across, float ahead, float reach) {
            AdvanceBody at = BodyOf(in archers);
            at.Front = Slot(across, ahead);
            foreach (BrainEnemy enemy in _melee) {
                if (RegimentAdvance.Gap(at, enemy.Body) <= reach) return true;
            }
            foreach (BrainEnemy enemy in _shooters) {
                if (RegimentAdvance.Gap(at, enemy.Body) <= reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Searches for the across closest to from, within the room bounds, at which archers
        /// standing at their RowStands depth would have an enemy in reach. Returns null when no
        /// tested point qualifies.
        /// </summary>
        private float? InReachAcross(Block block, in BrainRegiment archers, float from, float width,
                                     (float, float) room, float reach) {
            // A local function cannot capture an in parameter, so a plain copy is used inside
            // Towards.
            BrainRegiment self = archers;
            float? best = null;
            float bestOff = float.MaxValue;
            void Towards(AdvanceBody body) {
                if (body.Men <= 0 || !Readable(body)) return;
                float target = Math.Max(room.Item1, Math.Min(room.Item2, Dot(Minus(Centre(body), _anchor), Right)));
                // Walks toward each enemy's clamped centre in equal steps of at most 2 m. Example:
                // from 10 to 15 gives 3 steps, tested at 10, 11.67, 13.33 and 15.
                int steps = (int)Math.Ceiling(Math.Abs(target - from) / 2f);
                for (int step = 0; step <= steps; step++) {
                    float at = steps == 0 ? target : from + (target - from) * step / steps;
                    // Stops a walk once it is no nearer than the best point found so far, so the
                    // result is the smallest offset over all enemies.
                    if (Math.Abs(at - from) >= bestOff) return;
                    if (HisMenWithin(in self, at, RowStands(block, in self, at, width), reach)) {
                        bestOff = Math.Abs(at - from);
                        best = at;
                        return;
                    }
                }
            }
            foreach (BrainEnemy enemy in _melee) {
                Towards(enemy.Body);
            }
            foreach (BrainEnemy enemy in _shooters) {
                Towards(enemy.Body);
            }
            return best;
        }

        /// <summary>
        /// Returns the across range this block can slide within without closing on same-row
        /// neighbours to less than a 6 m gap. Neighbours to the left raise the lower bound and the
        /// others lower the upper bound.
        /// </summary>
        private (float, float) NeighboursRoom(Block block, in BrainRegiment archers, float across) {
            float left = float.MinValue;
            float right = float.MaxValue;
            float half = OwnWidthOf(block, in archers) / 2f;
            foreach (BrainRegiment regiment in _own) {
                Block other;
                if (regiment.Id == archers.Id || !_blocks.TryGetValue(regiment.Id, out other)
                    || !other.InTheRow || other.Role != ArrayRole.Archers || regiment.Men <= 0
                    || other.LaidInRow != block.LaidInRow) continue;
                float itsAcross = Dot(Minus(RowPlace(other), _anchor), Right);
                // Example: this block is 20 m wide and a neighbour 30 m wide stands at across 0.
                // They must be 10 + 6 + 15 = 31 m apart, so the bound is 31 or -31.
                float apart = OwnWidthOf(other, in regiment) / 2f + 6f + half;
                if (itsAcross < across) {
                    left = Math.Max(left, itsAcross + apart);
                } else {
                    right = Math.Min(right, itsAcross - apart);
                }
            }
            // When the two bounds cross, the block is held where it is.
            if (left <= right) return (left, right);
            return (across, across);
        }

        /// <summary>
        /// Uses the pinned point if there is one, otherwise the laid slot against the current
        /// anchor.
        /// </summary>
        private Spot RowPlace(Block block) {
            return block.RowAt ?? Slot(block.RowAcross, block.RowAhead);
        }

        /// <summary>
        /// Returns the men-weighted centre of the readable enemy melee bodies, or null when there
        /// are none. Example: 100 men at x 0 and 300 at x 40 give x 30.
        /// </summary>
        private Spot? HisFootMiddle() {
            double x = 0d;
            double y = 0d;
            double men = 0d;
            foreach (BrainEnemy enemy in _melee) {
                if (enemy.Body.Men <= 0 || !Readable(enemy.Body)) continue;
                Spot centre = Centre(enemy.Body);
                x += centre.X * enemy.Body.Men;
                y += centre.Y * enemy.Body.Men;
                men += enemy.Body.Men;
            }
            if (men <= 0d) return null;
            return new Spot((float)(x / men), (float)(y / men));
        }

        private void SayArchers(string news) {
            _archerNews.Add(news);
        }

        /// <summary>
        /// Stamps the time and coordinates of this placement. ClearOfArchersAlreadyPlaced matches
        /// PlacedAt against _now to find archers placed in the same tick.
        /// </summary>
        private Spot PlacedBehindItsFoot(Block block, float across, float ahead) {
            block.PlacedAt = _now;
            block.PlacedAcross = across;
            block.PlacedAhead = ahead;
            return Slot(across, ahead);
        }

        /// <summary>
        /// A NaN OwnWidth means the regiment's own width is used.
        /// </summary>
        private static float OwnWidthOf(Block block, in BrainRegiment regiment) {
            return float.IsNaN(block.OwnWidth) ? regiment.Width : block.OwnWidth;
        }

        /// <summary>
        /// True for an idle reserve block with no edge task and no fight of its own. That covers
        /// blocks in line and not committed, second-line or backing blocks, and free men-at-arms.
        /// </summary>
        private bool WaitsBehindTheLine(in BrainRegiment regiment) {
            Block block;
            if (regiment.Fighting || !_blocks.TryGetValue(regiment.Id, out block)
                || block.Role != ArrayRole.Reserve || block.EdgeTask != null || block.OwnFight)
                return false;
            if (block.State == BlockState.InLine && !block.Committed) return true;
            if (block.SecondLine || block.Backs.HasValue) return true;
            return block.State == BlockState.Free && regiment.Kind == ArrayKind.MenAtArms;
        }

        /// <summary>
        /// True for archers whose block has been in the row. InTheRow sets both flags, and
        /// ShootsNoLonger clears BehindAFight.
        /// </summary>
        private bool WalkedThrough(in BrainRegiment regiment) {
            Block block;
            return regiment.Kind == ArrayKind.Archers && _blocks.TryGetValue(regiment.Id, out block)
                && (block.BehindAFight || block.OverTheLine);
        }

        /// <summary>
        /// Reserve blocks that are not fighting. BehindTheRowsStillThere can be told to ignore
        /// these.
        /// </summary>
        private bool PassesThem(in BrainRegiment regiment) {
            Block block;
            return !regiment.Fighting && _blocks.TryGetValue(regiment.Id, out block)
                && block.Role == ArrayRole.Reserve;
        }

        /// <summary>
        /// Shifts a position across until it clears archer blocks already placed this tick whose
        /// depth spans overlap it. It keeps each block on the side given by its rear across order,
        /// and runs at most three passes.
        /// </summary>
        private float ClearOfArchersAlreadyPlaced(Block block, in BrainRegiment archers, float across, float ahead) {
            for (int round = 0; round < 3; round++) {
                bool moved = false;
                foreach (BrainRegiment regiment in _own) {
                    Block other;
                    if (regiment.Id == archers.Id || !_blocks.TryGetValue(regiment.Id, out other)
                        || other.Role != ArrayRole.Archers || other.PlacedAt != _now) continue;
                    // Only blocks whose depth spans overlap are considered. Each span runs from
                    // its placed ahead back by that regiment's depth.
                    if (!(ahead > other.PlacedAhead - regiment.Depth && other.PlacedAhead > ahead - archers.Depth))
                        continue;
                    float apart = (archers.Width + regiment.Width) / 2f + 6f;
                    if (Math.Abs(across - other.PlacedAcross) < apart) {
                        // Example: widths 20 and 30 need 31 m apart. A block whose rear across is
                        // at or right of the other's goes to other + 31, otherwise to other − 31.
                        across = other.PlacedAcross + (block.RearAcross >= other.RearAcross ? apart : -apart);
                        moved = true;
                    }
                }
                // Stops early after a pass with no shift.
                if (!moved) break;
            }
            return across;
        }

        /// <summary>
        /// True when the body is within 8 m of any enemy melee body.
        /// </summary>
        private bool IsAgainstHisFoot(AdvanceBody body) {
            foreach (BrainEnemy enemy in _melee) {
                if (RegimentAdvance.Gap(body, enemy.Body) <= 8f) return true;
            }
            return false;
        }

        /// <summary>
        /// Pushes a depth back behind idle, uncommitted, non-line foot still standing in line that
        /// overlap this across. Each push leaves the given behind distance. Reserves can be passed
        /// through when asked. This function reuses the _rowsInTheWay scratch list.
        /// </summary>
        private float BehindTheRowsStillThere(in BrainRegiment archers, float across, float ahead, float behind,
                                              bool passesReserves = false) {
            _rowsInTheWay.Clear();
            foreach (BrainRegiment regiment in _own) {
                Block block;
                if (!IsFoot(in regiment) || regiment.Fighting
                    || !_blocks.TryGetValue(regiment.Id, out block)
                    || block.Role == ArrayRole.Line || block.State != BlockState.InLine
                    || block.Committed) continue;
                // With passesReserves set, non-fighting reserve blocks are not treated as
                // obstacles.
                if (passesReserves && PassesThem(in regiment)) continue;
                Spot seen = Minus(regiment.Front, _anchor);
                // Overlap is measured from the body's front point, using the half-widths of both
                // bodies.
                if (Math.Abs(Dot(seen, Right) - across) < (regiment.Width + archers.Width) / 2f) {
                    float rank = Dot(seen, _forward);
                    _rowsInTheWay.Add((rank, rank - regiment.Depth));
                }
            }
            _rowsInTheWay.Sort((one, other) => other.Item1.CompareTo(one.Item1));
            foreach ((float start, float end) in _rowsInTheWay) {
                // Example: a body from -20 to -30 with behind 15 and archers 8 deep. At ahead -25
                // the test -25 > -37 and -33 < -20 holds, so ahead becomes -45.
                if (ahead > end - (behind - 8f) && ahead - archers.Depth < start) {
                    ahead = end - behind;
                }
            }
            return ahead;
        }

        /// <summary>
        /// Resets every shooting and row field, so the block no longer counts as shooting or as
        /// placed in the row.
        /// </summary>
        private static void ShootsNoLonger(Block block) {
            block.ShootsAt = -1;
            StandsNoLonger(block);
            block.BehindAFight = false;
            block.SteppedUp = 0f;
            block.InTheRow = false;
            block.RowToldFacing = null;
            block.Turned = null;
            UnpinArcherRow(block);
        }

        /// <summary>
        /// Clears the pin and its timers. InTheRow and the laid RowAcross and RowAhead are left as
        /// they are.
        /// </summary>
        private static void UnpinArcherRow(Block block) {
            block.RowAt = null;
            block.RowFacing = null;
            block.RowStepSince = float.NaN;
            block.RowTurnedAt = float.NaN;
            block.RowTakenInItsFight = false;
            block.RowFoughtSince = float.NaN;
        }

        /// <summary>
        /// Sends archers that have stopped shooting toward the nearest body in _bodies. It issues
        /// no order when there is none.
        /// </summary>
        private void OrderLastArchers(Block block, in BrainRegiment regiment) {
            ShootsNoLonger(block);
            AdvanceBody own = BodyOf(in regiment);
            int nearest = RegimentAdvance.Nearest(own, _bodies);
            if (nearest < 0) return;
            AdvanceBody target = _bodies[nearest];
            float gap = RegimentAdvance.Gap(own, target);
            Spot way = Toward(regiment.Front, target.Front);
            // Walks until the gap is 0.8 of reach. Example: gap 100 and reach 50 gives a 60 m
            // walk, and a gap already inside that gives 0.
            float walk = Math.Max(0f, gap - ReachOf(in regiment) * 0.8f);
            Emit(block, ArmyOrderKind.Move, Along(regiment.Front, way, walk), way,
                 false, -1, false, null, false, 0f, false, false);
        }

        private bool AnyFootLeft() {
            foreach (BrainRegiment regiment in _own) {
                if (IsFoot(in regiment)) return true;
            }
            return false;
        }

        /// <summary>
        /// Moves an attacking block through its states and issues at most one order. A charge ends
        /// after 15 s or when the target is gone. A block leaving the last of an enemy re-forms.
        /// After a fight it returns to line between waves or before the fight, and otherwise goes
        /// free and dresses for 8 s. It then tries an assault, keeps line, holds the dress or falls
        /// back to OrderFree.
        /// </summary>
        private void OrderOnTheAttack(Block block, in BrainRegiment regiment) {
            // A charge still on a present target after 15 s counts as worn out. Such a block goes
            // free without pulling itself together.
            bool wornOut = block.State == BlockState.Charging && !EnemyGone(block.Target)
                && _now - block.ChargedAt >= 15f;
            if (wornOut || block.State == BlockState.Charging && EnemyGone(block.Target)) {
                block.State = BlockState.Fought;
            } else if (block.State == BlockState.Charging || block.State == BlockState.Free) {
                if (!_betweenWaves) {
                    int last = TheLastOfHim(block, in regiment);
                    if (last >= 0) {
                        block.LeftTheLastOf = last;
                        block.State = BlockState.Fought;
                        _composureNews.Add(string.Format("group {0} ({1}) leaves the last of enemy group {2} to ours on them and re-forms where it stands",
                                                         regiment.Id + 1, regiment.Men, last % 100 + 1));
                    }
                }
            }
            if (block.State == BlockState.Fought) {
                // Between waves, or before the fight begins (except in the closing phase), a
                // fought block rejoins the line instead of going free.
                if (_betweenWaves || !_fightBegun && _phase != ArmyPhase.Closing) {
                    block.State = BlockState.InLine;
                    block.HasGiven = false;
                } else {
                    Free(block);
                    if (!wornOut) PullsItselfTogether(block, in regiment);
                }
            }
            // Line, committed and free blocks that have not gone in yet try an assault first. A
            // successful assault order ends the tick.
            if (block.Role == ArrayRole.Line || block.Committed || block.State == BlockState.Free) {
                if (block.WentInAt < 0 && block.State != BlockState.Charging
                    && OrderAssault(block, in regiment)) return;
            }
            // OrderInTheLine returning false ends the tick. When it returns true, the block goes
            // on to the dress and free steps.
            if (block.State == BlockState.InLine && !OrderInTheLine(block, in regiment)) return;
            if (block.State == BlockState.Charging) return;
            // While the dress window is open, the block re-forms at its dress point. An enemy
            // nearby, or only enemy archers left, cancels the dress.
            if (_now < block.DressUntil) {
                if (!EnemyIsNear(block, in regiment) && !OnlyHisArchersAreLeft()) {
                    Emit(block, ArmyOrderKind.Move, block.DressAt, block.DressFacing,
                         false, -1, false, null, false, 0f, false, false);
                    return;
                }
                block.DressUntil = 0f;
            }
            OrderFree(block, in regiment);
        }

        /// <summary>
        /// Sets an 8 s dress at the block's current front. It faces the fight
        /// RegimentAdvance.PickFight picks from friends and claims, or _forward when none is
        /// picked.
        /// </summary>
        private void PullsItselfTogether(Block block, in BrainRegiment regiment) {
            FillFriends(regiment.Id);
            FillClaims(block);
            IReadOnlyList<AdvanceBody> targets = TargetsFor(block);
            int fight = RegimentAdvance.PickFight(BodyOf(in regiment), targets, _friends, _claims, -1, false);
            block.DressUntil = _now + 8f;
            block.DressAt = regiment.Front;
            block.DressFacing = fight < 0 ? _forward : Toward(regiment.Front, targets[fight].Front);
        }

        /// <summary>
        /// True when any target of at least 4 men that RegimentAdvance.Catchable accepts is within
        /// 30 m.
        /// </summary>
        private bool EnemyIsNear(Block block, in BrainRegiment regiment) {
            AdvanceBody own = BodyOf(in regiment);
            foreach (AdvanceBody enemy in TargetsFor(block)) {
                if (enemy.Men >= 4 && RegimentAdvance.Catchable(enemy)
                    && RegimentAdvance.Gap(own, enemy) <= 30f) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the nearest enemy melee body by gap and asks whether it is going away. The answer
        /// is false when there is no melee enemy.
        /// </summary>
        private bool ItsEnemyIsLeaving(in BrainRegiment regiment) {
            AdvanceBody own = BodyOf(in regiment);
            int nearestId = -1;
            float nearestGap = float.MaxValue;
            foreach (BrainEnemy enemy in _melee) {
                float gap = RegimentAdvance.Gap(own, enemy.Body);
                if (gap < nearestGap) {
                    nearestGap = gap;
                    nearestId = enemy.Body.Id;
                }
            }
            return nearestId >= 0 && GoingAway(nearestId);
        }
    }
}
