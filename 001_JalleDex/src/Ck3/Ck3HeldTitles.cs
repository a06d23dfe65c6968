using JalleDex.Core.Ck3;
using System.Runtime.InteropServices;

namespace JalleDex.Ck3;

/// <summary>
/// The landed titles themselves, read out of the game's memory instead of out of
/// files.
///
/// Where a file's account is a declaration of intent, memory's account is what the
/// game is actually holding at this instant -- which, for a succession, is exactly
/// the thing at issue.
///
/// <para>The title database is walked once and then held as a shape of its own --
/// an address for each title, and the titles each holder holds -- so everything
/// built downstream is an answer about the machine's memory.</para>
/// </summary>
public sealed class Ck3HeldTitles
{
    private readonly ICk3Memory _process;
    private readonly Ck3Layout _layout;
    private readonly IReadOnlyDictionary<int, long> _titles;
    private readonly Func<int, long?>? _resolveCharacter;
    private readonly bool _titlesComplete;
    private readonly string? _sweepWhy;
    private Dictionary<int, List<int>>? _byHolder;
    private Dictionary<string, int>? _byKey;
    private bool _indexComplete = true;
    private int _holdersRefused;

    /// <summary>Holders named in memory that did not resolve to anyone.
    /// Their counts were real and their people are unknown, so those titles
    /// publish against no one, exactly like titles with no holder at all.</summary>
    private int _holdersUnresolved;

    /// <summary>Which holders those unresolved titles named. A title with no
    /// holder tells you something; a title whose holder cannot be named tells
    /// you it may be somebody's, which is all that distinguishes "holds nothing"
    /// from "we do not know who holds this".</summary>
    private HashSet<int>? _unresolvedHolders;

    public Ck3HeldTitles(ICk3Memory process, Ck3Layout layout,
        IReadOnlyDictionary<int, long> titles, bool titlesComplete = true,
        Func<int, long?>? resolveCharacter = null)
    {
        _process = process ?? throw new ArgumentNullException(nameof(process));
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _titles = titles ?? throw new ArgumentNullException(nameof(titles));
        // The overload without a sweep assumes a complete title set unless told otherwise.
        _titlesComplete = titlesComplete;
        _resolveCharacter = resolveCharacter;
    }

    /// <summary>
    /// Against a database sweep, and gated by it. A title database that today's
    /// build cannot read is one whose census is zero; a zero census must say
    /// <i>cannot answer</i>, not <i>nobody holds anything</i>.
    /// </summary>
    public Ck3HeldTitles(ICk3Memory process, Ck3Layout layout,
        IReadOnlyDictionary<int, long> titles, Ck3RefDatabase.SweepCensus sweep,
        Func<int, long?>? resolveCharacter = null)
        : this(process, layout, titles, sweep.Complete, resolveCharacter)
    {
        // Only this overload supplies a reason for a partial sweep.
        _sweepWhy = sweep.Why;
        Sweep = sweep;
    }

    /// <summary>How the title sweep went, when it ran knowing that. Null only for the
    /// overload that is handed no sweep.</summary>
    public Ck3RefDatabase.SweepCensus? Sweep { get; }

    /// <summary>Titles whose addresses are known.</summary>
    public int Count => _titles.Count;

    /// <summary>Characters who hold at least one title.</summary>
    public int Holders => (_byHolder ??= BuildIndex()).Count;

    /// <summary>The holders themselves.</summary>
    public IReadOnlyCollection<int> HolderIds => (_byHolder ??= BuildIndex()).Keys;

    /// <summary>Handles of the titles a character holds.</summary>
    public IReadOnlyList<int> TitleIdsOf(int characterId)
        => (_byHolder ??= BuildIndex()).TryGetValue(characterId, out var ids) ? ids.ToArray() : Array.Empty<int>();

