/*
 * Shared vocabulary for the battlefield code: enums for orders, phases, plans, roles, ground,
 * sieges, banners and options, two delegates through which callers supply a line-of-fire test and
 * a spacing range, and a static class holding the default field. Many enums give one value several
 * names; those aliases compare equal to the member they copy, so code may test for either. The
 * flag enums use powers of two so their members combine with bitwise OR.
 */
namespace JalleDex.Core.Battlefield
{
  public enum AdvanceOrderKind { Keep, Move, Charge, Release, Reform }

  public enum AllyPart { GoesAtTheNearest, TurnsHisFlank }

  public enum AllyRole
  {
    KeepLevel, Engage, GuardFlank, StrikeHisFoe, Skirmish, KeepWithTheirFoot,
    Reserve, StrikeAtTheBreak, PullBack, Regroup
  }

  public enum AllyStart { Ahead, Flank, Behind, Front = Ahead }

  public enum AllyStep { Charge, FightBeside, FightBesideWithReserve, None }

  /// <summary>
  /// Each danger is its own bit, so one value can hold several: HorseComing | NoCover is 5, and
  /// HasFlag(Outnumbered) on it is false.
  /// </summary>
  [System.Flags]
  public enum ArcherDanger { None = 0, HorseComing = 1, Outnumbered = 2, NoCover = 4 }

  /// <summary>
  /// Callers pass this test in; it gets the shooter, one target and one blocker, the last two with
  /// their indices, and returns a bool, so checking a shot against many blockers takes one call per
  /// blocker.
  /// </summary>
  public delegate bool ArcheryTargetShotClear(
    ArcheryRangePoint shooter,
    int targetIndex,
    ArcheryRangePoint target,
    int blockerIndex,
    ArcheryRangePoint blocker);

  public enum ArmouredLevyBand { None, Early, Mid, Late, Normal = None }

  public enum ArmyLeaning
  {
    Neutral, ShieldWall, Knightly, Hill, Slavic, Forest, Imperial, PersianArab, Steppe,
    DesertHorse, ElephantSouth, FormationEast, Japanese, Bush, None = Neutral
  }

  public enum ArmyOrderKind { Move, Charge, Archers, Reform }

  public enum ArmyPhase { Forming, Marching, Exchanging, Closing, Standing, Holding, Charging }

  public enum ArmyPlanKind
  {
    LineAssault, ShootThenIn, ArchersBattle, PinAndFlank, StrongWing, HorseFirst,
    SteadyCentre, Elephants, SupportedAdvance, HorseArcherHarassment
  }

  /// <summary>
  /// Levies, Foot and Infantry all equal Levy, so a switch over ArrayKind cannot list them as
  /// separate cases.
  /// </summary>
  public enum ArrayKind { Levy, MenAtArms, Archers, Horse, Levies = Levy, Foot = Levy, Infantry = Levy }

  // The front line is read under several names across the brain's files.
  public enum ArrayRole
  {
    Front, FlankGuard, Reserve, Archers, Horse,
    Line = Front, Main = Front, Middle = Front, Foot = Front, Infantry = Front, MenAtArms = Front, Array = Front
  }

  public enum AssaultWayIn { Shut, GatesDown, Breached, WallTaken, MenInside }

  /// <summary>
  /// Holding, Kept and Beside equal Hold, GoAt and RideWith.
  /// </summary>
  public enum BackMove { Hold, GoAt, RideWith, Refine, Holding = Hold, Kept = GoAt, Beside = RideWith }

  /// <summary>
  /// Extended equals Normal and Max equals Extra, leaving three distinct levels with Off at zero.
  /// </summary>
  public enum BannerClothDetailChoice { Off, Normal, Extra, Extended = Normal, Max = Extra }

  public enum BannerGroup { Regiment, General, Guard, SiegeCrews, NamedMen, None }

