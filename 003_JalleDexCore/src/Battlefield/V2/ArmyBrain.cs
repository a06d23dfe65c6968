using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield.V2
{
    /// <summary>
    /// V2's battle, for one army, driven a frame at a time. It lays the army out the way its
    /// commander meant it, marches it on as close as it will, and then runs the whole battle
    /// itself: what gets into the front line on its own, where it sits, when to quit.
    /// </summary>
    public sealed partial class ArmyBrain : IArmyBrain
    {
        // ........... marching on together, and how far off form still counts as form ...........

        /// <summary>
        /// How much of the slowest body's pace the marching line is paced on. A flat 1.0 —
        /// every regiment at what it can reach — lets the fastest push its couple of metres, and the
        /// line then moves a little more ahead tick by tick than any one of them could: each
        /// regiment steps at how far to the mark, and the mark isn't that far off. The line is
        /// only as orderly as whoever's keeping its own time; the rest close the few metres
        /// between them once the line comes to a stop.
        /// </summary>
        public const float LinePaceShare = 0.88f;

        /// <summary>A line this close to reaching its ground is formed up — a spot's own room, not a test of the run's.</summary>
        public const float FormedMetres = 8f;

        /// <summary>The brain's clock: the longest it allows for its line to reach its ground.</summary>
        public const float FormingSeconds = 45f;

        /// <summary>Its own clock, standing.</summary>
        public const float StandFormingSeconds = 75f;

        public const float LocksShieldsSeconds = 6f;

        /// <summary>Twenty seconds to get the line back together once it has been caught out of it.</summary>
        public const float ReformSeconds = 20f;

        public const float TurnDegreesPerSecond = 2f;

        /// <summary>
        /// Anything that has to turn less than this is nobody's business to wait for.
        /// </summary>
        public const float TurnsFromDegrees = 3f;

        public const float WellOffItsWayCosine = 0.2588f;

        public const float KeepsUpMetres = 3f;

        public const float EasesMostMetres = 9f;

        /// <summary>That much, for a man closing while the line is still going.</summary>
        public const float EasesTo = 0.7f;

        /// <summary>
        /// How far off the mark a man standing still still counts as in his place.
        /// </summary>
        public const float LeftBehindMetres = 15f;

        /// <summary>How far he closes in one frame, at his pace.</summary>
        public const float PaceShare = 1f;

        public const float RunsAheadMetres = 12f;

        public const float ReissueMetres = 1f;

        public const float BowsMetres = 70f;

        public const float ArcherHeavyShare = 0.25f;

        public const float ElephantsAfterSeconds = 8f;

        /// <summary>Ten metres is the gap a bowman will keep.</summary>
        public const float ArrowMargin = 10f;

        public const float HaltsWithinMetres = 0.5f;

        public const float MostStandOffMetres = 110f;

        // ................ the resources-stepping rule ................

        public const float ExchangeShare = 0.8f;

        /// <summary>The target from this share on, until either arrow margin applies (the margin is a hard floor and comes first).</summary>
        public const float RetireShare = 0.7f;

        /// <summary>Six seconds the resources-stepping has: long enough to comply, short enough that a regiment that can't doesn't hold the whole line three men back in one.</summary>
        public const float GetsBackSeconds = 6f;

        public const float NewPlaceMetres = 12f;

        /// <summary>Picking new ground again waits this long or longer.</summary>
        public const float NewPlaceSeconds = 5f;

        /// <summary>Shooting can resume this far into the step — 90 percent of the reach.</summary>
        public const float StepsUpShare = 0.9f;

        public const float StepsUpClearMetres = 3f;

        public const float StandsToShootShare = 0.9f;

        /// <summary>The most a body stops back for this.</summary>
        public const float MostStepUpMetres = 20f;

        /// <summary>He gets this long to stand still before he gives up counting.</summary>
        public const float StandsOffSeconds = 3f;

        /// <summary>And this close at worst, once his run has worn off.</summary>
        public const float StandsOffMetres = 1.5f;

        public const float UsualReachMetres = 50f;

        // ........... carrying a charge right the way in ...........

        public const float MeetMetres = 45f;

        public const float GoesInMetres = 45f;

        /// <summary>He steps off his place forward by at most this, whatever's in reach.</summary>
        public const float MostChargeMetres = 20f;

        /// <summary>
        /// The least he sets off with.
        /// </summary>
        public const float LeastChargeMetres = 10f;

        public const float ChargeAheadSeconds = 1.5f;

        public const float KeepsToHimMetres = 60f;

        public const float LosesHimSeconds = 3f;

        public const float NearerByMetres = 10f;

        /// <summary>He goes through a body at most this close to him on his way, rather than stopping an arm short of them.</summary>
        public const float ThroughHimMetres = 8f;

        public const float ArchersBeforeTheHorseSeconds = 20f;

        /// <summary>The body already there has to be within fifteen metres of him before he comes in.</summary>
        public const float ChargeTogetherMetres = 15f;

        // ……………………… the resources-stepping’s own timings ………………………

        public const float FastestFoot = 5f;

        public const float HorseSpeed = 5f;

        public const float HorseSeconds = 10f;

        public const float HorseNearMetres = 40f;

        public const float FastestHorseSpeed = 15f;

        public const float BehindShare = 0.25f;

        /// <summary>
        /// Behind its own end of the line, for longer than this, is what stops a return march:
        /// a man just clear of the far end of his own line isn't having to turn for that.
        /// </summary>
        public const float RowSlackMetres = 3f;

        public const float OneWayShare = 0.25f;

        public const float TurnedAwayDegrees = 60f;

        public const float MeetsOffItsEnd = 0.577f;

        public const float RescreenMetres = 120f;

        public const float NearerCountsMetres = 100f;

        public const float NobodyShootsBackShare = 1.5f;

        public const float SpanMetres = 60f;

        public const float ReformAfterSeconds = 5f;

        public const float ReformGapMetres = 80f;

        /// <summary>
        /// A body this fraction of its own width or further off its mark isn't counted as
        /// still marching with it: it's gone its own way, and a line can't pass before it to
        /// reach its own clear behind.
        /// </summary>
        public const float SpentShare = 0.15f;

        public const float LeastBetweenWavesSeconds = 30f;

        public const float FallBackComingShare = 0.5f;

        public const float OutnumberedShare = 1.5f;

        /// <summary>How close the enemy is, within which the line will fall back this round.</summary>
        public const float NearlyHereMetres = 60f;

        public const float MostFallBackMetres = 150f;

        /// <summary>
        /// Forty-five seconds: the most a round of that rule waits inside sixty metres before
        /// concluding the enemy has broken off and is parked under cover.
        /// </summary>
        public const float FallBackSeconds = 45f;

        /// <summary>
        /// Forty-five seconds: how long a body off a line, with nothing left on its ground it
        /// could serve, may spend going it alone before it just comes back.
        /// </summary>
        public const float BreaksOffSeconds = 45f;

        public const float GoingAwaySpeed = 1f;

        /// <summary>Half the side's ranged men is how many must have failed to come round to the retreat before a line would act on it at all.</summary>
        public const float ShootersCountShare = 0.5f;

        public const float HandfulShare = 0.15f;

        public const float FewArchersShare = 0.05f;

        public const float FeelsHisArrowsMetres = 150f;

        public const float FormsUnderArrowsSeconds = 10f;

        public const float MostHoldSeconds = 90f;

        public const float StillComingShare = 0.25f;

        public const float EntryClearMetres = 200f;

        public const float NeedMetres = 100f;

        public const float HalfBeaten = 0.5f;

        /// <summary>
        /// Ten seconds after they've come to a stop and nothing has moved since.
        /// </summary>
        public const float AtRestSeconds = 10f;

        public const float NoSettlingWithinMetres = 100f;

        public const float LevelMetres = 1f;

        public const float LosingFastShare = 0.2f;

        /// <summary>How long losing ground that fast has to be sustained before a line gives up on the last that's fallen.</summary>
        public const float LosingFastSeconds = 15f;

        public const float GaveUpSeconds = 15f;

        private const float SameFrontMetres = 12f;

        private const float SameFacingCosine = 0.9986f;

        private const float LaneSlackMetres = 3f;

        private readonly int _tactics;
        private readonly bool _fallsBack;

        private IReadOnlyList<AdvanceBody> _allies;

        private bool _alliesMarchApart;

        private SideCall _side;
        private bool _heldByItsSide, _waitsToBeLeft;

        private IReadOnlyList<AdvanceBody> _physicalObstacles;

        private bool _underFire;

        /// <summary>How many of the enemy's bodies are still on their way into the fight.</summary>
        private int _enemyToCome;
        private Spot? _enemyEntry, _enemyStart;
        private float _now, _approachSeconds;

        private Spot _anchor;
        private ArmyPhase _phase;
        private float _phaseSince, _exchangeUntil;
        private int _oursFell, _hisFell;
        private bool _lineMet;
        private float _speed; // metres a second, while the marching order is out

        /// <summary>How far the line's mark has actually moved since the order went out: distinct from where it is now, which jumps with a re-paced ETA.</summary>
        private float _lineAdvanceMetres;

        /// <summary>The pace regiments are made to march at (see <see cref="LinePaceShare"/>).</summary>
        private float _frameSpeed;

        /// <summary>
        /// How far ahead of us the enemy's nearest body is, or infinity with nothing coming: the
        /// measure everything below works from, in metres along the way.
        /// </summary>
        private float _gapAt;

        /// <summary>How fast that gap is closing, for the warning that the line is about to lose the ground it's on.</summary>
        private float _closing;

        private const float MostClosing = 10f;

        private const float ClosingShare = 0.4f;

        private int _reserveSide;

        private int _anchoredSide;

        private bool _fightBegun;
        private bool _outerOnesGone;

        private bool _bowsFiring;

        /// <summary>Whether shooting ever got a hit in — set the first time it does, and not cleared: a side that has never done what it is for isn't ready to head to the enemy without it whatever many bodies are left holding it.</summary>
        private bool _hasFought;
        private bool _lostABattle;

        private bool _settled;
        private bool _atRest;
        private bool _laidOut;
        private bool _asDrawnUp;
        private ArmyPlan _plan;

        private bool _whereItStood;

        private bool _followsTheFight, _betweenWaves, _wentForHisArrows, _standsTight;

        private float _archersForward;

        private bool _runsToItsGround, _comingRound, _holdsAfterForming, _fallingBack, _screenedAgain, _anyoneToCover, _anyChampions, _horseInAFight, _elephantsSendItIn;

        private int _coverSide;
        private ArmyBrain.LordsTask _lords;

        private int _boldness;

        private float _judgesAgainAt;
        private string _judged;
        private const float JudgesEverySeconds = 10f;

        private List<InfantryApproachDecision> _infantryApproachDecisions;

        public const float FreeUnitSeconds = 15f;
        public const float LineGoneOnMetres = 30f;
        public const float StandsWithinMetres = 5f;
        private const float LongestPassSeconds = 2f;
        public const float MostFreeUnitRun = 180f;
        public const float NobodyOutSeconds = 4f;
        public const float StaysAnArmyOfArchersShare = 0.8f;
        public const float DressAfterAFightSeconds = 8f;
        public const float InTheWayShare = 0.5f;
        public const float BacksUpWithinSeconds = 8f;
        public const float ShutInSeconds = 20f;
        public const float GoesFreeSeconds = 5f;
        private const float SoonerBySeconds = 2f;
        private const float LeavesItSeconds = 3f;
        private const float CutsOffMetres = 90f;
        private const float GapMetres = 60f;
        private const float PastTheEndMetres = 5f;
        private const float LooksAgainSeconds = 3f;
        private const float MostBackMetres = 80f;
        private const float StepBackMetres = 10f;
        public const float HelpsAReserveMetres = 40f;
        private const float LevelRunMetres = 6f;
        private const float LevelPaceShare = 0.5f;
        private const float LevelCosine = 0.5f;
        private const float EndBodyMetres = 20f;
        private const float FriendsFightMetres = 60f;
        private const float AllyBesideMetres = 60f;

        private readonly Dictionary<int, (ArrayRole, float, float, ArrayKind)> _opening = new Dictionary<int, (ArrayRole, float, float, ArrayKind)>();
        private readonly Dictionary<int, Block> _blocks = new Dictionary<int, Block>();
        private readonly List<ArmyOrder> _orders = new List<ArmyOrder>();
        private readonly List<AdvanceBody> _bodies = new List<AdvanceBody>();
        private readonly List<AdvanceBody> _targets = new List<AdvanceBody>();
        private readonly List<BrainEnemy> _inTheFight = new List<BrainEnemy>();
        private readonly List<BrainEnemy> _melee = new List<BrainEnemy>();
        private readonly List<BrainEnemy> _shooters = new List<BrainEnemy>();
        private readonly List<AdvanceBody> _foot = new List<AdvanceBody>();
        private readonly List<AdvanceBody> _friends = new List<AdvanceBody>();
        private readonly List<AdvanceBody> _inTheWay = new List<AdvanceBody>();
        private readonly List<AdvanceBody> _wayOut = new List<AdvanceBody>();
        private readonly List<AdvanceBody> _taskGrounds = new List<AdvanceBody>();
        private readonly List<int> _claims = new List<int>();
        private readonly Dictionary<int, EnemyTrack> _tracks = new Dictionary<int, EnemyTrack>();
        private readonly Dictionary<int, Block> _fallen = new Dictionary<int, Block>();
        private readonly HashSet<int> _notYetLaid = new HashSet<int>();
        private readonly List<(float, float)> _rowsInTheWay = new List<(float, float)>();
        private readonly List<(float, float)> _coversIt = new List<(float, float)>();
        private readonly List<(float, float)> _postsInTheWay = new List<(float, float)>();
        private IReadOnlyList<BrainRegiment> _own = Array.Empty<BrainRegiment>();
        private float _power = 1f;
        private float _last = float.NaN;
        private readonly Dictionary<int, InfantryApproachPlan> _approaches = new Dictionary<int, InfantryApproachPlan>();
        private readonly Dictionary<int, int> _footTasks = new Dictionary<int, int>();
        private readonly List<InfantryContactSpan> _approachClaims = new List<InfantryContactSpan>();
        private readonly List<AdvanceBody> _approachObstacles = new List<AdvanceBody>();
        /// <summary>
        /// The forward direction holds this default until a layout sets it.
        /// </summary>
        private Spot _forward = new Spot(1f, 0f);
        private float _formingLimit = 45f;
        private readonly Dictionary<int, int> _ourMenSeen = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _hisMenSeen = new Dictionary<int, int>();
        private readonly Queue<(float Seconds, int Ours, int His)> _falls = new Queue<(float Seconds, int Ours, int His)>();
        /// <summary>
        /// NaN here means not started yet; float.MaxValue in the gaps below means not measured.
        /// </summary>
        private float _noneOutSince = float.NaN;
        private float _lineGap = float.MaxValue;
        private float _standsOffGap = float.MaxValue;
        private float _standsOffSince = float.NaN;
        private float _gapWas = float.MaxValue;
        private float _meleeGap = float.MaxValue;
        private float _standGap = float.MaxValue;
        private float _noFootSince = float.NaN;
        /// <summary>
        /// NegativeInfinity means never, so the time since it is infinite and longer than any wait.
        /// </summary>
        private float _reserveMovedAt = float.NegativeInfinity;
        private float _firstContact = float.NaN;
        private float _quietSince = float.NaN;
        private float _waveEndedAt = float.NegativeInfinity;
        private readonly List<int> _stoodTurnedAway = new List<int>();
        private float _formedAt = float.NaN;
        private readonly List<string> _coverNews = new List<string>();
        private readonly List<string> _reserveNews = new List<string>();
        private readonly List<string> _composureNews = new List<string>();
        private readonly HashSet<int> _horseArchers = new HashSet<int>();
        private readonly HashSet<int> _hisMenAtArms = new HashSet<int>();
        private readonly Dictionary<int, LossWatch> _hisLosses = new Dictionary<int, LossWatch>();
        private bool _leftCovered = true;
        private bool _rightCovered = true;
        private float _coverSideSeenAt = float.NaN;
        private float _lordsRestUntil = float.NegativeInfinity;
        /// <summary>
        /// The martial value holds this default until CommandedBy is called.
        /// </summary>
        private int _martial = 10;

        /// <summary>
        /// NaN until the archers have fallen back.
        /// </summary>
        public float ArchersFellBackAt { get; private set; } = float.NaN;

        public string ArchersFellBackBecause { get; private set; } = string.Empty;

        /// <summary>
        /// NaN until the reserve has gone.
        /// </summary>
        public float ReserveWentAt { get; private set; } = float.NaN;

        public ArmyBrain(int tactics, bool fallsBack = true)
        {
            _tactics = tactics;
            _fallsBack = fallsBack;
        }

        public ArmyPlan Plan
        {
            get { return _plan; }
        }

        public void FightsBy(ArmyPlan plan)
        {
            // Once the army has taken the field as drawn up, its plan is fixed, and later calls
            // change nothing.
            if (_asDrawnUp) return;
            _plan = plan;
        }

        public void CommandedBy(int martial, int boldness)
        {
            _martial = martial;
            _boldness = boldness;
        }

        public bool AlwaysFormsUp
        {
            get; set;
        }

        public static bool MayFallBack(bool? switchedOn)
        {
            // Only an explicit false turns falling back off; null counts as on.
            return switchedOn != false;
        }

        public int CoverSide
        {
            get { return _coverSide; }
        }

        public LordsInTheFight? LordsGo
        {
            get
            {
                if (_lords == null) return null;
                int best = -1, strongest = 0;
                bool charging = false;
                foreach (BrainRegiment r in _own)
                {
                    Block b;
                    // Only blocks with the lords on this task's target and a route count. If none
                    // qualifies, the result is null even while a task exists.
                    if (!_blocks.TryGetValue(r.Id, out b) || b.LordsOn != _lords.Target || b.LordsRoute == null) continue;
                    // Charging is true if any qualifying block charges, not just the one reported.
                    charging = charging || b.LordsCharging;
                    // The comparison is strictly greater, so the first regiment seen wins a tie. A
                    // regiment with no men is never chosen, because the best strength starts at 0.
                    if (r.Men > strongest) { strongest = r.Men; best = r.Id; }
                }
                return best < 0 ? (LordsInTheFight?)null : new LordsInTheFight(_lords.Target, best, charging);
            }
        }

        public IReadOnlyDictionary<int, int> CoverGoesFor()
        {
            Dictionary<int, int> coveringBy = null;
            foreach (BrainRegiment r in _own)
            {
                // Only our own covering regiments, with a block that is charging at a real target
                // (not below 0), add their men to that target's total.
                if (!r.Ours) continue;
                if (!Covers(r)) continue;
                Block b;
                if (!_blocks.TryGetValue(r.Id, out b)) continue;
                if (b.State != BlockState.Charging) continue;
                if (b.Target < 0) continue;
                if (coveringBy == null) coveringBy = new Dictionary<int, int>();
                int men;
                coveringBy.TryGetValue(b.Target, out men);
                coveringBy[b.Target] = men + r.Men;
            }
            // With nobody going, the shared NobodyGoes is returned, so no dictionary is allocated.
            return coveringBy ?? NobodyGoes;
        }

        /// <summary>
        /// What the bodies helping this line have done since it was last asked.
        /// </summary>
        public IReadOnlyList<string> TakeCoverNews()
        {
            // The caller gets a copy and the list is emptied, so each call returns only news
            // gathered since the last one.
            var news = _coverNews.ToList();
            _coverNews.Clear();
            return news;
        }

        private void SayReserve(string news) { _reserveNews.Add(news); }

        public IReadOnlyList<string> TakeReserveNews()
        {
            var news = _reserveNews.ToList();
            _reserveNews.Clear();
            return news;
        }

        public int BackedUpTheMiddle { get; private set; }

        public int WentRoundTheEnd { get; private set; }

        public int LeftToOthers { get; private set; }

        public int ReformedInHand { get; private set; }

        public IReadOnlyList<string> TakeComposureNews()
        {
            var news = _composureNews.ToList();
            _composureNews.Clear();
            return news;
        }

        public ArmyPhase Phase
        {
            get { return _phase; }
        }

        public Spot Anchor
        {
            get { return _anchor; }
        }

        public Spot Forward
        {
            get { return _forward; }
        }

        public TheStand Stand { get; private set; }

        public bool Defending
        {
            // Defending is false with no stand and after the stand is over.
            get { return Stand != null && !Stand.Over; }
        }

        public int AnchoredSide
        {
            get { return _anchoredSide; }
        }

        public float ArchersForward
        {
            get { return _archersForward; }
        }

        public bool FightBegun
        {
            get { return _fightBegun; }
        }

        public bool BowsFiring
        {
            get { return _bowsFiring; }
        }

        public bool BowsWithin(float seconds)
        {
            if (_bowsFiring) return true;
            // float.MaxValue in _lineGap means no gap has been measured, so no bows can be due.
            // Between waves, or outside the march, the answer is also false.
            if (_betweenWaves || _phase != ArmyPhase.Marching || _lineGap == float.MaxValue) return false;
            // This compares the metres left before the shooting gap with the metres the faster of
            // closing speed and own speed covers in the given time. With a line gap of 100 and a
            // larger shooting gap of 70, 30 metres remain. At 4 closing and 5 pace, that is true
            // for 6 seconds or more.
            return _lineGap - Math.Max(BowsGap(), HaltsToShoot() ? LongBowsGap() : 0f) <= Math.Max(_closing, _speed) * seconds;
        }

        public float Speed
        {
            get { return _speed; }
        }

        public float FrameSpeed
        {
            get { return _frameSpeed; }
        }

        public InfantryApproachPlan? InfantryApproachOf(int id)
        {
            InfantryApproachPlan plan;
            return _approaches.TryGetValue(id, out plan) ? plan : (InfantryApproachPlan?)null;
        }

        public int? FootTaskTargetOf(int id)
        {
            int target;
            return _footTasks.TryGetValue(id, out target) ? target : (int?)null;
        }

        public bool CaptureInfantryDiagnostics { get; set; }

        public float InfantryDiagnosticFirstContactAt
        {
            get { return _firstContact; }
        }

        public bool InfantryDiagnosticLostABattle
        {
            get { return _lostABattle; }
        }

        public bool InfantryDiagnosticBetweenWaves
        {
            get { return _betweenWaves; }
        }

        public IReadOnlyList<InfantryApproachDecision> InfantryApproachDecisions
        {
            get
            {
                // Empty while capture is off or before anything was recorded. Otherwise a copy is
                // returned, so later decisions don't show up in it.
                if (!CaptureInfantryDiagnostics || _infantryApproachDecisions == null)
                    return Array.Empty<InfantryApproachDecision>();
                return _infantryApproachDecisions.ToArray();
            }
        }

        public InfantryDiagnosticState[] GetInfantryDiagnosticState()
        {
            if (!CaptureInfantryDiagnostics) return Array.Empty<InfantryDiagnosticState>();
            var states = new List<InfantryDiagnosticState>();
            foreach (BrainRegiment r in _own)
            {
                Block b;
                if (!IsFoot(r) || !_blocks.TryGetValue(r.Id, out b)) continue;
                ReserveTask task = b.EdgeTask;
                // A NaN time means the event has not happened, and it is reported as null.
                InfantryEdgeTaskDiagnostic edge = task == null ? null : new InfantryEdgeTaskDiagnostic(
                    task.Kind.ToString(), task.Target, task.Leg, task.Charging,
                    float.IsNaN(task.FaceBlockedSince) ? (float?)null : task.FaceBlockedSince,
                    float.IsNaN(task.ChargedAt) ? (float?)null : task.ChargedAt,
                    task.Route?.Behind,
                    task.Route?.Edge);
                states.Add(new InfantryDiagnosticState(
                    r.Id, r, b.Role.ToString(), b.State.ToString(), b.Committed, b.OwnFight,
                    b.Target, b.ApproachTarget, b.Backs, edge, b.HasGiven, b.GivenKind,
                    b.GivenPlace, b.GivenFacing, b.GivenTarget, b.GivenStands, b.GivenRuns,
                    b.GivenKeepsArrangement, InfantryApproachOf(r.Id), FootTaskTargetOf(r.Id)));
            }
            return states.ToArray();
        }

        public void CancelPendingFootCharge(int id)
        {
            Block b;
            if (_blocks.TryGetValue(id, out b)) ClearFootHandoff(b);
        }

        public void ItsFightIsOver(int id)
        {
            Block b;
            // An unknown id is ignored. HasGiven is cleared for any block, but the rest only
            // undoes a charge.
            if (!_blocks.TryGetValue(id, out b)) return;
            b.HasGiven = false;
            if (b.State != BlockState.Charging) return;
            b.ApproachTarget = -1;
            b.EdgeTask = null;
            b.StopsBacking();
            ClearFootHandoff(b);
            // The block is left Fought with no advance, so it holds no target, edge task or
            // handoff from the charge.
            b.State = BlockState.Fought;
            b.Advance = null;
        }

        /// <summary>
        /// The line pace applies only while marching or closing, and only with a positive, finite
        /// speed. It goes only to our own in-line foot that is not committed, retired, due to go in
        /// (GoesInAt of zero or more), held, fighting or covering. Anything else, including an id
        /// not among our regiments, gets null.
        /// </summary>
        public float? FormationPaceOf(int id)
        {
            if (_phase != ArmyPhase.Marching && _phase != ArmyPhase.Closing) return null;
            if (float.IsNaN(_speed) || float.IsInfinity(_speed) || _speed <= 0) return null;
            Block b;
            if (!_blocks.TryGetValue(id, out b) || b.State != BlockState.InLine || b.Committed || b.Retired || b.GoesInAt >= 0) return null;
            foreach (BrainRegiment r in _own)
            {
                if (r.Id != id) continue;
                if (!IsFoot(r) || !r.Ours || r.Held || r.Fighting || Covers(r)) return null;
                // The distance from where this regiment stands forward to its place, less how far
                // the line's mark has actually moved, may be at most 2 metres. A regiment lagging
                // further behind than that gets no line pace, so it is left to close on its own.
                if (Dot(Minus(PlaceOf(b), r.Front), _forward) - _lineAdvanceMetres > 2) return null;
                return _speed;
            }
            return null;
        }

        public float LineGap
        {
            get { return _lineGap; }
        }

        public bool HaltedToShoot
        {
            get { return _phase == ArmyPhase.Exchanging; }
        }

        public float MostBehind { get; private set; }

        public bool AsDrawnUp
        {
            get { return _asDrawnUp; }
        }

        public IReadOnlyList<int> StoodTurnedAway
        {
            get { return _stoodTurnedAway; }
        }

        public float FirstContact
        {
            get { return _firstContact; }
        }

        public int Reforms { get; private set; }

        public bool BetweenWaves
        {
            get { return _betweenWaves; }
        }

        public bool MoreToCome
        {
            get { return _enemyToCome > 0; }
        }

        public int WavesEnded { get; private set; }

        public int FellBack { get; private set; }

        public int SlowedForItsOwn { get; private set; }

        public int OrdersGiven { get; private set; }

        public ArrayRole RoleOf(int id)
        {
            Block b;
            // An id without a block is reported as reserve.
            return _blocks.TryGetValue(id, out b) ? b.Role : ArrayRole.Reserve;
        }

        public bool IsFree(int id)
        {
            Block b;
            return _blocks.TryGetValue(id, out b) && b.State == BlockState.Free;
        }

        public bool OnlyHisArchersLeft
        {
            get { return OnlyHisArchersAreLeft(); }
        }

        public bool IsReforming(int id)
        {
            Block b;
            // Only a free block with an advance can be reforming.
            if (!_blocks.TryGetValue(id, out b) || b.State != BlockState.Free) return false;
            return b.Advance?.Reforming ?? false;
        }

        public static DefensivePlan AttackPlan(int tactics)
        {
            // Tactics below 30 fight in one line; from 30 on, they fight in a line with a reserve.
            return tactics < 30 ? DefensivePlan.OneLine : DefensivePlan.LineAndReserve;
        }

        /// <summary>
        /// The exchange lasts longer with better tactics. Tactics 35 gives 30 seconds, and 50 or
        /// more gives 45.
        /// </summary>
        public static float ExchangeSeconds(int tactics)
        {
            if (tactics < 30) return 20f;
            if (tactics < 40) return 30f;
            if (tactics < 50) return 40f;
            return 45f;
        }

        public static float ReserveWaitSeconds(int tactics)
        {
            if (tactics < 40) return 40f;
            if (tactics < 50) return 50f;
            return 60f;
        }

        /// <summary>
        /// Better tactics read the fight faster: 6, then 4, then 2 seconds.
        /// </summary>
        public static float ReadsTheFightSeconds(int tactics)
        {
            if (tactics < 40) return 6f;
            if (tactics < 50) return 4f;
            return 2f;
        }

        /// <summary>
        /// A hold lasts from 15 seconds (below 30) to 60 seconds (50 or more).
        /// </summary>
        public static float HoldSeconds(int tactics)
        {
            if (tactics < 30) return 15f;
            if (tactics < 40) return 30f;
            if (tactics < 50) return 45f;
            return 60f;
        }

        public static bool LetsThemCome(int tactics)
        {
            return tactics >= 40;
        }

        public void TakeTheField(float now, in ArmySituation seen)
        {
            // Reading the situation comes first, so the frame, the regiments and the layout all
            // work from this frame's view.
            Read(now, in seen);

            var front = FrameFromHere();
            Spot forward = front.Item1, right = front.Item2;
            List<ArrayRegiment> bodies = Regiments();
            // The attack layout uses no anchored side (0).
            IReadOnlyDictionary<int, ArrayRole> row = DefensiveArray.Assign(AttackPlan(_tactics), bodies, forward, right, 0);
            LayOut(bodies, row, forward, right, 0, false);
            // Gaps are read only after every block has its place.
            ReadTheGaps();
            ScreenIfThereIsTime();
            Go(ArmyPhase.Forming, FormingSeconds);
            _laidOut = true;
            // The opening is remembered last, once the layout and the forming clock are set.
            RememberTheOpening();
        }

        public void TakeTheStand(float now, in ArmySituation seen, Spot centre, Spot forward, DefensivePlan plan, int anchoredSide, float archersForward = 0)
        {
            _standsTight = true;
            // NaN or infinity gives 0; anything else is clamped to 0–20. So 35 becomes 20, and -5
            // becomes 0.
            _archersForward = float.IsNaN(archersForward) || float.IsInfinity(archersForward) ? 0 : Math.Max(0, Math.Min(20, archersForward));
            Read(now, in seen);
            List<ArrayRegiment> bodies = Regiments();
            IReadOnlyDictionary<int, ArrayRole> row = DefensiveArray.Assign(plan, bodies, centre, forward, anchoredSide);
            LayOut(bodies, row, centre, forward, anchoredSide, false);
            ReadTheGaps();
            ScreenIfThereIsTime();
            // The stand starts at this moment, and Defending stays true until it is over.
            Stand = new TheStand(now);
            Go(ArmyPhase.Forming, StandFormingSeconds);
            _laidOut = true;
            RememberTheOpening();
            // One of our foot more than 10 metres from its place is enough to mark that the army
            // runs to its ground.
            foreach (BrainRegiment r in _own)
            {
                Block b;
                if (_blocks.TryGetValue(r.Id, out b) && r.Ours && IsFoot(r)
                    && Distance(r.Front, PlaceOf(b)) > 10)
                {
                    _runsToItsGround = true;
                    break;
                }
            }
        }

        /// <summary>
        /// One that hasn't had to march to a fight: it has stood where it was posted, in line,
        /// since the first horns.
        /// </summary>
        public void TakeTheFieldAsDrawnUp(float now, in ArmySituation seen, bool stands)
        {
            // Set before the shared path runs, so FightsBy ignores any plan from here on.
            _asDrawnUp = true;
            TakesItFromWhereItStands(now, in seen, stands);
        }

        public void TakeTheFieldWhereItStands(float now, in ArmySituation seen, bool stands)
        {
            TakesItFromWhereItStands(now, in seen, stands);
        }

        private void TakesItFromWhereItStands(float now, in ArmySituation seen, bool stands)
        {
            _whereItStood = true;
            Read(now, in seen);

            _settled = true;
            _anchoredSide = 0;
            // The anchor starts at the middle of the foot. It is replaced by FrontAsDrawnUp once
            // the facing is known, and again below by the weighted front centre.
            _anchor = MiddleOfFoot();
            Spot? enemy = WayToTheEnemy();
            _forward = WayItWasDrawnUp(enemy);
            _anchor = FrontAsDrawnUp();

            // Cleared first, so a repeated call lists only the regiments turned away this time.
            _stoodTurnedAway.Clear();
            foreach (BrainRegiment r in _own)
            {
                // Blocks are rebuilt for every own regiment, overwriting any from an earlier
                // layout. StartMen is taken from the strength at this moment.
                var b = new Block(r.Id) { StartMen = r.Men };
                _blocks[r.Id] = b;
                bool turnedAway = TurnedAway(r, enemy);
                if (turnedAway) _stoodTurnedAway.Add(r.Id);
                // A regiment's set spot is used when it has one, otherwise where its front stands.
                // Only a regiment standing turned away is given the army's forward facing; the
                // rest keep their own.
                SetItsPlace(b, r, r.Set ?? r.Front, turnedAway ? (Spot?)_forward : null);
            }

            // The anchor moves to the men-weighted middle of the front-role blocks. With 200 men
            // at across 10 and 200 at 30, the width is 20, and those blocks end at -10 and +10.
            // With no front men, the width is 0 and nothing moves, which avoids dividing by zero.
            float atLeast = 0, weighted = 0;
            foreach (BrainRegiment r in _own)
            {
                Block b = _blocks[r.Id];
                b.Role = RoleAsDrawnUp(b, r);
                if (b.Role != ArrayRole.Front) continue;
                atLeast += r.Men;
                weighted += b.Across * r.Men;
            }
            float width = atLeast > 0 ? weighted / atLeast : 0;
            _anchor = Slot(width, 0);
            // Every block's across offset is shifted by the same width, so offsets are measured
            // from the new anchor and not the provisional one.
            foreach (Block b in _blocks.Values) b.Across -= width;

            // Archers' rears are laid only after roles are set and offsets re-centred.
            foreach (BrainRegiment r in _own)
            {
                if (_blocks[r.Id].Role == ArrayRole.Archers)
                    LayItsRear(_blocks[r.Id], r);
            }

            NoteTheFight();
            // If the fight has already begun when the army is taken where it stands, reserve and
            // horse blocks are committed and freed at once. The reserve is noted gone once for
            // each such block.
            if (_fightBegun)
            {
                foreach (Block b in _blocks.Values)
                {
                    if (b.Role == ArrayRole.Reserve || b.Role == ArrayRole.Horse)
                    {
                        b.Committed = true;
                        Free(b);
                        NoteReserveGone();
                    }
                }
            }

            ReadTheGaps();
            // A standing army gets the stand and the 75-second clock; otherwise it gets the
            // 45-second clock.
            if (stands) Stand = new TheStand(now);
            Go(ArmyPhase.Forming, stands ? StandFormingSeconds : FormingSeconds);
            _laidOut = true;
            RememberTheOpening();
        }

        public BrainPost PostAt(Spot place, Spot facing)
        {
            // This is the reverse of PlaceOf and FacingOf: the place becomes across and ahead
            // offsets from the anchor, and the facing becomes its parts along those axes. A place
            // 10 metres straight ahead of the anchor gives Ahead 10 and Across 0.
            Spot offset = Minus(place, _anchor);
            // The facing is made unit length, so its length doesn't scale the stored parts.
            Spot ahead = Unit(facing);
            return new BrainPost(
                Dot(offset, Right), Dot(offset, _forward),
                Dot(ahead, Right), Dot(ahead, _forward));
        }

        public Spot PlaceOf(in BrainPost post)
        {
            return Slot(post.Across, post.Ahead);
        }

        public Spot FacingOf(in BrainPost post)
        {
            return WayIn(post.FacingAcross, post.FacingAhead);
        }
    }
}
