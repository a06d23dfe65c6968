/*
 * Commits idle reserve and horse blocks, then sends reserve foot to the open ends of the line or
 * marks one as the second line. It also reads the field for the other parts of ArmyBrain: nearest
 * front blocks, enemies in a regiment's lane, foot or horse closing in, friendly bodies and how
 * many men already claim each target. Small geometry helpers on the Spot plane sit under all of
 * these. The nested types hold per-block and per-task state, keyed by regiment id in _blocks, and
 * the explicit IArmyBrain members forward to the private methods.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield.V2
{
	public sealed partial class ArmyBrain : IArmyBrain
	{
		private static readonly Dictionary<int, int> NobodyGoes = new Dictionary<int, int>();

		/// <summary>
		/// Commits and frees every idle reserve or horse block whose regiment is ours. Of these,
		/// only reserve foot being committed for the first time are gathered for placing. A block
		/// committed on an earlier call is freed again but not placed again.
		/// </summary>
		private void CommitTheReserve()
		{
			NoteReserveGone();
			var reserve = new List<Block>();
			foreach (var block in _blocks.Values)
			{
				if ((block.Role != ArrayRole.Reserve && block.Role != ArrayRole.Horse)
					|| block.State != BlockState.Idle || !IsOurs(block.Id))
				{
					continue;
				}

				// Read before Committed is set, so it still tells whether this call is the first
				// to commit the block.
				var firstCommit = !block.Committed;
				block.Committed = true;
				Free(block);
				if (firstCommit && block.Role == ArrayRole.Reserve && IsReserveFoot(block.Id))
				{
					reserve.Add(block);
				}
			}

			// Unless the ends are already gone or the plan keeps the reserve off them, one
			// reserve block goes to each open end of the line before a second line is made.
			var outerHeldBack = _outerOnesGone || _plan?.ReservesToTheEnds == 0;
			// When both ends may take a block, at least two are needed; otherwise one is enough.
			// For example, one gathered block with the ends open places nothing.
			if (reserve.Count >= (outerHeldBack ? 1 : 2) && _tactics >= 30
				&& !_asDrawnUp && !float.IsNaN(_firstContact) && !OnlyHisArchersAreLeft())
			{
				// Sorted by Across from lowest to highest, so the last block goes to end 1 and the
				// first to end -1. A side that already has an ally beside it keeps its block in
				// the list.
				reserve.Sort((a, b) => a.Across.CompareTo(b.Across));
				if (!_outerOnesGone && !outerHeldBack)
				{
					if (!AllyBeside(1))
					{
						SendToItsEnd(reserve[reserve.Count - 1], 1);
						reserve.RemoveAt(reserve.Count - 1);
					}

					if (!AllyBeside(-1))
					{
						SendToItsEnd(reserve[0], -1);
						reserve.RemoveAt(0);
					}
				}

				// With no plan, the second line is the default choice.
				if (reserve.Count >= 1 && (_plan?.Middle ?? MiddleReserves.SecondLine)
					== MiddleReserves.SecondLine && !HasASecondLine(null))
				{
					// Men-at-arms first, then the block nearest the middle, make the second line.
					var choice = reserve[0];
					// A men-at-arms block beats any other kind. Between equals, the smaller
					// |Across| wins, and the earlier block in sorted order keeps a tie. For
					// example, infantry at -20 and men-at-arms at 10 and 5 give the men-at-arms at
					// 5.
					for (var i = 1; i < reserve.Count; i++)
					{
						var morePower = IsMenAtArms(reserve[i].Id)
							.CompareTo(IsMenAtArms(choice.Id));
						choice = morePower > 0 || (morePower == 0
							&& Math.Abs(reserve[i].Across) < Math.Abs(choice.Across))
							? reserve[i]
							: choice;
					}

					choice.SecondLine = true;
				}
			}
		}

		/// <summary>
		/// Always null in this class.
		/// </summary>
		public System.Nullable<Spot> GeneralsPlace => null;

		/// <summary>
		/// True when any living regiment of ours, other than butFor, has a block marked SecondLine.
		/// A null butFor leaves out no regiment.
		/// </summary>
		private bool HasASecondLine(Block butFor)
		{
			foreach (var regiment in _own)
			{
				if (regiment.Men > 0 && regiment.Ours && regiment.Id != butFor?.Id
					&& _blocks.TryGetValue(regiment.Id, out var block) && block.SecondLine)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Whether the regiment with this id is men-at-arms.
		/// </summary>
		private bool IsMenAtArms(int id)
		{
			// The first regiment with this id decides. An id not in _own gives false.
			foreach (var regiment in _own)
			{
				if (regiment.Id == id)
				{
					return regiment.Kind == ArrayKind.MenAtArms;
				}
			}

			return false;
		}

		/// <summary>
		/// An id with no regiment in _own counts as not ours, so CommitTheReserve skips its block.
		/// </summary>
		private bool IsOurs(int id)
		{
			foreach (var regiment in _own)
			{
				if (regiment.Id == id)
				{
					return regiment.Ours;
				}
			}

			return false;
		}

		/// <summary>
		/// Starts the backing clock six seconds before now instead of at now.
		/// </summary>
		private void SendToItsEnd(Block block, int side)
		{
			block.End = side;
			block.ToItsEnd = true;
			block.BacksSince = _now - 6f;
		}

		/// <summary>
		/// Reserve foot means a foot regiment of ours that is neither Guard nor Champions. An
		/// unknown id gives false.
		/// </summary>
		private bool IsReserveFoot(int id)
		{
			foreach (var regiment in _own)
			{
				if (regiment.Id == id)
				{
					return regiment.Ours && IsFoot(regiment)
						&& !regiment.Guard && !regiment.Champions;
				}
			}

			return false;
		}

		// =====================================================================
		// Reading the field
		// =====================================================================

		private AdvanceBody? NearestOfTheLine(in BrainRegiment regiment)
		{
			// Finds the closest other foot regiment whose block holds the Front role, measured
			// front to front. Returns null when there is none.
			AdvanceBody? nearest = null;
			var nearestGap = float.MaxValue;
			foreach (var other in _own)
			{
				if (other.Id == regiment.Id || !IsFoot(other)
					|| !_blocks.TryGetValue(other.Id, out var block) || block.Role != ArrayRole.Front)
				{
					continue;
				}

				var gap = Distance(regiment.Front, other.Front);
				if (gap < nearestGap)
				{
					nearestGap = gap;
					nearest = BodyOf(other);
				}
			}

			return nearest;
		}

		/// <summary>
		/// A target counts as gone when it is missing from _targets or has fewer than four men. For
		/// example, a body of three men is gone.
		/// </summary>
		private bool EnemyGone(int id)
		{
			foreach (var body in _targets)
			{
				if (body.Id == id && body.Men >= 4)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// The lane runs straight ahead along _forward from the regiment's front and is its width
		/// plus 3 m on each side. A width of 20 gives a half-width of 13. Horse, bodies under four
		/// men and unreadable bodies are ignored.
		/// </summary>
		private bool EnemyInLane(in BrainRegiment regiment)
		{
			var right = Right;
			var halfWidth = regiment.Width / 2f + 3f;
			foreach (var body in _targets)
			{
				if (body.Riders || body.Men < 4 || !Readable(body))
				{
					continue;
				}

				var along = Minus(Centre(body), regiment.Front);
				// A body is skipped when its far edge is behind our front, or when its side offset
				// is larger than the lane half-width plus the body's own half extent across.
				if (Dot(along, _forward) + HalfAlong(body, _forward) < 0f
					|| Math.Abs(Dot(along, right)) > halfWidth + HalfAlong(body, right))
				{
					continue;
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// True as soon as any body in _melee is within the given gap of this regiment.
		/// </summary>
		private bool FootWithin(in BrainRegiment regiment, float metres)
		{
			var ours = BodyOf(regiment);
			foreach (var body in _melee)
			{
				if (RegimentAdvance.Gap(ours, body.Body) <= metres)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// A defender only counts foot within 70% of its reach. Otherwise each melee target's
		/// allowed gap grows by 6 m for each unit of negated Away, clamped to 0..5, so by at most
		/// 30 m. For example, reach 10 and Away -3 give 7 + 18 = 25 m.
		/// </summary>
		private bool FootComingAt(in BrainRegiment regiment)
		{
			var ours = BodyOf(regiment);
			var closing = ReachOf(regiment) * 0.7f;
			if (Defending)
			{
				return FootWithin(regiment, closing);
			}

			foreach (var target in _melee)
			{
				var run = _tracks.TryGetValue(target.Body.Id, out var track)
					? Math.Max(0f, Math.Min(5f, -track.Away))
					: 0f;
				if (RegimentAdvance.Gap(ours, target.Body) <= closing + run * 6f)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns a readable reason naming the first horse body that threatens, or null when none
		/// does.
		/// </summary>
		private string HorseComing(in BrainRegiment regiment)
		{
			var ours = BodyOf(regiment);
			foreach (var body in _bodies)
			{
				if (!body.Riders || body.Men < 4)
				{
					continue;
				}

				var gap = RegimentAdvance.Gap(ours, body);
				var speed = Math.Min(body.Speed, 15f);
				// A horse body of four or more men is ignored only when it is more than 40 m off
				// and either slower than 5 or farther than ten times its speed. Speed is capped at
				// 15, so past 150 m it is always ignored. For example, 80 m at 9 is reported,
				// while 100 m at 9 is ignored.
				if (gap > 40f && (speed < 5f || gap > speed * 10f))
				{
					continue;
				}

				return $"his horse are {gap:0} m off them, reading {body.Speed:0.0} m/s";
			}

			return null;
		}

		/// <summary>
		/// Rebuilds _friends from scratch: every foot regiment except the given id, then any
		/// allies.
		/// </summary>
		private void FillFriends(int own)
		{
			_friends.Clear();
			foreach (var regiment in _own)
			{
				if (regiment.Id != own && IsFoot(regiment))
				{
					_friends.Add(BodyOf(regiment));
				}
			}

			if (_allies != null)
			{
				_friends.AddRange(_allies);
			}
		}

		/// <summary>
		/// Adds one entry per target, in _targets order, so _claims lines up with _targets by
		/// index. Each entry is the men of our other non-idle blocks aimed at that target plus what
		/// SentByItsSide returns.
		/// </summary>
		private void FillClaims(Block own)
		{
			_claims.Clear();
			foreach (var target in _targets)
			{
				var men = 0;
				foreach (var regiment in _own)
				{
					if (regiment.Id == own.Id || !_blocks.TryGetValue(regiment.Id, out var block)
						|| block.State == BlockState.Idle || block.Target != target.Id)
					{
						continue;
					}

					men += regiment.Men;
				}

				_claims.Add(men + SentByItsSide(target.Id));
			}
		}

		/// <summary>
		/// A reach of zero or less falls back to UsualReachMetres.
		/// </summary>
		private static float ReachOf(in BrainRegiment regiment)
			=> regiment.Reach > 0f ? regiment.Reach : UsualReachMetres;

		// =====================================================================
		// Bodies as the regiment advance reads them
		// =====================================================================

		private static bool IsFoot(in BrainRegiment regiment)
			=> regiment.Kind == ArrayKind.Infantry || regiment.Kind == ArrayKind.MenAtArms;

		/// <summary>
		/// Riders is true only for the Horse kind, and the last argument is always 0.
		/// </summary>
		private static AdvanceBody BodyOf(in BrainRegiment regiment)
			=> new AdvanceBody(regiment.Front, regiment.Facing, regiment.Width,
				regiment.Depth, regiment.Men, regiment.Id, regiment.Kind == ArrayKind.Horse, 0f);

		// =====================================================================
		// Geometry on the spot plane
		// =====================================================================

		private static float HalfAlong(AdvanceBody body, Spot line)
			=> Math.Abs(Dot(Unit(body.Facing), line)) * body.Depth / 2f
				+ Math.Abs(Dot(new Spot(Unit(body.Facing).Y, -Unit(body.Facing).X), line))
					* body.Width / 2f;

		/// <summary>
		/// The centre lies half the depth behind the front, against the facing.
		/// </summary>
		private static Spot Centre(AdvanceBody body)
		{
			var direction = Unit(body.Facing);
			return new Spot(body.Front.X - direction.X * body.Depth / 2f,
				body.Front.Y - direction.Y * body.Depth / 2f);
		}

		/// <summary>
		/// Rejects non-finite values and any facing whose squared length is under 0.0001.
		/// </summary>
		private static bool Readable(AdvanceBody body)
			=> Finite(body.Front) && Finite(body.Facing) && Dot(body.Facing, body.Facing) >= 0.0001f
				&& !float.IsNaN(body.Width) && !float.IsInfinity(body.Width)
				&& !float.IsNaN(body.Depth) && !float.IsInfinity(body.Depth);

		private static bool Finite(Spot value)
			=> !float.IsNaN(value.X) && !float.IsInfinity(value.X)
				&& !float.IsNaN(value.Y) && !float.IsInfinity(value.Y);

		private static float Distance(Spot one, Spot other)
		{
			var delta = Minus(one, other);
			return (float) Math.Sqrt(Dot(delta, delta));
		}

		/// <summary>
		/// A zero or non-finite direction falls back to (1, 0).
		/// </summary>
		private static Spot Toward(Spot from, Spot to)
		{
			var direction = Minus(to, from);
			return Finite(direction) && Dot(direction, direction) >= 0.0001f
				? Unit(direction)
				: new Spot(1f, 0f);
		}

		private static Spot Along(Spot from, Spot direction, float metres)
			=> new Spot(from.X + direction.X * metres, from.Y + direction.Y * metres);

		private static Spot Minus(Spot one, Spot other) => new Spot(one.X - other.X, one.Y - other.Y);

		private static float Dot(Spot one, Spot other) => one.X * other.X + one.Y * other.Y;

		/// <summary>
		/// Unlike Toward, a degenerate vector falls back to (0, 1).
		/// </summary>
		private static Spot Unit(Spot value)
		{
			var length = (float) Math.Sqrt(Dot(value, value));
			return length > 0.0001f && !float.IsNaN(length) && !float.IsInfinity(length)
				? new Spot(value.X / length, value.Y / length)
				: new Spot(0f, 1f);
		}

		/// <summary>
		/// The explicit IArmyBrain members only forward to the private methods with the same names.
		/// </summary>
		Spot IArmyBrain.FacingOf(in BrainPost post) => FacingOf(post);

		Spot IArmyBrain.PlaceOf(in BrainPost post) => PlaceOf(post);

		void IArmyBrain.RejectOrder(in ArmyOrder order) => RejectOrder(order);

		void IArmyBrain.TakeTheFieldAsDrawnUp(float now, in ArmySituation seen, bool stands)
			=> TakeTheFieldAsDrawnUp(now, seen, stands);

		void IArmyBrain.TakeTheFieldWhereItStands(float now, in ArmySituation seen, bool stands)
			=> TakeTheFieldWhereItStands(now, seen, stands);

		void IArmyBrain.TakeTheStand(float now, in ArmySituation seen, Spot centre, Spot forward,
			DefensivePlan plan, int anchoredSide, float archersForward)
			=> TakeTheStand(now, seen, centre, forward, plan, anchoredSide, archersForward);

		IReadOnlyList<ArmyOrder> IArmyBrain.Tick(float now, in ArmySituation seen)
			=> Tick(now, seen);

		private readonly record struct EdgeRoute(Spot? Behind, Spot Edge, Spot LineFacing,
			float Run, AdvanceBody Ground);

		/// <summary>
		/// Holds the best route found so far. BestRun must be set above any real total before the
		/// first WeighRoute call, because at its default of zero no route with a non-negative total
		/// would pass.
		/// </summary>
		private struct RouteSearch
		{
			public AdvanceBody Foe;

			public EdgeRoute? Best;

			public float BestRun;
		}

		/// <summary>
		/// A route scores its Run plus its gap to the foe. It replaces the best when its ground is
		/// in the sector, the gap is at most 150 m, Run is at most MostFreeUnitRun, the total is
		/// lower and CanGetAt agrees. For example, run 60 and gap 40 give 100, which beats a best
		/// of 120.
		/// </summary>
		private void WeighRoute(EdgeRoute route, ref RouteSearch search)
		{
			var openness = RegimentAdvance.Gap(route.Ground, search.Foe);
			if (InItsSector(route.Ground) && openness <= 150f
				&& route.Run <= MostFreeUnitRun && route.Run + openness < search.BestRun
				&& CanGetAt(route.Ground, search.Foe, NearestOfIt(search.Foe, route.Edge), openness))
			{
				search.Best = route;
				search.BestRun = route.Run + openness;
			}
		}

		/// <summary>
		/// NaN times mean "not yet". Leg starts at 0 when there is a route to walk and at 2 when
		/// there is none.
		/// </summary>
		private sealed class ReserveTask
		{
			public ReserveTask(ReserveTaskKind kind, int target, EdgeRoute? route)
			{
				Kind = kind;
				Target = target;
				Route = route;
				Leg = route != null ? 0 : 2;
			}

			public ReserveTaskKind Kind { get; }

			public InfantryContactFace? Face { get; set; }

			public int Target { get; }

			public float ChargedAt { get; set; } = float.NaN;

			public string Why { get; set; }

			public EdgeRoute? Route { get; }

			public int Leg { get; set; }

			public float ClearSince { get; set; } = float.NaN;

			public float FaceBlockedSince { get; set; } = float.NaN;

			public float GroundTakenSince { get; set; } = float.NaN;

			public bool Charging => !float.IsNaN(ChargedAt);

			public float LeavingSince = float.NaN;
		}

		/// <summary>
		/// The men a regiment has had over the last fifteen seconds, so that its losses are
		/// judged over that span and not from one reading.
		/// </summary>
		private sealed class LossWatch
		{
			public LossWatch()
			{
			}

			/// <summary>
			/// Drops readings more than 15 s older than now, then stores (now, men, men + coming).
			/// Times must not go backwards, since only the queue head is checked.
			/// </summary>
			public void Count(float now, int men, int coming)
			{
				while (_counts.Count > 0 && now - _counts.Peek().Item1 > 15f)
				{
					_counts.Dequeue();
				}

				_counts.Enqueue((now, men, men + coming));
			}

			/// <summary>
			/// Compares the earliest reading with the highest Counted against the latest reading.
			/// Lost is their difference floored at 0, Men is the men at the peak, and Span is the
			/// time between them. For example, (0,100,110), (5,95,95) and (10,80,80) give lost 30,
			/// men 100, span 10. An empty queue gives zeros.
			/// </summary>
			public (int Lost, int Men, float Span) Lately()
			{
				(float, int, int)? most = null;
				(float, int, int)? fewest = null;
				foreach (var count in _counts)
				{
					if (most == null || count.Item3 > most.Value.Item3)
					{
						most = count;
					}

					fewest = count;
				}

				return most == null || fewest == null
					? (0, 0, 0f)
					: (Math.Max(0, most.Value.Item3 - fewest.Value.Item3), most.Value.Item2,
						fewest.Value.Item1 - most.Value.Item1);
			}

			/// <summary>
			/// Needs at least ten men at the peak, so small bodies never count as losing fast.
			/// </summary>
			public bool Fast()
			{
				var (lost, men, _) = Lately();
				return men >= 10
					&& lost >= men * LosingFastShare;
			}

			private readonly Queue<(float Time, int Men, int Counted)> _counts
				= new Queue<(float Time, int Men, int Counted)>();
		}

		/// <summary>
		/// Set once when created; only ChargedAt and LeavingSince change afterwards.
		/// </summary>
		private sealed class LordsTask
		{
			public LordsTask(LordsTaskKind kind, int target, int side, float run, int men,
				float pace, float since)
			{
				Kind = kind;
				Target = target;
				Side = side;
				Run = run;
				Men = men;
				Pace = pace;
				Since = since;
			}

			public LordsTaskKind Kind { get; }

			public int Target { get; }

			public int Side { get; }

			public float Run { get; }

			public int Men { get; }

			public float Pace { get; }

			public float Since { get; }

			public float ChargedAt { get; set; } = float.NaN;

			public float LeavingSince = float.NaN;
		}

		private readonly record struct EnemyTrack(Spot Front, float At, float Away);

		/// <summary>
		/// Per-regiment state kept in _blocks. A target of -1 means none, and NaN times mean the
		/// timer is not running.
		/// </summary>
		private sealed class Block
		{
			public Block(int id)
			{
				Id = id;
			}

			public int Id { get; }

			public ArrayRole Role { get; set; }

			public float Across { get; set; }

			public float Ahead { get; set; }

			public float FacingAcross { get; set; }

			public float FacingAhead { get; set; } = 1f;

			public float RearAcross { get; set; }

			public float RearAhead { get; set; }

			public Spot StandFacing { get; set; }

			public BlockState State { get; set; }

			public int ApproachTarget { get; set; } = -1;

			public int FrontAlternateTarget { get; set; } = -1;

			public int ClashTarget { get; set; } = -1;

			public int Helps { get; set; } = -1;

			public float HelpsSeenAt { get; set; } = float.NaN;

			public float LookedForFreeAt { get; set; } = float.NegativeInfinity;

			public AdvancingRegiment Advance { get; set; }

			public InfantryContactSpan? ApproachSpan { get; set; }

			public int SupportFront { get; set; } = -1;

			public float SupportAcross { get; set; } = float.NaN;

			public InfantryContactFace ClashFace { get; set; }

			public LocalFootAssault Assault { get; set; }

			public ReserveTask EdgeTask { get; set; }

			public Spot? StoodAt { get; set; }

			public float StoodFor { get; set; }

			public float StoodSeenAt { get; set; }

			public bool GoesAnyway { get; set; }

			public Spot? Backs { get; set; }

			public bool BehindAFight { get; set; }

			public float SteppedUp { get; set; }

			/// <summary>
			/// Clears backing, end, support, own-fight and second-line state together so none is
			/// left half set. WasSecondLine and GaveUpBacking are left as they are.
			/// </summary>
			public void StopsBacking()
			{
				Backs = null;
				BacksSince = float.NaN;
				HeldUpSince = float.NaN;
				ToItsEnd = false;
				SecondLine = false;
				SupportFront = -1;
				SupportAcross = float.NaN;
				OwnFight = false;
				End = 0;
			}

			public Spot? StandsAt { get; set; }

			public int ShootsAt { get; set; } = -1;

			public float PlaceSeenAt { get; set; } = float.NegativeInfinity;

			public float BetterPlaceSince { get; set; } = float.NaN;

			public float PlacedAt { get; set; } = float.NaN;

			public Spot? PlaceKept { get; set; }

			public float PlacedAcross { get; set; }

			public float PlacedAhead { get; set; }

			public bool ToItsEnd { get; set; }

			public float BacksSince { get; set; } = float.NaN;

			public bool GaveUpBacking { get; set; }

			public bool OwnFight { get; set; }

			public bool GaveUpForFace { get; set; }

			public float HeldUpSince { get; set; } = float.NaN;

			public LossWatch Losses { get; } = new LossWatch();

			public int GaveUpOn { get; set; } = -1;

			public int End { get; set; }

			public float GaveUpAt { get; set; } = float.NaN;

			public int Target { get; set; } = -1;

			public BrainPost? ArcherPost { get; set; }

			public int FootHandoffTarget { get; set; } = -1;

			public float FootHandoffSince { get; set; }

			public float FootHandoffSide { get; set; }

			public Spot? FootHandoffWaypoint { get; set; }

			public bool FootHandoffEgress { get; set; }

			public bool FootHandoffRecovery { get; set; }

			public AdvanceBody? FootHandoffRecoveryOrigin { get; set; }

			public IReadOnlyList<Spot> FootHandoffRecoveryPath { get; set; }

			public int FootHandoffRecoveryLeg { get; set; }

			public bool FootHandoffRecoveryEndTask { get; set; }

			public AdvanceBody[] FootHandoffRecoveryField { get; set; }

			public AdvanceBody? FootHandoffRecoveryPose { get; set; }

			public Spot? FootHandoffRecoveryGoal { get; set; }

			public bool FootDetourRefused { get; set; }

			public int LordsOn { get; set; } = -1;

			public EdgeRoute? LordsRoute { get; set; }

			public int LordsLeg { get; set; }

			public bool LordsCharging { get; set; }

			public float RefusedSince { get; set; } = float.NaN;

			public int GoesInAt { get; set; } = -1;

			public int WentInAt { get; set; } = -1;

			public bool Committed { get; set; }

			public float ChargedAt { get; set; }

			public int StartMen { get; set; }

			public int MostMen { get; set; }

			public bool Retired { get; set; }

			public bool CoversOnFoot { get; set; }

			public bool SaidSpent { get; set; }

			public float BehindOursSince { get; set; } = float.NaN;

			public float LostHimSince { get; set; } = float.NaN;

			public float WasOff { get; set; } = float.NaN;

			public bool RetiredForHorse { get; set; }

			public float HorseSeenAt { get; set; }

			public float WasOffAt { get; set; }

			public float FrontRunIssuedAt { get; set; } = float.NegativeInfinity;

			public float LeavesItSince { get; set; } = float.NaN;

			public bool BreaksOff { get; set; }

			public float BrokeOffAt { get; set; }

			public bool Handed { get; set; }

			public Spot? HisPlace { get; set; }

			public Spot? HisFacing { get; set; }

			public bool HasGiven { get; set; }

			public ArmyOrderKind GivenKind { get; set; }

			public Spot GivenPlace { get; set; }

			public Spot GivenFacing { get; set; }

			public bool GivenStands { get; set; }

			public int GivenTarget { get; set; }

			public bool GivenRuns { get; set; }

			public float GivenWidth { get; set; }

			public bool GivenKeepsArrangement { get; set; }

			public bool SecondLine { get; set; }

			public float DressUntil { get; set; }

			public Spot DressAt { get; set; }

			public Spot DressFacing { get; set; }

			public bool WasSecondLine { get; set; }
		}
	}
}
