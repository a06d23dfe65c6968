using System.Runtime.InteropServices;
using Timer = System.Windows.Forms.Timer;
using JalleDex.Core.Battlefield;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

/// <summary>The window's state, each field declared once, and its fixed measures and colours.</summary>
internal sealed partial class MainWindow
{
    private static readonly string[] Tabs = ["HOME", "BATTLES", "BATTLE SETTINGS", "OPTIONS", "LOG", "ABOUT"];
    private static readonly string[] Numerals = ["I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X"];
    private const int AboutTab = 5;
    private const string ProloguePage = "PROLOGUE";
    private const string KingsProloguePage = "KINGS PROLOGUE";
    private const string ShogunsBladeName = "ShōgunsBlade";

    private static readonly Color PanelFace = BookTheme.Paper;
    private static readonly Color Ink = BookTheme.Ink;
    private static readonly Color Faded = BookTheme.Muted;
    private static readonly Color Gold = BookTheme.Gilt;
    private static readonly Color Good = Color.FromArgb(52, 104, 50);
    private static readonly Color Bad = Color.FromArgb(150, 42, 30);
    private static readonly Color Waiting = Color.FromArgb(150, 110, 40);
    private static readonly Color Silver = Color.FromArgb(206, 210, 214);
    private static readonly Color LacquerTop = Color.FromArgb(150, 28, 24);
    private static readonly Color LacquerFoot = Color.FromArgb(70, 12, 12);
    private static readonly BookTheme ShogunsTheme = new(Color.FromArgb(40, 22, 20), Color.FromArgb(150, 28, 24));

    private static readonly Size Smallest = new(900, 620);
    private const int DefaultHeight = 1000;
    private const int TwoColumns = 900;
    private const float FoldTabWidth = 20f;
    private const float LogoShare = 0.25f;
    private const float ChronicleTextBoost = 1.1f;
    private static readonly RectangleF ShogunsNameBox = new(80f, 273f, 560f, 155f);
    private static readonly Point ShogunateLetteringAt = new(80, 273);
    private static readonly IReadOnlyList<float> JoustColumns = [0.34f, 0.22f, 0.22f, 0.22f];
    private static readonly object BattleSettingFieldMarker = new();
    private static readonly DateTime RunBegan = DateTime.UtcNow;

    private const int WmNcHitTest = 0x84;
    private const int HtLeft = 10, HtRight = 11, HtTop = 12, HtTopLeft = 13, HtTopRight = 14, HtBottomLeft = 16, HtBottomRight = 17;