  // Given a man count and whether they ride, returns a minimum and a maximum spacing as a named
  // tuple read as MinSpacing and MaxSpacing.
  public delegate (float MinSpacing, float MaxSpacing) BannerlordBlock(int men, bool mounted);

  public enum BattlePresentationPhase
  {
    Loading,
    Intro,
    Deployment,
    Ready,
    Address,
    Releasing,
    Released
  }

  /// <summary>
  /// Three constants that together describe one default field: a scene id, its display name and its
  /// terrain, Plain. Being const, their values are copied into the code that reads them at compile
  /// time, so code in another assembly keeps the old values until it is rebuilt.
  /// </summary>
  public static class DefaultField
  {
    public const string SceneId = "battle_terrain_biome_025";
    public const string SceneName = "Swenryn Plains";
    public const TerrainKind Terrain = TerrainKind.Plain;
  }

  public enum CampPlace { Ahead, Left, Right, Behind }

  public enum CavalryHoldEnd { Holding, NotOurs, Ordered, FootContact, TooLong, RidersGone }

  public enum CavalryWingPhase { Post, Round, Charge, RideOut, Covering, Regroup }

  public enum ChampionsMove { KeepWithTheirFoot, Charge }

  public enum ChargeMove
  {
    AttackTheInnerGate, ChargeAgain, LeaveToYou, ToTheGateway, IntoTheCastle
  }

  public enum Ck3Season { None, Winter, Spring, Summer, Autumn }

  public enum CommanderSpeechQuality { Poor, Weak, Ordinary, Effective, Inspiring, Terrible, Promising, Fearsome }

  public enum ContactArrangement { Line, ShieldWall, Loose, Other, DeployedAs }

  /// <summary>
  /// Unspecified equals Unknown (0), ClearAfterReinforcements equals ClearBetweenWaves and
  /// KeepThroughoutBattle equals KeepAll, so four values carry seven names.
  /// </summary>
  public enum CorpseRetentionMode { Unknown, GameDefault, ClearBetweenWaves, KeepAll, Unspecified = Unknown,
    ClearAfterReinforcements = ClearBetweenWaves, KeepThroughoutBattle = KeepAll }

  public enum DefenderMachine { Ballista, FireBallista, Catapult, FireCatapult }

  /// <summary>
  /// Off is zero with None as its alias; VeryWeak through Full run from 1 to 6.
  /// </summary>
  public enum DefensiveEquipmentStrength { Off, VeryWeak, Weak, Normal, Strong, VeryStrong, Full, None = Off }

  public enum DefensivePlan { OneLine, LineAndReserve, TwoLines, Anchored, ClosedUp, Line = OneLine }

  public enum DropBackReason { NotYet, OrderedForward, MovedOff, EnemyClose }

  public enum EdgeKind { Free, Runner, WideStray, Stray = Runner }

  public enum EndOfBattleLine { None, HowItEnded, PressTab }

  public enum EndOfBattleOutcome { Won, Lost, Finished }

  /// <summary>
  /// Off, None and PlainLevies equal Peasants, the zero value, and PeasantsOrPreviousLevy equals
  /// TheEraBefore.
  /// </summary>
  public enum ExtraGarrisonMen { Peasants, TheEraBefore, LevyAndBowmen, MenAtArms, PeasantsOrPreviousLevy = TheEraBefore,
    Off = Peasants, None = Peasants, PlainLevies = Peasants }

  public enum FieldGroupKind { Foot, Archers, Horse, HorseArchers, Other }

  public enum FiringIntent { None, HoldFire, FireAtWill }

  public enum FlankSide { Left, Right }

  public enum FormationGroupKind { Levies, MenAtArms, Champions, KingsGuard, ChampionsOnFoot }

  public enum FormationSlot
  {
    Infantry,
    Ranged,
    Cavalry,
    HorseArcher,
    Skirmisher,
    HeavyInfantry,
    LightCavalry,
    HeavyCavalry
  }

  public enum FrontRankMove { Press, Hold, CloseUp, StepIn }

