/*
 * Holds the tray host's state for each Bannerlord add-on: build and failure flags, progress
 * values, status objects kept next to DateTime and root-string fields, pending tournament battle
 * data, freeze handles and tray menu items. It also decides whether an add-on may be staged.
 * AddOnReadyForStaging matches the add-on id, ignoring case, and runs a check against either the
 * Bannerlord install or in-memory state. Any id it does not recognise counts as ready. The
 * Shogunate Edition check depends on the ShogunsBlade answer, which comes from a lookup the caller
 * supplies or from a call back into the same method. UseShogunateEdition joins two settings into
 * one flag and passes it to AddOnModules.
 */
using JalleDex.Ck3;
using JalleDex.Ck3.Agent;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Editor;
using JalleDex.Orchestration;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.KingsArms;
using JalleDex.Orchestration.LateCultures;
using JalleDex.Orchestration.MedievalSpeeches;
using JalleDex.Orchestration.RbmCulturePacks;
using JalleDex.Orchestration.Shogun2Speeches;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    const string ShogunsBladeName = "ShōgunsBlade";
	
    /// <summary>
    /// Because these flags are volatile, each read sees the most recent write without a lock.
    /// </summary>
    volatile bool _buildingCultureFlavour;
    volatile bool _cultureFlavourFailed;
    double _cultureFlavourProgress;
    bool _checkingCultureFlavour;
    int _cultureFlavourRevision;
    DateTime _cultureFlavourChecked;
    CultureFlavourState _cultureFlavourState;
    /// <summary>
    /// Maps a string key to a file count and a byte total. It stays null until something assigns
    /// it, because it has no initialiser.
    /// </summary>
    IReadOnlyDictionary<string, (long Files, long Bytes)>? _cultureFlavourSpace;
    string? _cultureFlavourSpaceRoot;

    // ---- culture packs ----

    volatile bool _removingCulturePacks;

    CulturePacksLook? _culturePacksLook;
    int _culturePacksRevision;
    string? _culturePacksRoot;
    volatile bool _culturePacksWaiting;
    int _culturePacksAsked;
    int _culturePacksRunning;

    System.Windows.Forms.Timer _editorCoverPoll;
    IDisposable _editorCover;
    EditorCoverRequest _editorCovering;
    bool _editorCoverSawBannerlord;
    bool _editorCoverUpWhenAsked;
    int _editorCoverAbsent;

    // ---- late cultures ----

    volatile bool _buildingLateCultures;
    volatile bool _lateCulturesBuildFailed;
    double _lateCulturesProgress;
    LateCulturesStatus? _lateCulturesStatus;
    LateCulturesSpace? _lateCulturesSpace;
    bool _lateCultureShadersPrepared;

    DateTime _lateCulturesChecked;
    string? _lateCulturesCheckedRoot;

    // ---- Medieval II speeches ----

    volatile bool _importingMedievalSpeeches;
    volatile bool _medievalSpeechImportFailed;
    double _medievalSpeechImportProgress;
    MedievalIIInstall? _medievalII;
    DateTime _medievalIIChecked;
    string? _medievalIICheckedSource;
    M2twSpeechPack? _medievalSpeechPack;
    DateTime _medievalSpeechPackChecked;
    /// <summary>
    /// Each pending melee field is a separate volatile reference, so a reader sees the latest value
    /// of each one, but the group is not updated atomically.
    /// </summary>
    volatile Ck3TournamentMelee? _foughtMelee;
    volatile Ck3Session? _foughtMeleeSession;
    volatile MeleeReturnTicket? _pendingMeleeTicket;
    volatile BattleStory? _pendingMeleeStory;
    volatile BattleResult? _pendingMeleeResult;
    volatile string? _pendingMeleeWinnerName;

    volatile Ck3TournamentArchery? _foughtArchery;
    volatile Ck3Session? _foughtArcherySession;
    volatile ArcheryReturnTicket? _pendingArcheryTicket;
    volatile BattleStory? _pendingArcheryStory;
    volatile BattleResult? _pendingArcheryResult;
    volatile string? _pendingArcheryWinnerName;

    volatile Ck3TournamentBout? _foughtBout;
    volatile Ck3Session? _foughtBoutSession;
    bool _saidBoutFought;
    const int OldHarmonyMostRuns = 5;
    // ---- RBM culture packs ----

    volatile bool _preparingRbmCulturePacks;
    volatile bool _rbmCulturePacksFailed;
    RbmCulturePacksStatus? _rbmCulturePacksStatus;
    DateTime _rbmCulturePacksChecked;
    string? _rbmCulturePacksCheckedRoot;

    // ---- vlandian lances ----

    volatile bool _preparingVlandianLances;
    volatile bool _vlandianLancesFailed;
    VlandianLancesStatus? _vlandianLancesStatus;
    DateTime _vlandianLancesChecked;
    string? _vlandianLancesCheckedRoot;

    // ---- royal weapons ----

    volatile bool _buildingKingsArms;
    volatile bool _royalWeaponsBuildFailed;
    double _royalWeaponsProgress;
    KingsArmsBuilt _royalWeaponsBuilt;
    DateTime _royalWeaponsChecked;
    string? _royalWeaponsCheckedRoot;
    JalleDexSetupSnapshot? _setupSnapshot;
    JalleDexModuleCopy? _setupModule;
    Version? _setupGame;
    string? _setupBannerlordRoot;
    /// <summary>
    /// DateTime.MinValue is also the default value of a DateTime field, so this initialiser does
    /// not change the starting state.
    /// </summary>
    DateTime _setupCheckedAt = DateTime.MinValue;
    JalleDexModuleCopy? _moduleVersionCopy;
    string? _moduleVersionRoot;
    DateTime _moduleVersionCheckedAt;
    Version? _moduleVersionGame;
    string? _moduleVersionLogged;
    string? _gameVersionLogged;

    // ---- shader preparation ----

    volatile bool _preparingShaders;
    volatile bool _shaderPreparationFailed;
    double _shaderPreparationProgress;

    // ---- Shogun 2 ----

    Shogun2Install? _shogun2Install;
    DateTime _shogun2InstallChecked;
    string? _shogun2CheckedSource;

    // ---- ShōgunsBlade: Shogunate Edition ----

    volatile bool _buildingShogunateEdition;
    volatile bool _shogunateEditionBuildFailed;
    double _shogunateEditionProgress;
    ShogunateEditionStamp? _shogunateEditionStamp;
    const string ShogunateEditionName = "ShōgunsBlade: Shogunate Edition";
    string? _dreamsOfLegendsChecked;
    bool _dreamsOfLegendsCheckedRead;
    (DateTime ReadAt, string Root, ShokuhoInstall? Shokuho, bool? BuiltWithDreams, bool? BuiltFull)? _dreamsOfLegendsShown;

    (string Setup, long Pack, long Full)? _shogunateEditionSpace;
    string? _shogunateEditionSpaceSizing;

    (DateTime ReadAt, string Root, ShogunateEditionBuilt Built)? _editionBuiltShown;
    (DateTime ReadAt, string Root, bool Prepared)? _editionShadersShown;
    IReadOnlyList<string> _steamLibraries;
    ToolStripMenuItem _ck3Status;
    ToolStripMenuItem _bannerlordStatus;
    ToolStripMenuItem _battleStatus;
    ToolStripMenuItem _removeLoadingScreen;
    ToolStripMenuItem _thaw;
    ToolStripMenuItem _thawBannerlord;
    bool _announcedReady;
    volatile bool _working;
    LoadingWindow.Look _returnLook;
    BattleReturnCover? _returnCover;

    GameFreeze? _freeze;
    GameFreeze? _bannerlordFreeze;
    bool _saidBannerlordReleased;
    bool _saidBannerlordHoldFailed;
    DateTime? _bannerlordMinimiseAsked;
    Ck3EffectKeys? _effectKeys;
    string? _effectKeysFrom;
    string? _hostLeaseId;
    string? _hostLeaseExchangeDirectory;
    volatile FoughtBattle? _fought;
    bool _saidAlreadyFought;
    volatile DuelSnapshot? _foughtDuel;
    bool _saidDuelFought;
    OverlayAnchor? _loggedAnchor;
    bool _loggedDimmed;
    IntPtr _loggedWindow;
    MainWindow _window;
    bool _watchBegun;
    /// <summary>
    /// These are readonly, so only a constructor or a field initialiser can assign them.
    /// </summary>
    readonly SynchronizationContext _ui;
    readonly GameLocations _locations;
    readonly GameStarter _starter;
    readonly BattleWatcher _battles;
    readonly NotifyIcon _tray;
    readonly System.Windows.Forms.Timer _poll;
    readonly OverlayButton _button;
    readonly HostSettings _settings;
    volatile bool _startingCk3;
    volatile bool _startingBannerlord;
    volatile bool _generatingRealmBanners;
    volatile bool _realmBannersReady;
    double _realmBannerProgress;
    int _realmBannerStatusVersion;
    volatile bool _realmBannersStale;
    int _realmBannerRecheckRunning;
    int _realmBannerRecheckAsked;
    bool _ck3WasRunning;

    // ---- Shōgun's Blade ----

    volatile bool _buildingShogunsBlade;
    volatile bool _shogunsBladeBuildFailed;
    double _shogunsBladeProgress;
    ShogunsBladeStamp _shogunsBladeStamp;

    /// <summary>
    /// Reports whether the add-on with this id may be staged. readyOf answers for other ids. When
    /// readyOf is null, the method calls itself instead.
    /// </summary>
    bool AddOnReadyForStaging(string id, Func<string, bool>? readyOf = null)
    {
        // The id is compared ignoring case, so "jalledexlatecultures" also takes this branch. A
        // null from LateCulturesNow counts as not ready.
        if (string.Equals(id, "JalleDexLateCultures", StringComparison.OrdinalIgnoreCase))
        {
            return LateCulturesNow()?.Ready ?? false;
        }

        if (BannerlordModuleFolder.IsCultureFlavour(id))
        {
            // If no Bannerlord install is known, the root is null and the flavour pack counts as
            // not ready.
            var root = _locations.Known(InstalledGame.Bannerlord)?.Root;
            // Both the Built and Enabled states count as ready; every other FlavourPackState does
            // not.
            return root != null
                && FlavourPackInstall.Status(root, id, null).State is FlavourPackState.Built or FlavourPackState.Enabled;
        }

        if (string.Equals(id, "ShogunsBladeShogunate", StringComparison.OrdinalIgnoreCase))
        {
            // Example: when readyOf is null, this calls AddOnReadyForStaging("ShogunsBlade"),
            // which skips the earlier branches and reaches the install check at the end. When
            // readyOf is supplied, it is asked instead.
            var shogunsBladeReady = (readyOf ?? (other => AddOnReadyForStaging(other)))("ShogunsBlade");
            // The edition is ready only when WhyNotReady yields null, given the ShogunsBlade
            // answer, the built state and the shader state.
            return ShogunateEditionReadiness.WhyNotReady(shogunsBladeReady, ShogunateEditionBuiltNow(), ShogunateEditionShadersPreparedNow()) is null;
        }

        if (string.Equals(id, "KingsArms", StringComparison.OrdinalIgnoreCase))
        {
            // Only KingsArmsBuilt.Current passes; any other value blocks staging.
            return RoyalWeaponsBuilt == KingsArmsBuilt.Current;
        }

        if (!string.Equals(id, "ShogunsBlade", StringComparison.OrdinalIgnoreCase))
        {
            // Any id not matched above or here counts as ready by default.
            return true;
        }

        var bannerlord = _locations.Known(InstalledGame.Bannerlord);
        // The out value from ShippedStamp is discarded; only the returned stamp is used.
        var stamp = ShippedStamp(out _);
        // All three conditions must hold: a known Bannerlord install, a non-null stamp, and an
        // install check that reports Current.
        return bannerlord != null
            && stamp != null
            && ShogunsBladeInstall.Check(bannerlord.Root, stamp) == ShogunsBladeBuilt.Current;
    }

    /// <summary>
    /// The edition is requested only when both settings are true.
    /// AddOnModules.FieldsShogunateEdition makes the final decision, using the readiness signal and
    /// the running process identity.
    /// </summary>
    bool UseShogunateEdition(BannerlordReady signal, ProcessInstanceIdentity running) =>
        AddOnModules.FieldsShogunateEdition(_settings.ShogunateEditionChosen && _settings.ShogunateEditionEnabled, signal, running);
}
