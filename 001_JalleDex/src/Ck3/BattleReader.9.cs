using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>The reader's state: the process, its layout, each class's databases, and what it keeps between reads.</summary>
public sealed partial class BattleReader
{
    private const int MostSteps = 64;
    private const int MostBattleResults = 100_000;
    private const int MostInAList = 100_000;
    private const int MostBaronies = 20_000;
    private const int MostOfAnything = 100_000_000;
    private const int MaxKnightsRead = 1_000;
    private const double MostWinterSeverity = 1.0;
    /// <summary>The key <see cref="CoatOfArmsOf"/> takes for a house's own arms: the prefix and the house's handle.</summary>
    public const string HouseArmsKeyPrefix = "house:";

    private readonly Ck3Process _process;
    private readonly Ck3Layout _layout;
    private readonly Ck3RefDatabase _databases;
    private readonly IReadOnlyList<long> _combatDbs, _armyDbs, _regimentDbs, _cRegimentDbs, _unitDbs, _characterDbs,
        _titleDbs, _warDbs, _houseDbs, _dynastyDbs, _cultureDbs, _greatHolyWarDbs, _subjectContractDbs;
    private readonly IReadOnlyList<long> _playerObjects;
    private readonly Lazy<Ck3Titles?> _titles;
    private readonly Lazy<Ck3Names?> _names;
    private readonly Ck3HeldTitles _directTitles;
    private readonly Dictionary<int, LiveCharacter> _characterCache = new();
    private readonly Dictionary<int, LiveRite?> _riteCache = new();
    private readonly Dictionary<int, (string?, string?)> _cultureCache = new();
    private readonly Dictionary<long, (string? Name, string? BaseType)> _typeCache = new();
    private HashSet<long>? _provinceVtables;
    private HashSet<long>? _menAtArmsTypeVtables;
    private Ck3HeldTitles? _heldTitles;
    private Dictionary<string, long>? _titlesByKey;
    private Ck3CoatOfArmsReader? _coatOfArms;
    private bool _triedCoatOfArms;
    private Lazy<bool?>? _dynastyNamedRealms;

    /// <summary>
    /// Find the databases (from the cache when this same process was opened before, else from the game)
    /// and the player objects, the locator's first.
    /// </summary>
    public BattleReader(Ck3Process process, Ck3Image image, Ck3Layout layout, Ck3DatabaseCache cache,
        IProgress<Ck3ScanProgress>? progress = null, ICk3SingletonLocator? locator = null)
    {
        _process = process ?? throw new ArgumentNullException(nameof(process));
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _databases = new Ck3RefDatabase(process, image, layout, progress, locator);
        long moduleBase = process.ModuleBase.ToInt64();
        if (cache?.Load(process.Pid, moduleBase, layout) is { Count: > 0 } remembered)
        {
            _databases.Seed(remembered);
            UsedCache = true;
        }
        _combatDbs = _databases.Find("CCombat");
        _armyDbs = _databases.Find("CArmy");
        _regimentDbs = _databases.Find("CArmyRegiment");
        _cRegimentDbs = _databases.Find("CRegiment");
        _unitDbs = _databases.Find("CUnit");
        _characterDbs = _databases.Find("CCharacter");
        _titleDbs = _databases.Find("CLandedTitle");
        _warDbs = _databases.Find("CWar");
        _houseDbs = _databases.Find("CDynastyHouse");
        _dynastyDbs = _databases.Find("CDynasty");
        _cultureDbs = _databases.Find("CCulture");
        _greatHolyWarDbs = _databases.Find("CGreatHolyWar");
        _subjectContractDbs = _databases.Find("CSubjectContract");
        if (!UsedCache && DatabasesResolved) cache?.Save(process.Pid, moduleBase, layout, _databases.Found);

        string note = string.Empty;
        var players = locator?.Locate(new[] { "CJominiPlayer" }, out note);
        _playerObjects = players is not null && players.TryGetValue("CJominiPlayer", out var located) ? located : Array.Empty<long>();
        ScanNote = (UsedCache ? "databases from the cache" : "databases read from the game")
            + (string.IsNullOrEmpty(note) ? string.Empty : "; " + note);

        _titles = new Lazy<Ck3Titles?>(() => TryLoad(() => Ck3Titles.Load(Ck3Files.Mounted(process.ExePath))));
        _names = new Lazy<Ck3Names?>(() => TryLoad(() => Ck3Names.Load(Ck3Files.Mounted(process.ExePath))));
        _directTitles = new Ck3HeldTitles(process, layout, new Dictionary<int, long>(), false, AddressOfCharacter);
    }

    /// <summary>Whether the databases came out of the on-disk cache rather than a read of the game.</summary>
    public bool UsedCache { get; }

    /// <summary>The open's own account of how it found the databases and the player.</summary>
    public string ScanNote { get; }

    // The game's files are optional to every read: one that will not load leaves its names unread.
    private static T? TryLoad<T>(Func<T> load) where T : class
    {
        try { return load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException) { return null; }
    }

    private Func<int, long?> ResolveCharacter => handle => ResolveNewest(_characterDbs, "CCharacter", _layout.CharacterId, handle);

    private long? GameStateRva(out string why)
    {
        var globals = Ck3DatabaseGlobals.For(_layout.Tables, out why);
        if (globals.TryGetValue(Ck3DatabaseGlobals.GameState, out var rva)) return rva;
        why = why.Length > 0 ? why : $"the game state's global is not known for CK3 {_layout.Build}";
        return null;
    }