  public enum GatePushMove { Push, Release, AttackOuter, Enter, SupportRam, Approach }

  /// <summary>
  /// Stored in a byte, so only values 0 to 255 fit; the three members are 0, 1 and 2.
  /// </summary>
  public enum GroundAsk : byte { Ground, Water, Woods }

  public enum GroundCall { AlreadyGood, NothingBetter, NotReadable, TooLateToMove, Moves }

  /// <summary>
  /// Each liking is its own bit, so Hills | Water is 5, and None (0) means no liking at all.
  /// </summary>
  [System.Flags]
  public enum GroundLiking
  {
    None = 0, Hills = 1, Woods = 2, Water = 4, Open = 8, Desert = 16, Snow = 32
  }

  /// <summary>
  /// Unread is zero, so a newly created GroundMark array starts with every entry Unread.
  /// </summary>
  public enum GroundMark : byte { Unread, No, Yes }

  public enum GroupOrder { Holds, Charges, Advances, Attacks, Follows, FallsBack, Retreats, Front, Defends, ToPosition }

  public enum HangStep { Nothing, StallEnded }

  public enum HerdPlan { GoesAtOnce, LeadsTheArmyIn, FromTheSide }

  public enum HerdWay
  {
    Straight, AlongHisArchers, NearSide, FarSide, ThroughABlock, ThroughAGap, AcrossTheEnd, Out
  }

  public enum HoldKind { GoToPlace, Hold, LeaveAlone }

  public enum HorseArcherOrderKind { Keep, Move, Release }

  public enum HorseArcherPhase { Approach, Shooting, Withdrawing, Regrouping }

  public enum HorseGoes { AsHeReadsIt, NotBeforeTheBows, AtTheClash, AtTheEngage }

  public enum HorseSides { EachItsOwn, AllToTheOpenSide }

  public enum IntroConditionsWeather { Unknown, Clear, PartlyCloudy, Cloudy, Foggy, Rain, Snow }

  public enum JoustItemKind { Other, OneHanded, TwoHanded, Polearm, Shield, Ranged }

  /// <summary>
  /// Members take values 0 to 30 in the order listed, so inserting one shifts the value of every
  /// member after it.
  /// </summary>
  public enum JalleDexAi
  {
    Deployment, AlliesPlan, WingOrders, ArchersKeepTheirRange, InfantryKeepsRanks, FireAtWill,
    OtherArmiesFire, SpearRules, HorseCharges, ShieldsAndSpears, LastMenBreak, FormedAdvance,
    ArmyBrain, YourGroupsAtReady, InnerGate, SiegeArcherCover, HorseOnTheWings,
    CavalryKeepTheirSide, KeepRegiments, RetreatToTheKeep, WallsManned, CastleArcherPosts,
    LaddersWithTheRam, RamCrew, RegimentsKeepTheirWidth, HoldAgainstCavalry,
    LaddersFedFromBehind, LadderStream, EveryWayIn, BattleDeployment, StrongholdBench
  }

  public enum KitWarning { HorseInFootGroup, NoHorseInMountedGroup }

  public enum KingsGuardMove { Stay, Form, MakeTheGeneralsGroupAndForm, OwnGroup, FollowsYou, HoldsOwnGround, StayWithKing }

  public enum LevyArm { None, OneHanded, Other }

  /// <summary>
  /// Peasants, Default, Full and Ordinary equal AsDeclared (0), and RbmFollower and FollowModule
  /// equal WhenRbmIsOn (3).
  /// </summary>
  public enum LevyStrength { AsDeclared, ByEra, Always, WhenRbmIsOn, Peasants = AsDeclared, RbmFollower = WhenRbmIsOn, Default = AsDeclared,
    Full = AsDeclared, Ordinary = AsDeclared, FollowModule = WhenRbmIsOn }

  public enum M2twAccentCoverage { OneLiner, Partial, Full }

  public enum MiddleReserves { SecondLine, BackTheLineUp, FreeUnits }

