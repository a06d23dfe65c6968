using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield.V2 {

	/// <summary>One side, thinking in its turn: where its line is, how fast, what each
	/// of its regiments does (the array beneath it), and how its end of the line goes
	/// round the far end of the enemy's, when the enemy has one.</summary>
	public sealed partial class ArmyBrain : IArmyBrain {

		/// <summary>The best way from one of its regiments to a foe: straight on, or, when
		/// asked to, out past the bodies in its way at either end and up to the foe's depth.</summary>
		private EdgeRoute? WayTo(AdvanceBody foe, AdvanceBody own, bool round) {
			EdgeRoute? best = null;
			float bestRun = float.MaxValue;

			void Take(EdgeRoute route) {
				float gap = RegimentAdvance.Gap(route.Ground, foe);
				if (!InItsSector(route.Ground) || gap > 150f || route.Run > MostFreeUnitRun) return;
				// A route must beat the best run plus gap so far before the reach check is made.
				if (route.Run + gap >= bestRun) return;
				if (!CanGetAt(route.Ground, foe, NearestOfIt(foe, route.Edge), gap)) return;
				best = route;
				bestRun = route.Run + gap;
			}

			// The straight route has no turn and no run, so a way round must cost less than the
			// gap alone.
			Take(new EdgeRoute(null, own.Front, _forward, 0f, own));
			if (!round) return best;

			_wayOut.Clear();
			foreach (AdvanceBody body in _inTheWay) {
				// Bodies within 3 m of it are left out of the first leg's check.
				if (RegimentAdvance.Gap(own, body) >= 3f) _wayOut.Add(body);
			}

			float ownDepth = Dot(Minus(own.Front, _anchor), _forward);
			// The foe's depth is never taken behind its own front. Likewise the line's depth
			// starts at its own depth and only grows.
			float foeDepth = Math.Max(ownDepth, Dot(Minus(Centre(foe), _anchor), _forward));
			float lineDepth = ownDepth;
			foreach (BrainRegiment regiment in _own) {
				if (IsFoot(regiment) && _blocks.TryGetValue(regiment.Id, out Block block) && block.Role == ArrayRole.Line) {
					lineDepth = Math.Max(lineDepth, Dot(Minus(regiment.Front, _anchor), _forward));
				}
			}

			foreach (int side in new[] { -1, 1 }) {
				float pastWay = OutBeyond(_inTheWay, side, own, -1);
				// The foe itself is skipped, so its own bulk does not push the edge further out.
				float pastAll = OutBeyond(_bodies, side, own, foe.Id);
				// There are two ways per side. The first passes only the bodies in the way, up to
				// its line's depth. The second passes everything but the foe as well, up to the
				// foe's depth, taking whichever across is further out on that side.
				var ways = new (float Across, float Depth)[] {
					(pastWay, lineDepth),
					(side > 0 ? Math.Max(pastWay, pastAll) : Math.Min(pastWay, pastAll), foeDepth)
				};
				foreach ((float across, float depth) in ways) {
					// Turn points are tried from its own depth back to 80 m behind, in 10 m steps.
					// The first where both legs are clear is offered, and the rest are skipped.
					for (float back = 0f; back <= 80f; back += 10f) {
						Spot turn = Slot(across, ownDepth - back);
						Spot edge = Slot(across, depth);
						if (!LocalFootAssault.ClearRoute(own, turn, _wayOut)) continue;

						AdvanceBody atTurn = own;
						atTurn.Front = turn;
						atTurn.Facing = _forward;
						if (!LocalFootAssault.ClearRoute(atTurn, edge, _inTheWay)) continue;

						AdvanceBody atEdge = own;
						atEdge.Front = edge;
						atEdge.Facing = _forward;
						Take(new EdgeRoute(turn, edge, _forward, Distance(own.Front, turn) + Distance(turn, edge), atEdge));
						break;
					}
				}
			}

			return best;
		}

		/// <summary>How far across the line a regiment must go to pass every foot body of
		/// the given ones on that side, clear of them.</summary>
		private float OutBeyond(List<AdvanceBody> bodies, int side, AdvanceBody own, int butFor) {
			float furthest = Dot(Minus(own.Front, _anchor), Right);
			foreach (AdvanceBody body in bodies) {
				if (body.Riders || body.Id == butFor || body.Men < 4 || !Readable(body)) continue;
				// This is the foe body's centre across plus, on that side, its half extent, 6 m
				// clear and half its own width. For example, 20 + 15 + 6 + 5 gives 46 on the
				// right. Starting from its own front means the result is never nearer the middle
				// than where it stands.
				float past = Dot(Minus(Centre(body), _anchor), Right) + side * (HalfAlong(body, Right) + 6f + own.Width / 2f);
				furthest = side > 0 ? Math.Max(furthest, past) : Math.Min(furthest, past);
			}
			return furthest;
		}

		/// <summary>Sends a reserve to back up the nearest of its own foot that needs it,
		/// or failing that the nearest of its side's that does.</summary>
		private bool BackUpTheLosses(Block block, in BrainRegiment regiment, AdvanceBody own) {
			AdvanceBody? ahead = null;
			string? why = null;
			float nearest = float.MaxValue;

			foreach (BrainRegiment other in _own) {
				if (other.Id == regiment.Id || !IsFoot(other) || !other.Fighting || !_blocks.TryGetValue(other.Id, out Block otherBlock)) continue;
				// A reserve that needs help is backed up only by a regiment not of the second
				// line, and only within 40 m.
				if (otherBlock.Role == ArrayRole.Reserve && (block.SecondLine || RegimentAdvance.Gap(own, BodyOf(other)) > 40f)) continue;
				string? need = Needs(otherBlock, other);
				if (need == null) continue;
				float metres = Distance(regiment.Front, other.Front);
				if (metres < nearest) {
					nearest = metres;
					ahead = BodyOf(other);
					why = need;
				}
			}

			if (!ahead.HasValue) {
				AdvanceBody? ally = NearestOfItsSideNeeding(own);
				if (ally.HasValue) {
					ahead = ally;
					why = "is losing men fast or down to half";
				}
			}
			if (!ahead.HasValue) return false;

			AdvanceBody? foe = WhatItBacksItUpAgainst(ahead.Value, own, regiment.Pace);
			if (!foe.HasValue) return false;
			AdvanceBody target = foe.Value;
			if (JustGaveUpBacking(block, target.Id) || BackedUpAlready(block, target) || AnotherGetsThereSooner(block, regiment, target)) return false;

			BackedUpTheMiddle++;
			// Once set, WasSecondLine stays set. It lets GoesBackBehindTheLine return it later.
			block.WasSecondLine |= block.SecondLine;
			SetOut(block, regiment, ahead.Value, new ReserveTask(ReserveTaskKind.BackUp, target.Id, null) { Why = why });
			return true;
		}

		/// <summary>A former second line with nobody left to fight where it went in goes
		/// back behind the line.</summary>
		private void GoesBackBehindTheLine(Block block, in BrainRegiment regiment, AdvanceBody body) {
			if (!block.WasSecondLine || block.SecondLine || block.Role != ArrayRole.Reserve || block.EdgeTask != null
				|| regiment.Fighting || block.FootHandoffTarget >= 0 || !AnyOfTheLineLeft() || HasASecondLine(block)
				|| EnemyNearFootHandoff(body, 4.5f)) {
				return;
			}

			block.StopsBacking();
			block.SecondLine = true;
			SayReserve($"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(regiment)} has nobody left to fight where it went in, and goes back behind the line as its second line");
		}

		/// <summary>The second line backs up losses, goes up behind one of the line that
		/// needs it, or otherwise stands behind the middle of the line.</summary>
		private bool OrderSecondLine(Block block, in BrainRegiment regiment) {
			if (BackUpTheLosses(block, regiment, BodyOf(regiment)) || GoesUpBehind(block, regiment)) return true;

			float left = float.MaxValue;
			float right = float.MinValue;
			float back = float.MaxValue;
			foreach (BrainRegiment line in _own) {
				if (!IsFoot(line) || !line.Ours || !_blocks.TryGetValue(line.Id, out Block lineBlock) || lineBlock.Role != ArrayRole.Line) continue;
				Spot offset = Minus(line.Front, _anchor);
				float across = Dot(offset, Right);
				left = Math.Min(left, across - line.Width / 2f);
				right = Math.Max(right, across + line.Width / 2f);
				back = Math.Min(back, Dot(offset, _forward) - line.Depth);
			}

			// Left stays above right only when no line foot of its own was found. It then stops
			// being the second line.
			if (left > right) {
				block.SecondLine = false;
				return false;
			}

			// It stands 4 m behind the rearmost back of the line, midway across, as wide as the
			// line.
			Spot spot = Slot((left + right) / 2f, back - 4f);
			// Within 8 m it counts as there.
			bool there = Distance(regiment.Front, spot) <= 8f;
			Emit(block, ArmyOrderKind.Move, spot, _forward, there, -1, false, !there, false, right - left, false);
			return true;
		}

		/// <summary>The second line runs up behind the nearest of the line that needs it,
		/// staying with the one it helps a while after it stops needing it.</summary>
		private bool GoesUpBehind(Block block, in BrainRegiment regiment) {
			int helped = -1;
			float nearest = float.MaxValue;
			AdvanceBody ahead = default;

			for (int i = 0; i < _own.Count; i++) {
				BrainRegiment line = _own[i];
				if (!IsFoot(line) || !line.Fighting || !_blocks.TryGetValue(line.Id, out Block lineBlock) || lineBlock.Role != ArrayRole.Line) continue;
				if (Needs(lineBlock, line) != null) {
					if (block.Helps == line.Id) block.HelpsSeenAt = _now;
				} else if (block.Helps != line.Id || _now - block.HelpsSeenAt >= 6f) {
					continue;
				}

				AdvanceBody body = BodyOf(line);
				// The one it already helps gets -1 m, so it wins over any nearer one, as long as
				// it still passes the foe checks below.
				float metres = block.Helps == line.Id ? -1f : Distance(regiment.Front, line.Front);
				if (metres >= nearest) continue;

				AdvanceBody behind = BodyOf(regiment);
				// The foe is sought from the spot behind the line regiment, not from where it
				// stands now.
				behind.Front = PlaceBehind(body);
				AdvanceBody? foe = WhatItBacksItUpAgainst(body, behind, regiment.Pace);
				if (!foe.HasValue || BackedUpAlready(block, foe.Value) || JustGaveUpBacking(block, foe.Value.Id)) continue;

				helped = line.Id;
				nearest = metres;
				ahead = body;
			}

			if (helped < 0) {
				block.Helps = -1;
				return false;
			}

			if (block.Helps != helped) {
				block.Helps = helped;
				block.HelpsSeenAt = _now;
				SayReserve($"group {regiment.Id + 1} ({regiment.Men}) of {NameOfItsMen(regiment)}, the second line, runs up behind group {helped + 1}, which needs it");
			}

			Spot spot = PlaceBehind(ahead);
			bool there = Distance(regiment.Front, spot) <= 8f;
			Emit(block, ArmyOrderKind.Move, spot, _forward, there, -1, false, !there, false, ahead.Width, false);
			return true;
		}

		private Spot PlaceBehind(AdvanceBody body) {
			// This is 4 m behind the rear of the body.
			return Along(Centre(body), _forward, -(HalfAlong(body, _forward) + 4f));
		}

		public int GoesInAtOf(int id) {
			return _blocks.TryGetValue(id, out Block block) ? block.GoesInAt : -1;
		}

		/// <summary>What a regiment not yet fighting runs in at, how far off it is, and
		/// whether it is charging.</summary>
		public (int, float, bool)? RunInOf(int id) {
			if (!_blocks.TryGetValue(id, out Block block)) return null;

			bool charging = block.State == BlockState.Charging;
			int target = charging ? block.Target : block.GoesInAt;
			foreach (BrainRegiment regiment in _own) {
				if (regiment.Id != id || regiment.Fighting) continue;
				foreach (AdvanceBody body in _bodies) {
					// Null when the regiment is fighting, is not its own, or its target is not
					// among the bodies.
					if (body.Id == target) return (target, RegimentAdvance.Gap(BodyOf(regiment), body), charging);
				}
			}
			return null;
		}

		/// <summary>The men it has sent at each enemy, and whether they only cover him.</summary>
		public void SentAt(List<SideClaim> into) {
			into.Clear();
			for (int i = 0; i < _own.Count; i++) {
				BrainRegiment regiment = _own[i];
				if (regiment.Fighting || regiment.Men < 4 || !_blocks.TryGetValue(regiment.Id, out Block block)) continue;

				int enemy;
				if (block.State == BlockState.Charging) {
					enemy = block.Target;
				} else if (block.GoesInAt >= 0) {
					enemy = block.GoesInAt;
				} else {
					ReserveTask? task = block.EdgeTask;
					enemy = task != null && task.Target >= 0 ? task.Target
						: block.LordsOn >= 0 ? block.LordsOn
						: block.State == BlockState.Free ? block.Target : -1;
				}
				if (enemy < 0) continue;

				// It counts as covering only when it is neither charging nor going in and its task
				// is CoverHorse.
				bool covers = block.State != BlockState.Charging && block.GoesInAt < 0
					&& block.EdgeTask != null && block.EdgeTask.Kind == ReserveTaskKind.CoverHorse;

				int found = -1;
				for (int k = 0; k < into.Count; k++) {
					if (into[k].Enemy == enemy && into[k].Covers == covers) found = k;
				}

				// One entry is kept per enemy and covering pair, and men are summed into it.
				if (found < 0) {
					into.Add(new SideClaim(enemy, regiment.Men, covers));
				} else {
					SideClaim claim = into[found];
					claim.Men += regiment.Men;
					into[found] = claim;
				}
			}
		}

		/// <summary>Tells its side where its line is, how fast it goes, what it is doing,
		/// how wide and deep its foot stands, and whom it has sent at whom.</summary>
		public void GiveAccount(SideReport into) {
			into.Front = _anchor;
			into.Forward = _forward;
			into.Speed = _frameSpeed;
			into.Phase = _phase;
			into.Stands = Defending;
			into.BetweenWaves = _betweenWaves;
			into.Fighting = FightsHisFoot();
			into.Closes = HisFootCloseOnIt();
			into.Needing.Clear();

			int men = 0;
			float left = float.MaxValue;
			float right = float.MinValue;
			float depth = 0f;
			for (int i = 0; i < _own.Count; i++) {
				BrainRegiment regiment = _own[i];
				// Horse is left out of men, depth and width alike. Men count only its own
				// regiments.
				if (regiment.Kind == ArrayKind.Horse) continue;
				men += regiment.Ours ? regiment.Men : 0;
				if (regiment.Men < 4 || !_blocks.TryGetValue(regiment.Id, out Block block)) continue;

				AdvanceBody body = BodyOf(regiment);
				Spot offset = Minus(Centre(body), _anchor);
				float along = Dot(offset, _forward);
				// Depth is how far a body's rear lies behind the anchor, for example 20 m behind
				// plus a half length of 5 gives 25. Bodies more than 150 m back are ignored.
				if (along >= -150f) depth = Math.Max(depth, HalfAlong(body, _forward) - along);

				if (!IsFoot(regiment)) continue;
				if (regiment.Fighting && Needs(block, regiment) != null) into.Needing.Add(regiment.Id);
				// Width comes only from its own line foot no more than 80 m behind the anchor.
				if (block.Role == ArrayRole.Line && regiment.Ours && along >= -80f) {
					float across = Dot(offset, Right);
					left = Math.Min(left, across - HalfAlong(body, Right));
					right = Math.Max(right, across + HalfAlong(body, Right));
				}
			}

			into.Men = men;
			// With no such foot, left and right are reported as 0.
			into.Left = left <= right ? left : 0f;
			into.Right = left <= right ? right : 0f;
			into.Depth = depth;
			SentAt(into.Sent);
		}

		private bool HisFootCloseOnIt() {
			return HisFootWithin(45f);
		}

		/// <summary>Whether anything of the enemy's, not going away and more than a fifth of
		/// the men of one of its own foot, is within the given metres of that foot.</summary>
		private bool HisFootWithin(float metres) {
			foreach (BrainEnemy melee in _melee) {
				if (GoingAway(melee.Body.Id)) continue;
				for (int i = 0; i < _own.Count; i++) {
					BrainRegiment own = _own[i];
					if (!IsFoot(own)) continue;
					// Only an enemy body with more men than LosingFastShare of that foot's men
					// counts.
					if (melee.Body.Men <= own.Men * LosingFastShare) continue;
					if (RegimentAdvance.Gap(BodyOf(own), melee.Body) <= metres) return true;
				}
			}
			return false;
		}

		/// <summary>Whether its side has gone in, or fights already, and the line is close
		/// enough to go in with it.</summary>
		private bool GoesInWithItsSide() {
			if (_side == null) return false;
			// It goes in when its side's gate says go or others of its side fight, and its line is
			// within stand-off distance.
			if (_side.Gate != SideGate.Go && !_side.OthersFight) return false;
			return _lineGap <= MostStandOffMetres;
		}

		/// <summary>Whether, between waves and with others of its side fighting, it goes to
		/// its side: once it is formed and none of its foot fights, or after ten seconds.</summary>
		private bool GoesToItsSide() {
			if (!_betweenWaves || _fallingBack || _side == null || !_side.OthersFight) {
				return false;
			}
			if (Formed() && !AnyFootInAFight()) {
				return true;
			}
			return _now - _waveEndedAt >= 10f;
		}

		/// <summary>Whether its foot is within sword-point of his — the line is in battle.</summary>
		private bool FightsHisFoot() {
			return HisFootWithin(8f);
		}

		/// <summary>Holds the line back so it goes no further than its side lets it, and
		/// waits when it would hardly move anyway.</summary>
		private void KeepLevel(Spot from, float seconds) {
			if (!_heldByItsSide || seconds <= 0f) {
				_waitsToBeLeft = false;
				return;
			}

			float advanced = Dot(Minus(_anchor, from), _forward);
			// The lean is floored at 0.5 so a line turned across the side's forward is allowed at
			// most twice the side's distance, and never divides by zero.
			float lean = Math.Max(0.5f, Dot(_forward, _side.LevelForward));
			// This is how far the side's level front lies ahead of the start along the side's
			// forward, less LevelBack, put into its own forward by dividing by the lean. For
			// example, 30 m ahead less 10 m back at lean 1 gives 20 m.
			float allowed = Math.Max(0f, (Dot(Minus(_side.LevelFront, from), _side.LevelForward) - _side.LevelBack) / lean);
			// The wait has two thresholds so it does not flicker. It starts waiting when the
			// allowed advance is under half this step's run, for example under 1 m at 2 m/s over 1
			// s. Once waiting, it keeps waiting until 6 m are allowed.
			_waitsToBeLeft = allowed < (_waitsToBeLeft ? 6f : _speed * seconds * 0.5f);
			if (_waitsToBeLeft) allowed = 0f;
			if (advanced <= allowed) return;

			// The anchor is pulled back to the allowed depth. Speed, advance and frame speed are
			// then recomputed from that spot so the report matches it.
			_anchor = Along(_anchor, _forward, allowed - advanced);
			_speed = Math.Min(_speed, allowed / seconds);
			_lineAdvanceMetres = Dot(Minus(_anchor, from), _forward);
			_frameSpeed = _lineAdvanceMetres / seconds;
		}

		private int SentByItsSide(int enemy) {
			int men = 0;
			if (_side == null) return men;
			foreach (SideClaim claim in _side.Claims) {
				if (claim.Enemy == enemy && !claim.Covers) men += claim.Men;
			}
			return men;
		}

		private bool TakenByItsSide(int enemy) {
			int men = SentByItsSide(enemy);
			if (men <= 0) return false;
			foreach (AdvanceBody body in _bodies) {
				// An enemy is taken only once its side has sent at least as many men as he has. An
				// unknown enemy is never taken.
				if (body.Id == enemy) return men >= body.Men;
			}
			return false;
		}

		private bool CoveredByItsSide(int horse) {
			if (_side == null) return false;
			foreach (SideClaim claim in _side.Claims) {
				if (claim.Covers && claim.Enemy == horse) return true;
			}
			return false;
		}

		private bool EndIsItsSides(int side) {
			if (_side == null) return false;
			// This probes a point 16 m past the end of its frontage with 10 m leeway. The end is
			// its side's when that point is outside the side's sector.
			return !_side.Sector.Holds(Slot(side * (Frontage() / 2f + 6f + 10f), 0f), 10f);
		}

		private AdvanceBody? NearestOfItsSideNeeding(AdvanceBody own) {
			AdvanceBody? nearest = null;
			// Only allies within 60 m count. On a tie the later one wins.
			float best = 60f;
			if (_side == null || _allies == null) return nearest;
			for (int i = 0; i < _allies.Count; i++) {
				AdvanceBody ally = _allies[i];
				float gap = RegimentAdvance.Gap(own, ally);
				if (gap <= best && _side.Needing.Contains(ally.Id)) {
					best = gap;
					nearest = ally;
				}
			}
			return nearest;
		}

		private bool InItsSector(AdvanceBody body) {
			if (_side == null) return true;
			return _side.Sector.Holds(Centre(body), HalfAlong(body, _side.Sector.Across));
		}

		public bool HoldsTheSecondLine(int id) {
			return _blocks.TryGetValue(id, out Block block) && block.SecondLine;
		}

		public float GivenWidthOf(int id) {
			return _blocks.TryGetValue(id, out Block block) ? block.GivenWidth : 0f;
		}

		private bool LosingFast(AdvanceBody front) {
			foreach (BrainRegiment regiment in _own) {
				// The front must match as well as the id.
				if (regiment.Id == front.Id && Distance(regiment.Front, front.Front) < 0.01f && _blocks.TryGetValue(regiment.Id, out Block block)) {
					return block.Losses.Fast();
				}
			}
			return false;
		}

		/// <summary>Whether another reserve is already sent at that foe, or fighting it,
		/// and does not need backing up itself.</summary>
		private bool BackedUpAlready(Block block, AdvanceBody foe) {
			foreach (BrainRegiment other in _own) {
				if (other.Id == block.Id || !_blocks.TryGetValue(other.Id, out Block otherBlock) || otherBlock.Role != ArrayRole.Reserve) continue;
				ReserveTask? task = otherBlock.EdgeTask;
				bool sent = task != null && task.Kind == ReserveTaskKind.BackUp && task.Target == foe.Id;
				bool onIt = other.Fighting && RegimentAdvance.Gap(BodyOf(other), foe) <= 8f;
				if ((sent || onIt) && Needs(otherBlock, other) == null) return true;
			}
			return false;
		}

		/// <summary>Whether, at the rate he has lately lost men, the foe is all but gone
		/// before it gets there.</summary>
		private bool GoneBeforeItGetsThere(AdvanceBody foe, float metres, float pace) {
			if (!_hisLosses.TryGetValue(foe.Id, out LossWatch watch)) return false;
			(int lost, _, float seconds) = watch.Lately();
			// This projects the foe's men at its arrival from his recent loss rate. For example,
			// 20 lost in 10 s is 2 a second; 30 m at pace 3 takes 10 s; 50 men less 20 leaves 30,
			// so he is not gone. Pace is floored at 1.
			return lost > 0 && seconds > 0f && foe.Men - lost / seconds * metres / Math.Max(pace, 1f) < 10f;
		}

		/// <summary>The foot foe nearest to the one it backs up, that it can reach and that
		/// will still be there.</summary>
		private AdvanceBody? WhatItBacksItUpAgainst(AdvanceBody ahead, AdvanceBody own, float pace) {
			AdvanceBody? best = null;
			// Only foes within 30 m of the regiment it backs up count. Each match narrows the
			// limit.
			float nearest = 30f;
			foreach (AdvanceBody foe in _targets) {
				if (foe.Men < 4 || foe.Riders || !RegimentAdvance.Catchable(foe)) continue;
				float gap = RegimentAdvance.Gap(ahead, foe);
				if (gap > nearest) continue;
				if (GoneBeforeItGetsThere(foe, RegimentAdvance.Gap(own, foe), pace) || ThroughAnother(own, foe, ahead)) continue;
				nearest = gap;
				best = foe;
			}
			return best;
		}

		private bool ThroughAnother(AdvanceBody own, AdvanceBody foe, AdvanceBody ahead) {
			Spot end = NearestOfIt(foe, own.Front);
			foreach (AdvanceBody friend in _friends) {
				// The regiment being backed up is not counted as blocking.
				if (friend.Id == ahead.Id && Distance(friend.Front, ahead.Front) < 0.01f) continue;
				if (RegimentAdvance.Crosses(own.Front, end, friend) && NeedsBackingUp(friend) == null) return true;
			}
			return false;
		}

		/// <summary>The nearest foe within reach that is open to it.</summary>
		private ReserveTask? AnOpening(Block block, AdvanceBody own, float reach, float pace) {
			ReserveTask? best = null;
			float nearest = float.MaxValue;
			foreach (AdvanceBody foe in _targets) {
				if (foe.Men < 4 || !RegimentAdvance.Catchable(foe) || GoingAway(foe.Id) || JustGaveUp(block, foe.Id)) continue;
				float gap = RegimentAdvance.Gap(own, foe);
				// His horse is reachable only within 4.5 m, or less if reach is less.
				if (gap > (foe.Riders ? Math.Min(reach, 4.5f) : reach) || gap >= nearest) continue;
				if (!OpenTo(own, foe) || GoneBeforeItGetsThere(foe, gap, pace)) continue;
				nearest = gap;
				best = new ReserveTask(ReserveTaskKind.Opening, foe.Id, null);
			}
			return best;
		}

		/// <summary>What a reserve does round an end of the line: covers his horse first;
		/// once it has waited, takes the cheapest foe it can get at; or holds the flank
		/// it was given.</summary>
		private ReserveTask? ChooseATask(Block block, AdvanceBody own, AdvanceBody ahead, bool waited, float pace, float mostRun = float.MaxValue) {
			int end = EndFor(block, own, ahead, out bool given);

			AdvanceBody? endOfLine = block.ToItsEnd && end != 0 ? EndOfTheLine(end) : null;
			EdgeRoute?[] routes;
			if (endOfLine.HasValue) {
				AdvanceBody last = endOfLine.Value;
				routes = new EdgeRoute?[] {
					end >= 0 ? null : RoundTheEnd(own, last, -1, true),
					end <= 0 ? null : RoundTheEnd(own, last, 1, true)
				};
			} else {
				routes = new EdgeRoute?[] { RoundTheEnd(own, ahead, -1, false), RoundTheEnd(own, ahead, 1, false) };
			}

			ReserveTask? best = null;
			float bestCost = float.MaxValue;

			foreach (EdgeRoute? candidate in routes) {
				if (!candidate.HasValue) continue;
				EdgeRoute route = candidate.Value;
				if (route.Run > mostRun) continue;
				if (end != 0 && ArmySide(route.Edge) != end) continue;
				if ((ArmySide(route.Edge) > 0 ? _rightCovered : _leftCovered) || AnothersEnd(route.Edge, block)) continue;

				foreach (AdvanceBody horse in _bodies) {
					// Only his horse of 15 or more men, not horse archers, not going away, not
					// already engaged or covered, is covered.
					if (!horse.Riders || horse.Men < 15 || _horseArchers.Contains(horse.Id) || GoingAway(horse.Id)
						|| MenOn(horse) > 0 || Covered(horse.Id, block) || JustGaveUp(block, horse.Id)) continue;
					float gap = RegimentAdvance.Gap(route.Ground, horse);
					// Covering horse is not done by a route that runs over 80 m.
					if (!Threatens(horse, gap) || route.Run > 80f || route.Run + gap >= bestCost) continue;
					bestCost = route.Run + gap;
					best = new ReserveTask(ReserveTaskKind.CoverHorse, horse.Id, route);
				}
			}

			// Covering horse always comes first. Attacking a foe is considered only after it has
			// waited.
			if (best != null || !waited) return best;

			foreach (EdgeRoute? candidate in routes) {
				if (!candidate.HasValue) continue;
				EdgeRoute route = candidate.Value;
				if (route.Run > mostRun) continue;
				if (end != 0 && ArmySide(route.Edge) != end) continue;
				// No foe is attacked round an end before first contact has been recorded.
				if (float.IsNaN(_firstContact) || AnothersEnd(route.Edge, block)) continue;

				foreach (AdvanceBody foe in _targets) {
					int menOn = MenOn(foe);
					bool inTheFlank = menOn > 0 && !foe.Riders;
					if (foe.Men < 4 || !RegimentAdvance.Catchable(foe)) continue;
					// His horse is taken here only once some of its own are already on it.
					if (foe.Riders && menOn <= 0) continue;
					if (GoingAway(foe.Id) || JustGaveUp(block, foe.Id)) continue;

					Spot at = NearestOfIt(foe, route.Edge);
					AdvanceBody ground = route.Ground;
					float gap = RegimentAdvance.Gap(ground, foe);
					// Foot already engaged cost more: 150 if fewer of its own are on him than his
					// men, 300 if at least as many. His horse costs nothing extra here.
					float engaged = foe.Riders || menOn <= 0 ? 0f : menOn < foe.Men ? 150f : 300f;
					// Plain foot carries a 150 penalty, so shooters, horse and men-at-arms are
					// preferred. A foe claimed by another adds 150 more.
					float soft = foe.Riders || IsShooter(foe) || _hisMenAtArms.Contains(foe.Id) ? 0f : 150f;
					float cost = route.Run + gap + engaged + soft + (Claimed(foe.Id, block) ? 150f : 0f);
					if (gap > 100f || cost >= bestCost) continue;
					if (!CanTake(ground, foe, at, gap, inTheFlank) || GoneBeforeItGetsThere(foe, route.Run + gap, pace)) continue;

					ReserveTaskKind kind = inTheFlank ? ReserveTaskKind.InTheFlank
						: IsShooter(foe) ? ReserveTaskKind.Shooters
						: foe.Riders ? ReserveTaskKind.Horse
						: _hisMenAtArms.Contains(foe.Id) ? ReserveTaskKind.MenAtArms
						: ReserveTaskKind.Foot;
					bestCost = cost;
					best = new ReserveTask(kind, foe.Id, route);
				}
			}

			// Holding the flank is the fallback only when the end came from EndFor's rules rather
			// than being left open.
			if (best == null && given) {
				foreach (EdgeRoute? candidate in routes) {
					if (!candidate.HasValue) continue;
					EdgeRoute route = candidate.Value;
					if (ArmySide(route.Edge) == end && route.Run <= mostRun && !AnothersEnd(route.Edge, block)) {
						return new ReserveTask(ReserveTaskKind.HoldsTheFlank, -1, route);
					}
				}
			}

			return best;
		}

		/// <summary>Which end of the line a reserve goes round: its own, the one fewer
		/// others go round, or the one away from a men-at-arms reserve backing the same one.</summary>
		private int EndFor(Block block, AdvanceBody own, AdvanceBody ahead, out bool given) {
			given = true;
			if (block.End != 0) return block.End;

			int left = 0;
			int right = 0;
			foreach (Block other in _blocks.Values) {
				if (ReferenceEquals(other, block)) continue;
				EdgeRoute? route = other.EdgeTask?.Route;
				if (!route.HasValue) continue;
				if (ArmySide(route.Value.Edge) > 0) right++;
				else left++;
			}
			// Unequal counts send it round the end fewer other routes use; more on the left sends
			// it right.
			if (left != right) return left >= right ? 1 : -1;

			float across = Dot(Minus(own.Front, ahead.Front), Right);
			int away = across >= 0f ? 1 : -1;
			foreach (Block other in _blocks.Values) {
				if (ReferenceEquals(other, block) || other.Role != ArrayRole.Reserve || other.EdgeTask != null || other.OwnFight) continue;
				Spot? backs = other.Backs;
				if (!backs.HasValue || Distance(backs.Value, ahead.Front) > 0.5f) continue;
				foreach (BrainRegiment regiment in _own) {
					if (regiment.Id != other.Id || !regiment.Ours || regiment.Fighting || regiment.Kind != ArrayKind.MenAtArms) continue;
					float theirs = Dot(Minus(regiment.Front, ahead.Front), Right);
					// When a men-at-arms reserve backs the same regiment, it takes the side away
					// from it. It goes to the other side if that reserve is further out that way,
					// or level with it and with a lower id.
					return theirs * away > across * away || Math.Abs(theirs - across) < 0.01f && other.Id < block.Id ? -away : away;
				}
			}

			// With nothing to decide, the end is left open (0) and either route may be taken.
			given = false;
			return 0;
		}

		/// <summary>Whether that spot, past the middle of an end of the line, is another
		/// reserve's end already.</summary>
		private bool AnothersEnd(Spot spot, Block asking) {
			int side = ArmySide(spot);
			// Only spots past the middle of that end's last body count as another reserve's end.
			if (!PastTheMiddleOfTheEnd(spot, side)) return false;

			foreach (BrainRegiment regiment in _own) {
				if (regiment.Id == asking.Id || regiment.Men <= 0 || !IsFoot(regiment)) continue;
				if (!_blocks.TryGetValue(regiment.Id, out Block other) || other.Role != ArrayRole.Reserve) continue;
				if (other.ToItsEnd && other.End == side) return true;
				EdgeRoute? route = other.EdgeTask?.Route;
				if (route.HasValue && PastTheMiddleOfTheEnd(route.Value.Edge, side)) return true;
				if ((other.Committed || regiment.Fighting) && BeyondTheEnd(regiment.Front, side)) return true;
			}
			return false;
		}

		private bool BeyondTheEnd(Spot spot, int side) {
			AdvanceBody? end = EndOfTheLine(side);
			if (!end.HasValue) return false;
			AdvanceBody last = end.Value;
			// Beyond the end means further out than that body's half extent.
			return side * Dot(Minus(spot, last.Front), Right) > HalfAlong(last, Right);
		}

		private bool PastTheMiddleOfTheEnd(Spot spot, int side) {
			AdvanceBody? end = EndOfTheLine(side);
			if (!end.HasValue) return false;
			return side * Dot(Minus(spot, end.Value.Front), Right) > 0f;
		}
	}
}