    /// <summary>The events CK3 holds pending; those whose key passes <paramref name="inFull"/> are read whole.</summary>
    public Ck3PendingEventsReading ReadPendingEvents(Ck3ReadRecorder? recorder = null, Func<string, bool>? inFull = null)
    {
        if (Ck3Duel.For(_layout.Tables, out var why) is not { } route || GameStateRva(out why) is not { } gameState)
            return new Ck3PendingEventsReading(Ck3PendingEventsStatus.Unreadable, why, null, Array.Empty<Ck3PendingEvent>());
        var resolve = ResolveCharacter;
        return Ck3PendingEvents.Read(recorder ?? (ICk3Memory)_process, _layout, route, gameState,
            recorder?.Remember(resolve) ?? resolve, x => ReadCharacterFull(x).Name, inFull);
    }

    /// <summary>What CK3's activity window shows, or why it cannot be told.</summary>
    public Ck3ActivityViewReading ReadActivityView(Ck3ReadRecorder? recorder = null)
    {
        if (Ck3Duel.For(_layout.Tables, out var why) is not { } route) return new(why, null!, null!);
        if (Ck3ActivityView.For(_layout.Tables, out why) is not { } view) return new(why, null!, null!);
        return Ck3ActivityView.Read(recorder ?? (ICk3Memory)_process, route, view);
    }

    /// <summary>The duel the game holds right now.</summary>
    public Ck3DuelReading ReadDuel(Ck3ReadRecorder? recorder = null)
    {
        if (Ck3Duel.For(_layout.Tables, out var why) is not { } route || GameStateRva(out why) is not { } gameState)
            return new Ck3DuelReading(Ck3DuelStatus.Unreadable, why);
        var resolve = ResolveCharacter;
        return Ck3Duel.Read(recorder ?? (ICk3Memory)_process, _layout, route, gameState,
            recorder?.Remember(resolve) ?? resolve, x => ReadCharacterFull(x).Name);
    }

    /// <summary>The realm of each army's owner and commander, keyed by character; those that do not read are left out.</summary>
    private Dictionary<int, LiveRealmName> LeaderRealms(IReadOnlyList<LiveArmy> armies)
    {
        var realms = new Dictionary<int, LiveRealmName>();
        foreach (var (handle, source) in armies.Select(a => (a.OwnerHandle, RealmParticipantSource.ArmyOwner))
                     .Concat(armies.Select(a => (a.CommanderHandle, RealmParticipantSource.ArmyCommander))))
        {
            if (PackedHandle.IsPresent(handle) && !realms.ContainsKey(handle) && RealmNameFrom(handle, source) is { } realm)
                realms.Add(handle, realm);
        }
        return realms;
    }

    /// <summary>Who holds the besieged fort: its occupant when it is occupied, else the holder of the county over its barony.</summary>
    public LiveSiegeDefender SiegeDefender(LiveSiege siege)
    {
        if (PackedHandle.IsPresent(siege.Occupant))
            return new LiveSiegeDefender(siege.Occupant, true, $"province {siege.Province} is occupied by character {siege.Occupant}");
        return CountHolderOf(siege.Province, siege.BaronyTitle, out var why) is { } holder
            ? new LiveSiegeDefender(holder, false, $"character {holder} holds the county over province {siege.Province}")
            : new LiveSiegeDefender(-1, false, why);
    }

    /// <summary>A ruler's capital barony title's address, through his realm.</summary>
    private long? CapitalTitleOf(int ruler, out int capital, out string why)
    {
        capital = -1;
        if (AddressOfCharacter(ruler) is not { } address || _process.ReadInt64(address + _layout.CharacterRealm) is not { } realm)
        { why = $"character {ruler} did not resolve"; return null; }
        if (realm == 0 || !IsPointer(realm) || _process.ReadInt32(realm + _layout.RealmCapitalBarony) is not { } barony
            || PackedHandle.IsAbsent(barony))
        { why = $"character {ruler} has no capital barony"; return null; }
        capital = barony;
        if (ResolveNewest(_titleDbs, "CLandedTitle", _layout.TitleId, barony) is not { } title)
        { why = $"character {ruler}'s capital {barony} did not read"; return null; }
        why = string.Empty;
        return title;
    }

    private Ck3HeldTitles.Held? CapitalBaronyOf(int ruler) =>
        CapitalTitleOf(ruler, out var capital, out _) is { } title ? _directTitles.AtVerifiedAddress(capital, title) : null;

    /// <summary>The province of a character's capital barony, or null with the reason.</summary>
    public int? CapitalProvinceOf(int character, out string? why)
    {
        if (CapitalTitleOf(character, out var capital, out var no) is not { } title) { why = no; return null; }
        if (ProvinceOfTitle(title) is not { } province || _process.ReadInt32(province + _layout.LocationProvince) is not { } id)
        { why = $"character {character}'s capital {capital} has no readable province"; return null; }
        why = null;
        return id;
    }

    /// <summary>Whether a character's seat is the given province: his capital is there.</summary>
    private LiveWhereabouts WhereaboutsOf(int character, int province)
    {
        var capital = CapitalProvinceOf(character, out var why);
        return capital == province
            ? new LiveWhereabouts(character, true, $"province {province} is character {character}'s capital")
            : new LiveWhereabouts(character, false, capital is null ? why ?? string.Empty
                : $"character {character}'s capital is province {capital}, not {province}");
    }
}