  public enum OpeningOrder { AsTheyArrived, BattleArray, LineOfBattle, LineOfBattleAndReserve }

  public enum OpeningRole { Foot, Archers, Cavalry, Guard, Knights, Levies, Pikes }

  public enum OutsiderMove { Leave, KeepPlace, Fight }

  public enum PhysicalClass { Infantry, Ranged, Cavalry, RangedCavalry }

  public enum PlanEvent
  {
    None, HisHorseAreGone, HisArchersAreGone, OurHorseAreGone, OurArchersAreGone,
    MoreOfHimCame, MoreOfOursCame
  }

  public enum PlanShape { Unknown, WholeArmy, ChosenGroups, FallingBack, RbmsChosenGroups }

  public enum RbmAiInTheBattle { NotInTheGame, Kept, TakenOff }

  public enum RbmDifference { None, LoadedButLeftOut, NotLoaded }

  public enum RbmInTheStart { Without, WithRbm }

  public enum RbmPart { None, Ai, Stance }

  public enum RegimentArrangement { Line, Other }

  public enum ReservePart { BacksTheLineUp, TakesTheLeftEnd, TakesTheRightEnd, SecondLine, FreeUnit }

  public enum RoyalWeaponBand { Unknown, Elite, Finest }

  /// <summary>
  /// Default, Off, Automatic, Durable and CurrentAndGenealogical all equal Either, the zero value,
  /// so any of those names sets the same gate.
  /// </summary>
  public enum RoyalWeaponGate { Either, Prowess, Court, Both, Default = Either,
    Off = Either, Automatic = Either, Durable = Either, CurrentAndGenealogical = Either }

  public enum RoyalWeaponRole
  {
    OneHandedSword, TwoHandedSword, Dagger, Mace, Polearm, OneHandedAxe, TwoHandedAxe, OneHandedMace
  }

  public enum SashimonoRefusal
  {
    CarriesABanner, Hero, LowestTier, Bandit, ArcherBesideGuns, HasAShield, NoFreeSlot
  }

  public enum SideGate { Free, Hold, Go, Plain = Free, Bound = Go }

  public enum SiegeAnchorKind { Gate, Lane, Archers, Reserve }

  public enum SiegeDuty { GateAssault, LaneAssault, RangedSupport, Reserve }

  public enum SiegeMachine { Ram, SiegeTower, Onager, Trebuchet, Ballista }

  public enum SiegePlacementRejection { TooWide, Occupied, Ground, InvalidProjection, ProjectedCollision }

  public enum StandArrangement { Line, ShieldWall, TightLine, Square }

  public enum StandEnd { None, NobodyCame, OnlyShotAt, CounterAttack }

  public enum StandOffKind { Unchanged, HeldAtRange, FallsBack, ClosesIn, PullsBack }

  /// <summary>
  /// Mountains is an alias of Hills and Plains of Plain; Unknown is zero, so an unset terrain reads
  /// as Unknown.
  /// </summary>
  public enum TerrainKind
  {
    Unknown, Plain, Forest, Hills, Steppe, Desert, Swamp, River, CoastalSea, OpenSea,
    Mountains = Hills, Plains = Plain
  }

  /// <summary>
  /// Every alias here (Default, Fixed, Character, HighestClass) equals Off, the zero value.
  /// </summary>
  public enum TroopLevelSource { Off, AsDeclared, ByEra, Default = Off, Fixed = Off, Character = Off, HighestClass = Off }

  public enum WarRealmKind { Realm, Band }

  public enum WingOrderKind { Keep, Move, Charge, HandBack }

  public enum WingTargetKind { Horse, Archers, Foot, Elephants }

  public enum WingWaits { InRange, TheBows, TheCharge, TheClash, TheEngage }

  public enum WingWent { Straight, Gathered, WaitedItsTime, AtArchers, GroundStoppedIt, OutOfTime }

  public enum WinterLevel { None, Mild, Normal, Harsh }
}