    /// <summary>By full key, which is how most of the game names a title.
    ///
    /// Built once over every title in the database.
    ///
    /// Returns null for a title the sweep never yielded.</summary>
    public Held ByKey(string key)
    {
        // Blank keys return before the map is built.
        if (string.IsNullOrWhiteSpace(key)) return null!;
        if (_byKey is null)
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var (id, title) in _titles)
            {
                // A title whose definition does not read has no key and can never be found by key.
                var k = KeyOf(title);
                // Two titles answering to one full key means two different
                // structs claim each other's name, which no sane game state
                // produces. First one wins, deterministically.
                if (k is not null && !map.ContainsKey(k)) map[k] = id;
            }
            _byKey = map;
        }
        // A key in the map can still fail verification on this read, so a mapped key may yield
        // null.
        return _byKey.TryGetValue(key, out var titleId) ? ById(titleId)! : null!;
    }

    /// <summary>Titles whose holder was named in memory and did not resolve to anyone.
    /// Their counts were real; their people are what the memory could not say.</summary>
    public int HoldersUnresolved
    {
        get
        {
            // The counters are only filled in by `BuildIndex`, so it is forced here before
            // reading.
            _byHolder ??= BuildIndex();
            return _holdersUnresolved;
        }
    }

    /// <summary>Why an answer that reads nothing also names nobody, when that is
    /// the case -- the title sweep was partial, titles the sweep did give were
    /// refused the index, or holders were named who did not resolve. Null when the
    /// answer is as complete as it can be.</summary>
    public string? WhyListIncomplete
    {
        get
        {
            // This must come first: when titles exist it builds the index, which fills
            // `_holdersUnresolved` before the next line reads it.
            var why = WhyUnanswerable;
            if (_holdersUnresolved == 0) return why;
            var unresolved = $"{_holdersUnresolved:N0} title(s) name a holder whose character could " +
                "not be resolved, so those people are missing from the list";
            return why is null ? unresolved : why + "; " + unresolved;
        }
    }

    /// <summary>
    /// Titles whose holder field would not read. Nothing is claimed about who holds
    /// them and nothing is asserted gone.
    /// </summary>
    public int HoldersRefused
    {
        get
        {
            _byHolder ??= BuildIndex();
            return _holdersRefused;
        }
    }

    /// <summary>
    /// What a character holds <i>says they are</i>. The primary title is the highest tier; among
    /// equals, the lowest id, so the answer is the same on every read.
    /// </summary>
    public Held? PrimaryOf(int characterId)
    {
        // Titles that cannot be named are dropped by `All`, so this can return a lower title than
        // the character really holds. `CompletePrimaryOf` refuses in that case instead.
        if (PackedHandle.IsAbsent(characterId)) return null;
        return All(characterId)
            .OrderByDescending(h => h.Tier)
            .ThenBy(h => h.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// The primary title, only when the whole answer is known: the sweep and the index are
    /// complete, the character is not among the unresolved holders, and every title they
    /// hold can be named. Null otherwise.
    /// </summary>
    public Held? CompletePrimaryOf(int characterId)
    {
        if (PackedHandle.IsAbsent(characterId) || !Known) return null;
        var byHolder = _byHolder ??= BuildIndex();
        // The completeness flags are only meaningful after the index has been built on the line
        // above.
        if (!_titlesComplete || !_indexComplete) return null;
        if (_unresolvedHolders is not null && _unresolvedHolders.Contains(characterId)) return null;
        // A character with no indexed titles gets null here rather than a claim that they hold
        // nothing; `HoldsAny` answers that question.
        if (!byHolder.TryGetValue(characterId, out var ids) || ids.Count == 0) return null;

        var held = new List<Held>(ids.Count);
        foreach (var id in ids)
        {
            // One title that cannot be named voids the answer, since it might outrank every title
            // that can.
            if (ById(id) is not { } h) return null;
            held.Add(h);
        }
        return held
            .OrderByDescending(h => h.Tier)
            .ThenBy(h => h.Id)
            .FirstOrDefault();
    }

    /// <summary>Is the empty answer an honest reading? False while the title database yielded no titles — at which point "holds none" means "could not see".</summary>
    public bool Known => _titles.Count > 0;

    /// <summary>
    /// Why an <i>empty</i> answer from this read cannot be published as a fact about the world.
    ///
    /// A non-null reason means: the list is empty because it could not be answered,
    /// and an empty list must not be declared.
    /// </summary>
    public string? WhyUnanswerable
    {
        get
        {
            // Returns without building the index, so `HoldersRefused` and `HoldersUnresolved` stay
            // unread until something asks for them.
            if (!Known) return "CK3's title database yielded no titles at all";

            // Asking the holders is the only way to know whether an empty answer is honest.
            _byHolder ??= BuildIndex();
            if (_indexComplete && _titlesComplete) return null;
            var parts = new List<string>(2);
            if (!_titlesComplete)
                parts.Add(_sweepWhy is null
                    ? "the title sweep was partial"
                    : "the title sweep was partial (" + _sweepWhy + ")");
            // For example, "3 of 1,200 titles would not say who holds them", with `N0` adding
            // group separators.
            if (!_indexComplete)
                parts.Add($"{_holdersRefused:N0} of {_titles.Count:N0} titles would not say who holds them");
            return string.Join("; ", parts);
        }
    }

    /// <param name="characterId">A character handle.</param>
    /// <returns>
    /// <list type="bullet">
    /// <item><c>true</c> &mdash; a title in this memory names this character its holder.</item>
    /// <item><c>false</c> &mdash; the titles were readable, the sweep and the index are complete,
    /// and none of them names this character its holder.</item>
    /// <item><c>null</c> &mdash; the titles could not be read at all, the character was named
    /// as a holder and did not resolve, or the sweep or the index was partial.</item>
    /// </list>
    /// </returns>
    public bool? HoldsAny(int characterId)
    {
        // An absent handle can never be named a holder, so this is a firm false, not unknown.
        if (PackedHandle.IsAbsent(characterId)) return false;
        if (!Known) return null;
        // A title naming this character is proof even when the sweep or index was partial, so this
        // is checked before completeness.
        if ((_byHolder ??= BuildIndex()).TryGetValue(characterId, out var ids) && ids.Count > 0)
            return true;

        // A holder that was named and did not resolve to anyone is not the same as a
        // holder that was absent: the memory said somebody held the title and did not
        // say who. That is not evidence against this character.
        if (_unresolvedHolders is not null && _unresolvedHolders.Contains(characterId))
            return null;

        // A database that did not read to the end says "partial" about every answer
        // it could have given: a character in it is not known to hold none.
        if (!_titlesComplete || !_indexComplete) return null;

        return false;
    }

    /// <summary>
    /// Every title this memory names the character as holder of, where the title can be named.
    /// </summary>
    public IReadOnlyList<Held> All(int characterId)
    {
        // A character missing from the index gets an empty list, which does not tell "holds none"
        // apart from "could not tell"; `HoldsAny` does.
        if (!(_byHolder ??= BuildIndex()).TryGetValue(characterId, out var ids))
            return Array.Empty<Held>();

        var held = new List<Held>(ids.Count);
        foreach (var id in ids)
        {
            var h = ById(id);
            if (h is not null) held.Add(h);
        }
        return held;
    }

    /// <summary>Titles this memory holds for a character that cannot be named, each with
    /// the reason it could not be. Each is published rather than absent, so the gap is a
    /// fact rather than a silent omission.</summary>
    public IReadOnlyList<Unnameable> UnnameableFor(int characterId)
    {
        if (!(_byHolder ??= BuildIndex()).TryGetValue(characterId, out var ids))
            return Array.Empty<Unnameable>();

        var unnameable = new List<Unnameable>();
        foreach (var id in ids)
        {
            if (ById(id) is not null) continue;
            if (!_titles.TryGetValue(id, out var address)) { unnameable.Add(new(id, "not in the swept title set", null, null)); continue; }
            var name = DisplayNameAt(address);
            if (DefinitionOf(address) is not { } definition) { unnameable.Add(new(id, "its definition would not read", null, name)); continue; }

            var key = StdString(definition + _layout.TitleDefinitionKey);
            // The tier is read raw here so each refusal can say which value it saw. The checks run
            // in the same order as `ReadVerified`, so the reason given is the first check that
            // fails.
            var tierValue = _process.ReadInt32(definition + _layout.TitleDefinitionTier);
            if (string.IsNullOrEmpty(key)) unnameable.Add(new(id, "its key would not read", null, name));
            else if (key.Length < 3 || key[1] != '_') unnameable.Add(new(id, "its key is not <tier>_<name>", key, name));
            else if (tierValue is null) unnameable.Add(new(id, "its tier would not read", key, name));
            else if (tierValue == 6) unnameable.Add(new(id, "CK3 ranks it hegemony, a rank we do not model", key, name));
            else if (tierValue is 0 or 7) unnameable.Add(new(id, $"CK3 has set no valid tier on it (reads {tierValue})", key, name));
            else if (TierAt(definition) is null) unnameable.Add(new(id, $"its tier {tierValue} is not a rank we name", key, name));
            else if (NameAt(address, _layout.TitleCustomName) is null)
                unnameable.Add(new(id, "the player renamed it and the custom name would not read", key, name));
            else unnameable.Add(new(id, "refused once and reads now", key, name));
        }
        return unnameable;
    }

    /// <summary>A title, where it can be named. A null result means the title is not in
    /// the swept set or could not be read.</summary>
    public Held? ById(int id)
    {
        if (!_titles.TryGetValue(id, out var address)) return null;
        return ReadVerified(id, address);
    }

    /// <summary>The title's holder field, read now; a title not swept reads as unread.</summary>
    public HolderReading HolderOf(int id)
    {
        if (!_titles.TryGetValue(id, out var title) || _process.ReadInt32(title + _layout.TitleHolder) is not { } raw)
            return new HolderReading(false, 0);
        return new HolderReading(true, raw,
            PackedHandle.IsAbsent(raw) || _resolveCharacter is null || _resolveCharacter(raw) is not null);
    }

    /// <summary>One title read at <paramref name="address"/>, only when the struct there
    /// carries this title's handle; null when it carries any other, or when it does not read.
    /// </summary>
    public Held? AtVerifiedAddress(int id, long address)
    {
        // Checking the handle at the address first makes sure a stale or wrong address is never
        // read as this title.
        if (PackedHandle.IsAbsent(id) || address <= 0x10000
            || _process.ReadInt32(address + _layout.TitleId) != id)
            return null;
        return ReadVerified(id, address);
    }

    private Held? ReadVerified(int id, long address)
    {
        if (DefinitionOf(address) is not { } definition) return null;

        var key = StdString(definition + _layout.TitleDefinitionKey);
        // The key must look like `<tier>_<name>` with at least one character of name. "k_x"
        // passes; "kx" and "k_" do not.
        if (string.IsNullOrEmpty(key) || key.Length < 3 || key[1] != '_') return null;

        if (TierAt(definition) is not { } tier) return null;

        // Null means the custom name field did not read, which refuses the whole title. Empty
        // means the player has not renamed it, so the base name and article are used.
        var custom = NameAt(address, _layout.TitleCustomName);
        if (custom is null) return null;
        // A custom name carries no article. This keeps `Place` from putting the game's article in
        // front of a player's name.
        return new Held(id, key, tier,
            custom.Length > 0 ? custom : NameAt(address, _layout.TitleName) ?? string.Empty,
            custom.Length > 0 ? string.Empty : NameAt(address, _layout.TitleArticle) ?? string.Empty,
            DefiniteFormAt(address));
    }

    private string? NameAt(long title, int field)
        => Ck3Block.TitleNames(_process, _layout, title) is { } names ? StdString(names + field) : null;
    /// <summary>The recorded article flag, null when it does not read.</summary>
    private bool? DefiniteFormAt(long title)
    {
        // Only one byte is read, and any nonzero value means true.
        var raw = _process.Read(title + _layout.TitleDefiniteForm, 1);
        return raw is { Length: > 0 } ? (bool?)(raw[0] != 0) : null;
    }

    private string? DisplayNameAt(long title)
    {
        var custom = NameAt(title, _layout.TitleCustomName);
        // Unlike `ReadVerified`, a custom name that does not read falls back to the base name,
        // because this name only labels a refusal.
        return string.IsNullOrEmpty(custom) ? NameAt(title, _layout.TitleName) : custom;
    }

    /// <summary>
    /// Values at or below 0x10000, or at or above 0x7fffffffffff, are treated as not being a
    /// pointer at all.
    /// </summary>
    private long? DefinitionOf(long title) => _process.ReadInt64(title + _layout.TitleDefinition) is { } v && v > 0x10000 && v < 0x7fffffffffff ? v : null;

    private string? KeyOf(long title)
        => DefinitionOf(title) is { } d ? StdString(d + _layout.TitleDefinitionKey) : null;

    /// <summary>
    /// The title's rank, read from its definition's tier field. Any value outside
    /// barony through empire returns <c>null</c> rather than naming a rank the data
    /// does not say.
    /// </summary>
    private TitleTier? TierAt(long definition)
        => _process.ReadInt32(definition + _layout.TitleDefinitionTier) switch
        {
            1 => TitleTier.Barony,
            2 => TitleTier.County,
            3 => TitleTier.Duchy,
            4 => TitleTier.Kingdom,
            5 => TitleTier.Empire,
            _ => null,
        };

    private string? StdString(long address) => Ck3String.Read(_process, address);

    /// <summary>
    /// Runs once per instance, through the lazy `??=` at each caller, and resets every counter
    /// first. That way the counts always describe a single pass over `_titles`.
    /// </summary>
    private Dictionary<int, List<int>> BuildIndex()
    {
        // byHolder[holder] = titles. The holder back-reference lives inside the
        // struct, so follow it there and group by what we find, keyed by the
        // title id we were told the struct is.
        _indexComplete = true;
        _holdersRefused = 0;
        _holdersUnresolved = 0;
        // `_holdersUnresolved` counts titles, while this set holds distinct characters. One
        // unresolved character holding three titles gives a count of 3 and a set of 1.
        _unresolvedHolders = new();
        var map = new Dictionary<int, List<int>>();
        foreach (var (id, title) in _titles)
        {
            if (_process.ReadInt32(title + _layout.TitleHolder) is not { } raw)
            {
                // This title's holder field would not read, so the index cannot
                // say that nobody holds it: the index is incomplete.
                _indexComplete = false;
                _holdersRefused++;
                continue;
            }
            // An absent handle reads as "held by nobody". That is a complete answer, so it leaves
            // `_indexComplete` alone.
            if (PackedHandle.IsAbsent(raw)) continue;

            // A holder that was named and does not resolve to anyone is evidence,
            // and is kept as such rather than silently dropped.
            if (_resolveCharacter is not null && _resolveCharacter(raw) is null)
            {
                _holdersUnresolved++;
                _unresolvedHolders.Add(raw);
                continue;
            }
            if (!map.TryGetValue(raw, out var list)) map[raw] = list = new();
            list.Add(id);
        }
        return map;
    }

    /// <param name="Key"><c>&lt;tier&gt;_&lt;something&gt;</c>. Do not derive a name from the key.</param>
    public sealed record Held(int Id, string Key, TitleTier Tier, string Name, string Article,
        bool? DefiniteForm = null)
    {
        /// <summary>The name with its article in front, unless the name already starts with it.</summary>
        public string Place => !string.IsNullOrEmpty(Article) && !Name.StartsWith(Article, StringComparison.OrdinalIgnoreCase)
            ? Article + Name
            : Name;

        /// <summary>"of" and the place, or empty when there is no name.</summary>
        public string Of => !string.IsNullOrEmpty(Name) ? "of " + Place : string.Empty;
    }

    /// <summary>One reading of a title's holder field.
    ///
    /// A field that did not read, or a holder that was named and did not resolve,
    /// is unknown -- never "held by nobody".</summary>
    public readonly record struct HolderReading(bool Read, int Holder,
        bool Resolved = true)
    {
        /// <summary>
        /// `Held` and `Unknown` are not opposites: a read field with an absent holder is neither,
        /// and it prints as "held by nobody".
        /// </summary>
        public bool Held => Read && PackedHandle.IsPresent(Holder) && Resolved;
        public bool Unknown => !Read || (PackedHandle.IsPresent(Holder) && !Resolved);
        public override string ToString() => !Read ? "UNREAD"
            : !PackedHandle.IsPresent(Holder) ? "held by nobody"
            : !Resolved ? $"named {Holder}, who does not resolve"
            : $"held by {Holder}";
    }

    /// <param name="Why">Why this title cannot be named.</param>
    public sealed record Unnameable(int Id, string Why, string? Key, string? Name);

    /// <summary>
    /// Counts from sweeping the titles' holder field, by what each holder field read as
    /// and how many of those resolved to a character.
    /// </summary>
    public readonly record struct HolderCensus(
        int Titles, int Unreadable, int Absent, int Zero, int ZeroResolved,
        int Generational, int GenerationalResolved, int Ordinary, int OrdinaryResolved,
        int HighestGeneration);
}