    // Where user32 lacks PeekMessage or PrintWindow (Mono on Linux), no message is waiting and the window is not printed.
    [DllImport("user32.dll", EntryPoint = "PeekMessage")] private static extern bool PeekUser32(out QueuedMessage message, nint window, int first, int last, int remove);
    private static bool PeekMessage(out QueuedMessage message, nint window, int first, int last, int remove)
    {
        try { return PeekUser32(out message, window, first, last, remove); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { message = default; return false; }
    }
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref QueuedMessage message);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref QueuedMessage message);
    [DllImport("user32.dll")] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    [DllImport("user32.dll", EntryPoint = "PrintWindow")] private static extern bool PrintUser32(nint window, nint deviceContext, int flags);
    private static bool PrintWindow(nint window, nint deviceContext, int flags)
    {
        try { return PrintUser32(window, deviceContext, flags); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    private readonly TrayHost _host;
    private readonly HostSettings _settings;
    private readonly bool _preview;
    private readonly string? _previewArtwork;
    private readonly BookPanel _content;
    private readonly BookPanel _battleSettingsRight;
    private readonly BookCanvas _animation;
    private BookPanel _pageHost;
    private BookScrollBar _scrollBar;
    private Timer _refresh;
    private Timer _resettle;
    private TextBox _log;
    private ChronicleList _chronicleList;
    private ChroniclePictureView _pictureView;

    private Image? _art, _logo, _discordMark, _patreonMark, _bindingArt, _shogunsBinding, _shogunsIllustration, _chosenSnip, _shogunateCover;
    private Bitmap? _arrivingArt, _departingArt, _arrivingPage, _departingPage, _bindingShadow, _bookSurface, _deskSurface;
    private Bitmap? _chapterTitle, _cover, _coverSquares, _kingsShelfCover, _shogunsShelfCover, _centreFoldSurface, _openingBookmarks;
    private Bitmap? _openingLeft, _openingRight, _shogunsSeal, _kingsBoards, _shogunsBoards;
    private BookArtworkImage? _centreFoldPainting;
    private object? _centreFoldSource;
    private BookTurnGpu? _gpu;
    private Task<BookTurnGpu?>? _gpuAhead;
    private bool _gpuFailed, _softwareOnly;
    private int _gpuFrames;

    private bool _prologue, _prologueStays, _centreFoldOpen, _centreFoldHot, _queuedCentreFold, _turnForward, _renderingFrames;
    private bool _keepShut, _openWhenShown, _shownThisRun, _musicPlayed, _kingsPrologueDemo, _rebuiltBeneathTheBook;
    private int _tab, _prologueChapter, _shelfFocus, _shelvingTo, _wrap, _thumbnailWidth, _beat;
    private int? _queuedTab;
    private float? _previewProgress;
    private FormWindowState _settledState;
    private RectangleF _booksLink, _centreFoldTab, _chapterLine, _close, _maximise, _minimise, _sound, _nextPage, _previousPage, _wordmark;
    private RectangleF _seal;
    private (string text, bool _shogunsBook, SizeF Size) _chapterTitleKey;

    private string? _chosenBattle, _chosenSnipPath;
    private float _chronicleScroll, _chronicleScrollMax, _chronicleWordsLeft, _chronicleWordsShown, _chronicleWordsTop;
    private DateTime _chronicleWritten;
    private Label? _chronicleTotals;

    private bool _previewKingsSetupBannersReady, _previewKingsSetupBannersStale, _previewMedievalQuiet;
    private bool? _previewShogunateCover;
    private bool _shogunateCoverLoaded;
    private string? _previewFailure, _previewKingsSetupBannerStatus;
    private double? _previewBuilding, _previewKingsSetupBannerProgress, _previewMedievalProgress;
    private int? _previewMedievalImported;
    private JalleDexSetupSnapshot? _previewKingsSetup;
    private ShogunateStanding? _previewShogunate;
    private TrayHost.ShogunsBladeStanding? _previewStanding;
    private DateTime? _demoBannersStarted;

    private Label? _bannerlordLine, _battleCapacityReadout, _battleLine, _ck3Line, _culturePackNote, _culturePacksLine, _dreamsLine;
    private Label? _firstEditionPeriod, _gameVersionLine, _gatherLogsLine, _heartbeatLine, _kingsSetupBannerlord, _kingsSetupBannerlordVersion;
    private Label? _kingsSetupBanners, _kingsSetupCk3, _kingsSetupModule, _kingsSetupReady, _kingsTerrain, _moduleVersionLine, _readerLine;
    private Label? _realmBannerLine, _rebuildLine, _resetLine, _shogunsBanners, _shogunsLine, _shogunsNote, _shogunsReady, _shogunsTerrain;
    private Label? _shokuhoLine, _shokuhoNote, _playerDamageReadout, _playerDamageStatus;
    private ActionButton? _buildShogunsBlade, _demoBoundContinue, _gatherLogs, _generateRealmBanners, _holdBannerlord, _kingsSetupContinue;
    private ActionButton? _kingsSetupFindGames, _kingsSetupGenerateBanners, _kingsSetupLauncher, _kingsSetupModuleDownload, _kingsSetupReopen;
    private ActionButton? _openEditor, _openWorkshop, _rebuildShogunsBlade, _removeCulturePacks, _shogunsContinue, _shogunsGenerateBanners;
    private ActionButton? _shogunsSetupReopen, _startBannerlord, _startCk3, _watchButton;
    private PulseBar _scanBar, _bannerBar;
    private PulseBar? _kingsSetupBannerBar, _rebuildBar, _shogunsBannerBar, _shogunsBar;
    private SliderBar? _playerDamageBar, _mountedChampionsBar, _mountedKingsGuardBar;
    private ToggleRow? _kingsArmsEnabled, _medievalSpeechesRow, _musicRow, _shogunsRow;
    private ComboBox? _culturePack, _kingsSetupGameChoice;
    private GameLanguageRow? _bannerlordLanguageRow, _ck3LanguageRow;
    private BookFlowLayoutPanel _kingsArmsThresholds;
    private BookTableLayoutPanel? _footer, _battleSettingsLeftRows, _battleSettingsRightRows;
    private Panel? _battleSettingsRightPage;
    private BattleSettingsScroll? _battleSettingsScroll;
    private BookScrollBar? _battleSettingsRightBar;
    private ShogunateView? _shogunate, _shogunateOptions;
    private Version? _kingsSetupGameChosen;
    private bool _kingsSetupFindingGames, _gatheringLogs, _buildingBattleSettings;
    private string? _languageSaveProblem, _playerDamageProblem, _playerDamageRequestedId;
    private BattleCapacityLimits _battleCapacityLimits;

    // What the battle settings page keeps between its rows while it is built.
    private FlowLayoutPanel cpuRelief, largeBattle;
    private BookFlowLayoutPanel engineSlots;
    private List<Action> largeBattleRows;
    private List<SliderBar> levyGroupBars;
    private List<Control> perBanner;
    private SliderBar? mostMenBar;
    private bool engineCapacityShown;
    private Action? refreshRbmLines, death, wound, maim, enemyDeath, enemyWound, enemyMaim;
    private int[] soundChannelChoices, animationIntervals;
    private CorpseRetentionMode[] corpseChoices;
    private LevyStrength[] levyOrder;
    private IReadOnlyList<BattleAiStop> aiOrder;
    private Control? aiField, cavalryReturn, rankDepth, extraGarrison;
    private ToggleRow? fallBack, holdRanks, night;
    private BattleAiStop stopShown;
    private Label? rbmRestarts, rbmCombat, rbmFrameRate;
    private DefensiveEquipmentStrength[] equipmentStops;
    private ExtraGarrisonMen[] extraGarrisonOrder;
    private BannerClothDetailChoice[] clothStops;
    private string[] speechModes;
    private IReadOnlyList<int> stops;

    /// What the credits' local helpers share: the canvas, the room's width and the centring.
    private struct TitleDraw
    {
        public Graphics g;
        public int width;
        public StringFormat centred;
    }

    /// What a chronicle leaf's side, speech and unit drawers share while one entry is written.
    private struct ChronicleDraw
    {
        public Graphics canvas;
        public JalleDex.Orchestration.ChronicleEntry entry;
        public JalleDex.Orchestration.BattleStory story;
        public Font label, body;
        public Brush ink, muted, rubric;
        public float u, tu, y, bottom;
    }
}
