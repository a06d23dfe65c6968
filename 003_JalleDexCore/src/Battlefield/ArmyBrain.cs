/*
 * Holds the army-wide state of one army brain and answers questions about it: fixed tuning
 * constants, one Block record per own regiment kept in _blocks by regiment id, the current list of
 * own regiments in _own, the phase, speed and gap readings, and several queues of text news. Most
 * public members read this state. They walk _own, look each regiment up in _blocks, and total or
 * pick the matching ones. The Take* methods drain the news queues, so each item reaches a caller
 * once. Only FightsBy, CommandedBy, CancelPendingFootCharge and ItsFightIsOver change state, and
 * ItsFightIsOver is the one that moves a charging block into the Fought state.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain : IArmyBrain
    {
        public const float LinePaceShare = 0.88f;
        public const float FormedMetres = 8f;
        public const float FormingSeconds = 45f;
        public const float StandFormingSeconds = 75f;
        public const float LocksShieldsSeconds = 6f;
        public const float ReformSeconds = 20f;
        public const float TurnDegreesPerSecond = 2f;
        public const float TurnsFromDegrees = 3f;
        public const float WellOffItsWayCosine = 0.2588f;
        public const float KeepsUpMetres = 3f;
        public const float EasesMostMetres = 9f;
        public const float EasesTo = 0.7f;
        public const float FreeUnitSeconds = 15f;
        public const float SecondLineStandsSeconds = 30f;
        public const float LeftBehindMetres = 15f;
        public const float LineGoneOnMetres = 30f;
        public const float StandsWithinMetres = 5f;
        private const float LongestPassSeconds = 2f;
        public const float MostFreeUnitRun = 180f;
        public const float PaceShare = 1f;
        public const float LastOfHimShare = 0.2f;
        public const int FewestForATask = 10;
        public const float RunsAheadMetres = 12f;
        public const float NobodyOutSeconds = 4f;
        public const float ReissueMetres = 1f;
        public const float StaysAnArmyOfArchersShare = 0.8f;
        public const float BowsMetres = 70f;
        public const int FewestRanksFormingUp = 4;
        public const float ArcherRowsGapMetres = 6f;
        private const float RowsSlackMetres = 1f;
        public const int LeastRanksRoundTheEnd = 8;
        public const float ArcherHeavyShare = 0.25f;
        public const int MostRanksOfAReserve = 6;
        public const float TurnsUnderShare = 0.5f;
        public const float ElephantsAfterSeconds = 8f;
        public const float ShootingShare = 0.2f;
        public const float ArrowMargin = 10f;
        private const float InReachStepMetres = 2f;
        public const float HaltsWithinMetres = 0.5f;
        public const float DressAfterAFightSeconds = 8f;
        public const float MostStandOffMetres = 110f;
        public const float ExchangeShare = 0.8f;
        public const float RetireShare = 0.7f;
        public const float GetsBackSeconds = 6f;
        public const float NewPlaceMetres = 12f;
        public const float NewPlaceSeconds = 5f;
        public const float StepsUpShare = 0.9f;
        public const float StepsUpClearMetres = 3f;
        public const float StandsToShootShare = 0.9f;
        public const float MostStepUpMetres = 20f;
        public const float StandsOffSeconds = 3f;
        public const float StandsOffMetres = 1.5f;
        public const float InTheWayShare = 0.5f;
        public const float KeepsTheLineMetres = 12f;
        public const float UsualReachMetres = 50f;
        public const float MeetMetres = 45f;
        public const float GoesInMetres = 45f;
        public const float BacksUpWithinSeconds = 8f;
        public const float MostChargeMetres = 20f;
        public const float LeastChargeMetres = 10f;
        public const float ChargeAheadSeconds = 1.5f;
        public const float ShutInSeconds = 20f;
        public const float GoesFreeSeconds = 5f;
        public const float KeepsToHimMetres = 60f;
        public const float LosesHimSeconds = 3f;
        public const float NearerByMetres = 10f;
        private const float SoonerBySeconds = 2f;
        public const float ThroughHimMetres = 8f;
        private const float LeavesItSeconds = 3f;
        private const float CutsOffMetres = 90f;
        public const float ArchersBeforeTheHorseSeconds = 20f;
        private const float GapMetres = 60f;
        public const float ChargeTogetherMetres = 15f;
        public const float FastestFoot = 5f;
        public const float HorseSpeed = 5f;
        public const float HorseSeconds = 10f;
        public const float HorseNearMetres = 40f;
        public const float FastestHorseSpeed = 15f;
        private const float PastTheEndMetres = 5f;
        public const float BehindShare = 0.25f;
        public const float RowSlackMetres = 3f;
        public const float OneWayShare = 0.25f;
        public const float TurnedAwayDegrees = 60f;
        private const float NarrowestWayInShare = 0.33333334f;
        private const float NarrowestWayInMetres = 10f;
        private const int WayInTries = 4;
        public const float MeetsOffItsEnd = 0.577f;
        public const float RescreenMetres = 120f;
        public const float NearerCountsMetres = 100f;
        public const float NobodyShootsBackShare = 1.5f;
        public const float SpanMetres = 60f;
        public const float ReformAfterSeconds = 5f;
        public const float ReformGapMetres = 80f;
        private const float LooksAgainSeconds = 3f;
        public const float SpentShare = 0.15f;
        public const float LeastBetweenWavesSeconds = 30f;
        private const float MostBackMetres = 80f;
        public const float FallBackComingShare = 0.5f;
        private const float StepBackMetres = 10f;
        public const float OutnumberedShare = 1.5f;
        public const float NearlyHereMetres = 60f;
        public const float MostFallBackMetres = 150f;
        public const float FallBackSeconds = 45f;
        public const float BreaksOffSeconds = 45f;
        public const float GoingAwaySpeed = 1f;
        public const float ShootersCountShare = 0.5f;
        public const float HandfulShare = 0.15f;
        public const float FewArchersShare = 0.05f;
        public const float FeelsHisArrowsMetres = 150f;
        public const float FormsUnderArrowsSeconds = 10f;
        public const float MostHoldSeconds = 90f;
        public const float StillComingShare = 0.25f;
        public const float EntryClearMetres = 200f;
        public const float NeedMetres = 100f;
        public const float HelpsAReserveMetres = 40f;
        public const float HalfBeaten = 0.5f;
        private const float LevelRunMetres = 6f;
        private const float LevelPaceShare = 0.5f;
        private const float LevelCosine = 0.5f;
        private const float EndBodyMetres = 20f;
        private const float FriendsFightMetres = 60f;
        private const float AllyBesideMetres = 60f;
        public const float WideOfTheFightMetres = 15f;
        public const float AtRestSeconds = 10f;
        public const float StoppedMetres = 3f;
        public const float StoppedSeconds = 8f;
        public const float NoSettlingWithinMetres = 100f;
        public const float LevelMetres = 1f;
        public const float LosingFastShare = 0.2f;
        public const float LosingFastSeconds = 15f;
        public const float GaveUpSeconds = 15f;
        /// <summary>
        /// Starts as NaN, so a reader can tell with float.IsNaN whether a time has been recorded
        /// yet; ReserveWentAt below works the same way.
        /// </summary>
        public float ArchersFellBackAt { get; private set; } = float.NaN;
        public string ArchersFellBackBecause { get; private set; } = string.Empty;
        public float ReserveWentAt { get; private set; } = float.NaN;
        public const float GeneralsMetres = 3f;
        public const float LordsBehindTheRowsMetres = 7.5f;
        public const float SentBehindTheRowsMetres = 5.25f;
        public const float ArchersRunFromMetres = 20f;
        private const float SameFrontMetres = 12f;
        private const float SameFacingCosine = 0.9986f;
        private const float LaneSlackMetres = 3f;
        private const float MostClosing = 10f;
        private const float ClosingShare = 0.4f;
        private const float JudgesEverySeconds = 10f;

        private readonly int _tactics;
        private readonly bool _fallsBack;
        private bool _keepsAnEarlierShape;
        private IReadOnlyDictionary<int, (float, float)> _formedUpIn;
        private IReadOnlyList<AdvanceBody> _allies;
        private bool _alliesMarchApart;
        private SideCall _side;
        private bool _heldByItsSide;
        private bool _waitsToBeLeft;
        private IReadOnlyList<AdvanceBody> _physicalObstacles;
        private Func<Spot, Spot, bool> _groundClear;
        private Func<Spot, bool> _canStand;
        private Func<int, Spot, bool> _canReach;
        private bool _underFire;
        private int _enemyToCome;
        private Spot? _enemyEntry;
        private Spot? _enemyStart;
        private float _now;
        private float _approachSeconds;
        private Spot _anchor;
        private ArmyPhase _phase;
        private float _phaseSince;
        private float _exchangeUntil;
        private int _oursFell;
        private int _hisFell;
        private bool _lineMet;
        private float _speed;
        private float _lineAdvanceMetres;
        private float _frameSpeed;
        private float _gapAt;
        private float _closing;
        private int _reserveSide;
        private int _anchoredSide;
        private bool _fightBegun;
        private bool _bowsFiring;
        private bool _hasFought;
        private bool _lostABattle;
        private bool _settled;
        private bool _atRest;
        private bool _laidOut;
        private bool _asDrawnUp;
        private ArmyPlan _plan;
        private bool _whereItStood;
        private bool _followsTheFight;
        private bool _betweenWaves;
        private bool _wentForHisArrows;
        private bool _standsTight;
        private float _archersForward;
        private bool _runsToItsGround;
        private bool _comingRound;
        private bool _holdsAfterForming;
        private bool _fallingBack;
        private bool _screenedAgain;
        private bool _anyoneToCover;
        private bool _anyChampions;
        private bool _horseInAFight;
        private bool _elephantsSendItIn;
        private int _coverSide;
        private LordsTask _lords;
        private int _boldness;
        private float _judgesAgainAt;
        private string _judged;
        private readonly Dictionary<int, (ArrayRole Role, float Across, float Ahead, ArrayKind Kind)> _opening = new Dictionary<int, (ArrayRole, float, float, ArrayKind)>();
        private readonly Dictionary<int, (float RideBy, float Deep, int Men)> _openingFrontage = new Dictionary<int, (float, float, int)>();
        private readonly Dictionary<int, (float Across, float Ahead)> _openingPosts = new Dictionary<int, (float, float)>();
        /// <summary>
        /// Maps a regiment id to its Block. Every per-regiment query in this class looks the id up
        /// with TryGetValue and treats a missing entry as no answer: it returns false or null, or
        /// skips that regiment.
        /// </summary>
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
        private readonly List<(float Chord, float Depth)> _rowsInTheWay = new List<(float, float)>();
        private readonly List<(float Chord, float Run)> _coversIt = new List<(float, float)>();
        private readonly List<(float Chord, float Depth)> _postsInTheWay = new List<(float, float)>();
        private readonly HashSet<int> _archersBehind = new HashSet<int>();
        /// <summary>
        /// Starts empty. Until it is replaced, every loop over it yields nothing: LordsGo is null,
        /// CoverGoesFor returns NobodyGoes, LineBlocks returns an empty array, and
        /// HoldsBehindTheRows is false.
        /// </summary>
        private IReadOnlyList<BrainRegiment> _own = Array.Empty<BrainRegiment>();
        private float _power = 1f;
        private float _last = float.NaN;
        private readonly Dictionary<int, InfantryApproachPlan> _approaches = new Dictionary<int, InfantryApproachPlan>();
        private readonly Dictionary<int, int> _footTasks = new Dictionary<int, int>();
        private readonly List<InfantryContactSpan> _approachClaims = new List<InfantryContactSpan>();
        private readonly List<AdvanceBody> _approachObstacles = new List<AdvanceBody>();
        private Spot _forward = new Spot(1f, 0f);
        private float _formingLimit = FormingSeconds;
        private readonly Dictionary<int, int> _ourMenSeen = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _hisMenSeen = new Dictionary<int, int>();
        private readonly Queue<(float At, int Ours, int His)> _falls = new Queue<(float, int, int)>();
        /// <summary>
        /// Times that start as NaN have not been set yet. NaN compares false with every number, so
        /// code reading them must test float.IsNaN rather than compare.
        /// </summary>
        private float _noneOutSince = float.NaN;
        /// <summary>
        /// float.MaxValue is the no-reading value here; BowsWithin returns false while _lineGap
        /// still equals it.
        /// </summary>
        private float _lineGap = float.MaxValue;
        private float _standsOffGap = float.MaxValue;
        private float _standsOffSince = float.NaN;
        private float _gapWas = float.MaxValue;
        private float _meleeGap = float.MaxValue;
        private float _standGap = float.MaxValue;
        private float _noFootSince = float.NaN;
        /// <summary>
        /// NegativeInfinity makes now minus this value infinite, so any elapsed-time comparison
        /// against it counts as long past from the start.
        /// </summary>
        private float _reserveMovedAt = float.NegativeInfinity;
        private float _firstContact = float.NaN;
        private float _ownFightBegan = float.NaN;
        private float _quietSince = float.NaN;
        private float _waveEndedAt = float.NegativeInfinity;
        private readonly List<int> _stoodTurnedAway = new List<int>();
        private float _formedAt = float.NaN;
        private readonly List<string> _coverNews = new List<string>();
        private readonly List<string> _reserveNews = new List<string>();
        private readonly List<string> _archerNews = new List<string>();
        private readonly List<string> _formingNews = new List<string>();
        private long _rowKey = long.MinValue;
        private readonly List<string> _composureNews = new List<string>();
        private readonly HashSet<int> _horseArchers = new HashSet<int>();
        private readonly HashSet<int> _hisMenAtArms = new HashSet<int>();
        private readonly Dictionary<int, LossWatch> _hisLosses = new Dictionary<int, LossWatch>();
        private readonly Dictionary<int, int> _hisMost = new Dictionary<int, int>();
        private readonly Dictionary<int, float> _hisPower = new Dictionary<int, float>();
        private readonly Dictionary<int, (Spot Spot, float At)> _hisSeen = new Dictionary<int, (Spot, float)>();
        private readonly Dictionary<int, Spot> _hisMotion = new Dictionary<int, Spot>();
        private readonly HashSet<int> _lordsSaidNo = new HashSet<int>();
        private readonly HashSet<(int RegimentId, int Target)> _flankSaidNo = new HashSet<(int, int)>();
        private string _flankOdds = string.Empty;
        private bool _leftCovered = true;
        private bool _rightCovered = true;
        private float _coverSideSeenAt = float.NaN;
        private float _lordsRestUntil = float.NegativeInfinity;
        private int _martial = 10;
        private readonly Block _generalsClear = new Block(-1);
        private float _generalsPace = float.NaN;
        private Spot? _generalsHold;
        private Spot _generalsHoldWas;
        private float _generalsHoldSeenAt = float.NaN;
        private readonly List<AdvanceBody> _keptClearOf = new List<AdvanceBody>();
        private readonly List<int> _keptClearIds = new List<int>();
        private readonly List<AdvanceBody> _holding = new List<AdvanceBody>();
        private readonly List<AdvanceBody> _bodiesBefore = new List<AdvanceBody>();
        private float _bodiesBeforeAt = float.NaN;
        private readonly Dictionary<int, int> _heldBefore = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _onBefore = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _fightOursSeen = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _fightHisSeen = new Dictionary<int, int>();
        private float _fightCountedFrom = float.NaN;

        /// <summary>
        /// Stores only the tactics value and the fall-back switch; fallsBack defaults to true.
        /// Every other field takes its initializer, so _martial is 10 and _boldness is 0 until
        /// CommandedBy is called.
        /// </summary>
        public ArmyBrain(int tactics, bool fallsBack = true)
        {
            _tactics = tactics;
            _fallsBack = fallsBack;
        }

        public ArmyPlan Plan => _plan;

        /// <summary>
        /// The plan is taken only while _asDrawnUp is false. Once that flag is set, later calls are
        /// ignored and Plan keeps the earlier value.
        /// </summary>
        public void FightsBy(ArmyPlan plan)
        {
            if (!_asDrawnUp)
                _plan = plan;
        }

        /// <summary>
        /// Overwrites both values on every call; nothing here checks their range.
        /// </summary>
        public void CommandedBy(int martial, int boldness)
        {
            _martial = martial;
            _boldness = boldness;
        }

        public bool AlwaysFormsUp { get; set; }

        /// <summary>
        /// Only an explicit false switches falling back off; null counts the same as true.
        /// </summary>
        public static bool MayFallBack(bool? switchedOn) => switchedOn != false;

        public int CoverSide => _coverSide;

        /// <summary>
        /// Returns null when there is no lords task, or when no own regiment with more than zero
        /// men is on it. Otherwise it names the task target, the largest regiment on it as leader,
        /// and whether any of those blocks is charging.
        /// </summary>
        public LordsInTheFight? LordsGo
        {
            get
            {
                LordsTask task = _lords;
                if (task == null)
                    return null;

                int leader = -1;
                int most = 0;
                bool charging = false;

                foreach (BrainRegiment men in _own)
                {
                    // A regiment counts only if its block is on this task's target and already has
                    // a LordsRoute; without a route it neither leads nor adds to charging.
                    if (!_blocks.TryGetValue(men.Id, out Block block) || block.LordsOn != task.Target || block.LordsRoute == null)
                        continue;

                    // This is collected over every counted block, including ones that lose the
                    // size contest or have no men. One charging block is enough to report the
                    // whole task as charging.
                    charging = charging || block.LordsCharging;

                    // The comparison is strict and most starts at 0. With two counted regiments of
                    // 300 men, the first one met stays leader, and a regiment of 0 men can never
                    // lead.
                    if (men.Men > most)
                    {
                        most = men.Men;
                        leader = men.Id;
                    }
                }

                if (leader >= 0)
                    return new LordsInTheFight(task.Target, leader, charging);

                return null;
            }
        }

        /// <summary>
        /// Totals men per target for covering own regiments whose block is charging a real target
        /// (Target of 0 or more). It returns the shared NobodyGoes when none qualify, so the empty
        /// case allocates nothing.
        /// </summary>
        public IReadOnlyDictionary<int, int> CoverGoesFor()
        {
            Dictionary<int, int> goes = null;

            foreach (BrainRegiment men in _own)
            {
                if (!men.Ours || !Covers(in men))
                    continue;

                if (!_blocks.TryGetValue(men.Id, out Block block) || block.State != BlockState.Charging || block.Target < 0)
                    continue;

                if (goes == null)
                    goes = new Dictionary<int, int>();

                // A missing key leaves already at 0. So covering regiments of 120 and 80 men, both
                // charging target 5, give 0+120 and then 120+80, for an entry of 5 → 200.
                goes.TryGetValue(block.Target, out int already);
                goes[block.Target] = already + men.Men;
            }

            return goes ?? NobodyGoes;
        }

        /// <summary>
        /// Same filter and totals as CoverGoesFor, but it sums StrengthOf instead of men and counts
        /// only one arm per call: riders true takes Horse regiments only, and riders false takes
        /// every other kind.
        /// </summary>
        public IReadOnlyDictionary<int, float> CoverStrengthGoesFor(bool riders)
        {
            Dictionary<int, float> goes = null;

            foreach (BrainRegiment men in _own)
            {
                if (!men.Ours || !Covers(in men) || (men.Kind == ArrayKind.Horse) != riders)
                    continue;

                if (!_blocks.TryGetValue(men.Id, out Block block) || block.State != BlockState.Charging || block.Target < 0)
                    continue;

                if (goes == null)
                    goes = new Dictionary<int, float>();

                goes.TryGetValue(block.Target, out float already);
                goes[block.Target] = already + StrengthOf(in men);
            }

            return goes ?? NoStrengthGoes;
        }

        /// <summary>
        /// Lists the ids of own foot regiments that still have men and whose block holds the Line
        /// role, in _own order.
        /// </summary>
        public IReadOnlyList<int> LineBlocks()
        {
            List<int> line = null;

            foreach (BrainRegiment men in _own)
            {
                if (men.Men <= 0 || !IsFoot(in men))
                    continue;

                if (!_blocks.TryGetValue(men.Id, out Block block) || block.Role != ArrayRole.Line)
                    continue;

                if (line == null)
                    line = new List<int>();

                line.Add(men.Id);
            }

            // The cast gives both sides of ?? the type IReadOnlyList<int>, so the empty case can
            // return the shared empty array instead of a new list.
            return (IReadOnlyList<int>)line ?? Array.Empty<int>();
        }

        /// <summary>
        /// Copies the queue, then clears it, so a second call with no new news in between returns
        /// an empty list. The other Take* methods follow the same pattern.
        /// </summary>
        public IReadOnlyList<string> TakeCoverNews()
        {
            List<string> news = _coverNews.ToList();
            _coverNews.Clear();
            return news;
        }

        /// <summary>
        /// Appends to the queue that TakeReserveNews drains.
        /// </summary>
        private void SayReserve(string news) => _reserveNews.Add(news);

        public IReadOnlyList<string> TakeReserveNews()
        {
            List<string> news = _reserveNews.ToList();
            _reserveNews.Clear();
            return news;
        }

        public IReadOnlyList<string> TakeArcherNews()
        {
            List<string> news = _archerNews.ToList();
            _archerNews.Clear();
            return news;
        }

        public IReadOnlyList<string> TakeFormingNews()
        {
            List<string> news = _formingNews.ToList();
            _formingNews.Clear();
            return news;
        }

        public bool InTheRowOf(int id)
            => _blocks.TryGetValue(id, out Block block) && block.InTheRow;

        /// <summary>
        /// Returns the block's front and rear placings only for blocks in the Archers role; any
        /// other role, or an unknown id, gives null.
        /// </summary>
        public (float Across, float Ahead, float RearAcross, float RearAhead)? ArchersPlaceAndPostOf(int id)
        {
            if (!_blocks.TryGetValue(id, out Block block) || block.Role != ArrayRole.Archers)
                return null;

            return (block.Across, block.Ahead, block.RearAcross, block.RearAhead);
        }

        public int BackedUpTheMiddle { get; private set; }
        public int WentRoundTheEnd { get; private set; }
        public int LeftToOthers { get; private set; }
        public int ReformedInHand { get; private set; }

        public IReadOnlyList<string> TakeComposureNews()
        {
            List<string> news = _composureNews.ToList();
            _composureNews.Clear();
            return news;
        }

        public ArmyPhase Phase => _phase;
        public Spot Anchor => _anchor;
        public Spot Forward => _forward;

        public Spot? GeneralsPlace { get; private set; }
        private List<InfantryApproachDecision> _infantryApproachDecisions;
        
        /// <summary>
        /// Gives a pace only while marching or closing with a positive, finite speed. The !(_speed
        /// &gt; 0f) form also rejects NaN, because every comparison with NaN is false.
        /// </summary>
        public float? GeneralsPaceAt(Spot front)
        {
            if ((_phase != ArmyPhase.Marching && _phase != ArmyPhase.Closing) || !(_speed > 0f) || float.IsInfinity(_speed))
                return null;

            // No hold point means there is nothing to keep pace behind, so no pace is given.
            if (_generalsHold == null)
                return null;

            Spot hold = _generalsHold.Value;
            // When GeneralsPlace has not been set, the hold point stands in for it, so the pace is
            // worked out as if the generals were already at their hold.
            Spot place = GeneralsPlace ?? hold;

            return CavalryWingPlan.PaceKeepingTheBack(_generalsPace, front, hold, place, _forward);
        }
        
        /// <summary>
        /// True only for a known id whose block has a CoverHold set.
        /// </summary>
        public bool KeepsItsPlaceBehind(int id)
            => _blocks.TryGetValue(id, out Block block) && block.CoverHold != null;
        
        /// <summary>
        /// Needs both a CoverHold and a regiment in _own with this id. The answer is then the
        /// opposite of GoesToTheFlank. An id that has a block but is not in _own gives false.
        /// </summary>
        public bool HoldsBehindTheRows(int id)
        {
            if (!KeepsItsPlaceBehind(id))
                return false;

            foreach (BrainRegiment men in _own)
                if (men.Id == id)
                    return !GoesToTheFlank(in men);

            return false;
        }
        
        private int _fightOursFell;
        private int _fightHisFell;

        public int MostRanksInTheLine { get; set; }

        public TheStand Stand { get; private set; }
        /// <summary>
        /// True only while a Stand exists and its Over equals false.
        /// </summary>
        public bool Defending => Stand != null && Stand.Over == false;
        public int AnchoredSide => _anchoredSide;
        public float ArchersForward => _archersForward;
        public bool FightBegun => _fightBegun;
        public bool BowsFiring => _bowsFiring;

        /// <summary>
        /// Says whether bows will be firing within the given seconds. It returns true at once if
        /// they already fire. Otherwise it estimates from the line gap, which can only be done
        /// while marching, outside a pause between waves, and with a gap reading present.
        /// </summary>
        public bool BowsWithin(float seconds)
        {
            if (_bowsFiring)
                return true;

            if (_betweenWaves || _phase != ArmyPhase.Marching || _lineGap == float.MaxValue)
                return false;

            // The shooting distance is the larger of the ordinary bow gap and, when the army halts
            // to shoot, the long bow gap; when it does not halt, the second term is 0.
            float stopAt = System.Math.Max(BowsGap(), HaltsToShoot() ? LongBowsGap() : 0f);

            // The gap still to close is compared with the distance covered at the faster of
            // closing rate and speed. With a line gap of 100, stopAt 70, closing 2 and speed 1.5:
            // over 10 seconds 30 > 20 gives false, and over 20 seconds 30 <= 40 gives true.
            return _lineGap - stopAt <= System.Math.Max(_closing, _speed) * seconds;
        }

        public float Speed => _speed;
        public float FrameSpeed => _frameSpeed;

        /// <summary>
        /// Returns the stored approach plan for this regiment, or null when none is stored;
        /// FootTaskTargetOf below works the same way for foot task targets.
        /// </summary>
        public InfantryApproachPlan? InfantryApproachOf(int id)
            => _approaches.TryGetValue(id, out InfantryApproachPlan plan) ? plan : (InfantryApproachPlan?)null;

        public int? FootTaskTargetOf(int id)
            => _footTasks.TryGetValue(id, out int target) ? target : (int?)null;

        /// <summary>
        /// Gates both diagnostic readers below; while it is false they return empty arrays and
        /// build nothing.
        /// </summary>
        public bool CaptureInfantryDiagnostics { get; set; }

        public float InfantryDiagnosticFirstContactAt => _firstContact;
        public bool InfantryDiagnosticLostABattle => _lostABattle;
        public bool InfantryDiagnosticBetweenWaves => _betweenWaves;

        /// <summary>
        /// Returns a copy made at the time of the call, so later decisions do not appear in an
        /// array a caller already holds. The result is empty if capture is off or no decision list
        /// exists yet.
        /// </summary>
        public IReadOnlyList<InfantryApproachDecision> InfantryApproachDecisions
        {
            get
            {
                if (!CaptureInfantryDiagnostics || _infantryApproachDecisions == null)
                    return Array.Empty<InfantryApproachDecision>();

                return _infantryApproachDecisions.ToArray();
            }
        }

        /// <summary>
        /// Builds one snapshot per own foot regiment that has a block; other regiments and ids
        /// without a block are left out.
        /// </summary>
        public InfantryDiagnosticState[] GetInfantryDiagnosticState()
        {
            if (!CaptureInfantryDiagnostics)
                return Array.Empty<InfantryDiagnosticState>();

            var states = new List<InfantryDiagnosticState>();

            foreach (BrainRegiment men in _own)
            {
                if (!IsFoot(men))
                    continue;

                if (!_blocks.TryGetValue(men.Id, out Block block))
                    continue;

                // A block with no edge task gets a null edge entry rather than an empty one.
                ReserveTask task = block.EdgeTask;

                // NaN times in the edge task become null in the snapshot, and a task with no Route
                // gives null for both Behind and Edge.
                InfantryEdgeTaskDiagnostic edge = task == null
                    ? null
                    : new InfantryEdgeTaskDiagnostic(
                        task.Kind.ToString(),
                        task.Target,
                        task.Leg,
                        task.Charging,
                        float.IsNaN(task.FaceBlockedSince)
                            ? (float?)null
                            : task.FaceBlockedSince,
                        float.IsNaN(task.ChargedAt)
                            ? (float?)null
                            : task.ChargedAt,
                        task.Route?.Behind,
                        task.Route?.Edge);

                // Role and State are stored as their enum names. The approach plan and foot task
                // target come from the same lookups the public accessors use, so they match what
                // callers would read at that moment.
                states.Add(new InfantryDiagnosticState(
                    men.Id,
                    men,
                    block.Role.ToString(),
                    block.State.ToString(),
                    block.Committed,
                    block.OwnFight,
                    block.Target,
                    block.ApproachTarget,
                    block.Backs,
                    edge,
                    block.HasGiven,
                    block.GivenKind,
                    block.GivenPlace,
                    block.GivenFacing,
                    block.GivenTarget,
                    block.GivenStands,
                    block.GivenRuns,
                    block.GivenKeepsArrangement,
                    InfantryApproachOf(men.Id),
                    FootTaskTargetOf(men.Id)));
            }

            return states.ToArray();
        }

        /// <summary>
        /// Does nothing for an unknown id; otherwise it clears the foot handoff on that block.
        /// </summary>
        public void CancelPendingFootCharge(int id)
        {
            if (_blocks.TryGetValue(id, out Block block))
                ClearFootHandoff(block);
        }

        /// <summary>
        /// Ends a regiment's fight. An unknown id is ignored.
        /// </summary>
        public void ItsFightIsOver(int id)
        {
            if (!_blocks.TryGetValue(id, out Block block))
                return;

            // This is cleared for a block in any state, even when it is not charging and the rest
            // of the method is skipped.
            block.HasGiven = false;

            // Only a charging block is reset and moved to Fought; a block in any other state keeps
            // everything except HasGiven.
            if (block.State != BlockState.Charging)
                return;

            // Worked out before the fields below are reset, so it sees the block exactly as it was
            // during the charge. The result then becomes OwnFight.
            bool staysInIt = StaysInItsFight(block);

            block.ApproachTarget = -1;
            block.EdgeTask = null;
            block.StopsBacking();
            block.OwnFight = staysInIt;
            // Runs after the approach target and edge task are already cleared, and last among the
            // clean-up steps before the state change.
            ClearFootHandoff(block);

            // The block ends in the Fought state with no Advance, so a block that leaves its fight
            // does not keep its old advance.
            block.State = BlockState.Fought;
            block.Advance = null;
        }
    }
}
