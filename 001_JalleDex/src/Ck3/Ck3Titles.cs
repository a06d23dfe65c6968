using System.Text.RegularExpressions;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Title-aware name styling from CK3's own data: <c>common/landed_titles/*.txt</c> gives every title its
/// <c>definite_form</c>, its provinces and its <c>cultural_names</c>; the localisation tables give the names and honorific
/// words; flavorization (<see cref="Ck3Flavorization"/>) and culture heritage (<see cref="Ck3CultureHeritage"/>) pick the
/// honorific per government, tier, sex, culture and domicile.
/// </summary>
public sealed class Ck3Titles
{
    private readonly Ck3Names _text;
    private readonly Dictionary<(string, string), string> _cultural;
    private readonly HashSet<string> _definite;
    private readonly Dictionary<int, string> _provinceTitle;
    private readonly Dictionary<string, int> _baronyProvince;
    private readonly Dictionary<int, string[]> _provinceChain;
    private readonly Dictionary<string, List<int>> _countyProvinces;
    private readonly Ck3Flavorization _flavor;
    private readonly Ck3CultureHeritage _cultures;

    private Ck3Titles(
        Ck3Names text,
        Dictionary<(string, string), string> cultural,
        HashSet<string> definite,
        Dictionary<int, string> provinceTitle,
        Dictionary<int, string[]> provinceChain,
        IReadOnlyList<int> provinceOrder,
        Ck3Flavorization flavor = null,
        Ck3CultureHeritage cultures = null)
    {
        _text = text;
        _cultural = cultural;
        _definite = definite;
        _provinceTitle = provinceTitle;
        _provinceChain = provinceChain;
        // Each county's provinces in file order — the first one is the county's capital.
        _countyProvinces = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        // The order is the order of first sighting across all files, so a county's capital is its
        // first province met. Provinces with no c_ in their chain are left out.
        foreach (var province in provinceOrder)
        {
            var county = CountyOf(province);
            if (county is null) continue;
            if (!_countyProvinces.TryGetValue(county, out var list))
            {
                list = new List<int>();
                _countyProvinces[county] = list;
            }
            list.Add(province);
        }
        // A barony's province: the lowest province id naming it wins.
        _baronyProvince = new Dictionary<string, int>(StringComparer.Ordinal);
        // Ordering by key makes the lowest province id win when several provinces name the same
        // barony.
        foreach (var (province, barony) in provinceTitle.OrderBy(p => p.Key))
            _baronyProvince.TryAdd(barony, province);
        _flavor = flavor;
        _cultures = cultures;
    }

    /// <summary>A localisation key's value, chained keys and bracket compositions resolved.</summary>
    public string Text(string key) => Resolve(key);

    public int CulturalNames => _cultural.Count;

    public int DefiniteTitles => _definite.Count;

    public int Provinces => _provinceTitle.Count;

    /// <summary>The barony key a province belongs to, or null.</summary>
    public string BaronyKeyOfProvince(int province)
        => _provinceTitle.TryGetValue(province, out var key) ? key : null;

    /// <summary>The province of a barony, or null.</summary>
    public int? ProvinceOfBarony(string baronyKey)
        => baronyKey is not null && _baronyProvince.TryGetValue(baronyKey, out var province) ? province : null;

    /// <summary>The province's de jure chain, innermost title first.</summary>
    public IReadOnlyList<string> DeJureOfProvince(int province)
        => _provinceChain.TryGetValue(province, out var chain) ? chain : Array.Empty<string>();

    /// <summary>The county (<c>c_</c>) a province lies in, or null.</summary>
    public string CountyOf(int province)
        => _provinceChain.TryGetValue(province, out var chain)
            ? chain.FirstOrDefault(t => t.StartsWith("c_", StringComparison.Ordinal))
            : null;

    /// <summary>All provinces of the province's county, capital first.</summary>
    public IReadOnlyList<int> CountyProvincesOf(int province)
    {
        var county = CountyOf(province);
        // The list returned is the stored list itself, not a copy.
        return county is not null && _countyProvinces.TryGetValue(county, out var list) ? list : Array.Empty<int>();
    }

    /// <summary>The name of the barony a province belongs to, with its article.</summary>
    public string PlaceOfProvince(int province, string nameList = null)
        => _provinceTitle.TryGetValue(province, out var key) ? TitleName(key, nameList) : null;

    /// <summary>Whether the province is the first of its county's provinces.</summary>
    public bool IsCountyCapital(int province)
    {
        var provinces = CountyProvincesOf(province);
        // A province outside every county gets an empty list and so is never a capital.
        return provinces is not null && provinces.Count > 0 && provinces[0] == province;
    }

    /// <summary>Whether the title carries its own <c>definite_form = yes</c>.</summary>
    public bool IsDefiniteForm(string titleKey)
        => !string.IsNullOrWhiteSpace(titleKey) && _definite.Contains(titleKey);

    /// <summary>
    /// The configured CK3 installation's title tables, in the language the installation resolves to. Null when
    /// <paramref name="files"/> is null.
    /// </summary>
    public static Ck3Titles Load(JalleDex.Core.Ck3.Ck3Files files)
        => files is null ? null : Load(files, Ck3Language.Resolve(files.ExePath));

    /// <summary>Language-explicit entry point: same discovery as <see cref="Load(JalleDex.Core.Ck3.Ck3Files)"/> for the
    /// given language; null when the installation has no localisation folder for it. Results are cached.</summary>
    public static Ck3Titles Load(JalleDex.Core.Ck3.Ck3Files files, string language)
    {
        // Only this overload throws on null; the language-resolving overload returns null instead.
        if (files is null) throw new ArgumentNullException(nameof(files));
        // The cache key joins the installation key and the language, so each language is loaded
        // once per installation.
        return Cached.GetOrAdd(files.Key + "|" + language, () => files.HasFolder("localization/" + language)
            ? LoadFiles(
                files.Localisation(language, "*_l_" + language + ".yml"),
                files.Files("common/landed_titles", "*.txt", true),
                Ck3Flavorization.Load(files),
                Ck3CultureHeritage.Load(files))
            : null);
    }

    /// <summary>
    /// Reads a game directory directly: <paramref name="englishDirectory"/> is the folder holding the localisation files
    /// (its folder name is the language, <c>english</c> when it has none), <paramref name="landedTitlesDirectory"/> the
    /// install's or a mod's <c>common/landed_titles</c>, and <paramref name="flavorizationDirectory"/> /
    /// <paramref name="culturesDirectory"/> optionally the flavorization and culture folders. Lets the parser run without
    /// a campaign.
    /// </summary>
    public static Ck3Titles LoadFrom(
        string englishDirectory,
        string landedTitlesDirectory,
        string flavorizationDirectory = null,
        string culturesDirectory = null)
    {
        // Trimming a trailing separator keeps ".../english/" from yielding an empty folder name.
        var language = Path.GetFileName(englishDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A blank folder name falls back to english, which then also sets the file pattern
        // *_l_english.yml.
        if (string.IsNullOrWhiteSpace(language)) language = "english";
        return LoadFiles(
            Directory.GetFiles(englishDirectory, "*_l_" + language + ".yml", SearchOption.AllDirectories),
            Directory.Exists(landedTitlesDirectory) ? Directory.GetFiles(landedTitlesDirectory, "*.txt", SearchOption.AllDirectories) : Array.Empty<string>(),
            flavorizationDirectory is not null && Directory.Exists(flavorizationDirectory) ? Ck3Flavorization.LoadFrom(flavorizationDirectory) : null,
            culturesDirectory is not null && Directory.Exists(culturesDirectory) ? Ck3CultureHeritage.LoadFrom(culturesDirectory) : null);
    }

    private static Ck3Titles LoadFiles(IEnumerable<string> localisation, IEnumerable<string> landedTitles, Ck3Flavorization flavor, Ck3CultureHeritage cultures)
    {
        var text = Ck3Names.LoadFiles(localisation);
        var (cultural, definite, provinceTitle, provinceChain, provinceOrder) = ReadLandedTitles(landedTitles);
        return new Ck3Titles(text, cultural, definite, provinceTitle, provinceChain, provinceOrder, flavor, cultures);
    }

    private static (Dictionary<(string, string), string> Cultural, HashSet<string> Definite, Dictionary<int, string> ProvinceTitle, Dictionary<int, string[]> ProvinceChain, List<int> ProvinceOrder) ReadLandedTitles(IEnumerable<string> files)
    {
        var cultural = new Dictionary<(string, string), string>();
        var definite = new HashSet<string>(StringComparer.Ordinal);
        var provinceTitle = new Dictionary<int, string>();
        var provinceChain = new Dictionary<int, string[]>();
        var provinceOrder = new List<int>();
        foreach (var file in files)
        {
            // The stack of enclosing title keys and the depth each sits at: a title's own block opens at its own depth.
            var stack = new Stack<(string Key, int Depth)>();
            // Depth and cultural state start fresh for each file, so an unbalanced file does not
            // shift the next one.
            int depth = 0, culturalDepth = -1; string culturalOwner = null;
            foreach (var raw in File.ReadLines(file))
            {
                var line = Ck3Script.WithoutComments(raw);
                var open = TitleLine.Match(line);
                if (open.Success)
                {
                    // The title's own '{' is counted here and the character scan below is skipped,
                    // so that brace is not counted twice. With `k_x = {` at depth 0 the key is
                    // pushed at 0 and its block's lines sit at depth 1.
                    stack.Push((open.Groups[1].Value, depth));
                    depth++;
                    continue;
                }
                // The flag counts only when depth is exactly one inside the innermost title's
                // block.
                if (stack.Count > 0 && DefiniteFormLine.IsMatch(line) && depth == stack.Peek().Depth + 1)
                {
                    definite.Add(stack.Peek().Key);   // only a title's own flag, not one written deeper inside it
                    continue;
                }
                if (stack.Count > 0 && depth == stack.Peek().Depth + 1 && ProvinceLine.Match(line) is { Success: true } pr
                    && int.TryParse(pr.Groups[1].Value, out var provinceId))
                {
                    // Only a province's first sighting fixes its place in the order; a later
                    // repeat overwrites its barony and chain but keeps that place.
                    if (!provinceTitle.ContainsKey(provinceId)) provinceOrder.Add(provinceId);
                    provinceTitle[provinceId] = stack.Peek().Key;
                    // The stack enumerates from the top, so the chain runs innermost first. For
                    // k_x > d_y > c_z > b_w this gives [b_w, c_z, d_y, k_x].
                    provinceChain[provinceId] = stack.Select(t => t.Key).ToArray();   // innermost first — its county is the nearest c_
                }
                // Like a title line, this counts its own '{' and skips the scan. The names belong
                // to the innermost enclosing title, and outside any title they are ignored.
                if (CulturalNamesLine.IsMatch(line)) { culturalDepth = depth; culturalOwner = stack.Count > 0 ? stack.Peek().Key : null; depth++; continue; }
                // Only name lists directly inside the cultural block are taken; a later entry for
                // the same title and list replaces an earlier one.
                if (culturalDepth >= 0 && culturalOwner is not null && depth == culturalDepth + 1 && NameListLine.Match(line) is { Success: true } nl)
                    cultural[(culturalOwner, nl.Groups[1].Value)] = nl.Groups[2].Value;

                // Depth changes: a '}' may close the cultural block or a title's block.
                foreach (var ch in line)
                {
                    if (ch == '{') { depth++; continue; }
                    if (ch != '}') continue;
                    depth--;
                    // Returning to the depth the cultural block opened at ends it, so name lists
                    // after it are not read as cultural names.
                    if (culturalDepth >= 0 && depth <= culturalDepth) { culturalDepth = -1; culturalOwner = null; }
                    while (stack.Count > 0 && stack.Peek().Depth >= depth) stack.Pop();
                }
            }
        }
        return (cultural, definite, provinceTitle, provinceChain, provinceOrder);
    }

    public Ck3CultureHeritage Cultures => _cultures;

    /// <summary>
    /// A character's honorific in CK3's own words. Flavorization entries for the character's tier, government, sex,
    /// culture, heritage, domicile and flags are tried in order, each resolved directly or through its gendered custom word;
    /// an entry without domicile or flag ends the search. Failing those, the localisation's rank keys are tried, from the
    /// most specific (<c>rank_government_sex_culture</c>) to the plain baseline (<c>rank_sex</c>).
    /// </summary>
    public string Honorific(TitleTier tier, string government, bool female, string cultureKey, IReadOnlyCollection<string> flags = null)
    {
        var frame = Ck3LocalisationFormula.TierFrame(tier);
        // Flavorization is consulted only with a government, because its entries are keyed by
        // government and domicile.
        if (_flavor is not null && !string.IsNullOrWhiteSpace(government))
            foreach (var entry in _flavor.EntriesFor("character", TierWord(tier), Government(government), female,
                         _cultures?.NameListOf(cultureKey), _cultures?.HeritageOf(cultureKey), null,
                         _flavor.DomicileOf(Government(government)), flags))
            {
                var word = Resolve(entry.Key, frame);
                if (!string.IsNullOrEmpty(word)) return word;
                var chosen = ChosenBySex(entry.Key, female);
                if (!string.IsNullOrEmpty(chosen)) return chosen;
                // An entry with no domicile or flag is the general match for this character, so
                // nothing after it is tried.
                if (entry.DomicileType is null && entry.Flag is null) break;
            }

        var rank = Rank(tier);
        var sex = female ? "female" : "male";
        // For County, "feudal", female and "irish", the keys are count_feudal_female_irish,
        // count_feudal_female, count_female_irish and count_female. The government goes in exactly
        // as given, without the _government suffix.
        var keys = new List<string>();
        if (!string.IsNullOrWhiteSpace(government))
        {
            if (!string.IsNullOrWhiteSpace(cultureKey)) keys.Add($"{rank}_{government}_{sex}_{cultureKey}");
            keys.Add($"{rank}_{government}_{sex}");
        }
        if (!string.IsNullOrWhiteSpace(cultureKey)) keys.Add($"{rank}_{sex}_{cultureKey}");
        keys.Add(rank + "_" + sex);
        foreach (var key in keys)
        {
            if (!_text.TryGet(key, out var value) || value.Length == 0) continue;
            var resolved = Ck3LocalisationFormula.Evaluate(value, Value, frame);
            if (!string.IsNullOrEmpty(resolved)) return resolved;
        }
        return null;
    }

    /// <summary>
    /// A title's name, its cultural name for <paramref name="nameList"/> when it has one. With the article, a localised
    /// <c>_article</c> key comes first; otherwise a definite-form title is "the …" and any other is its name alone.
    /// </summary>
    public string TitleName(string titleKey, string nameList = null, bool withArticle = true)
    {
        if (string.IsNullOrWhiteSpace(titleKey)) return null;
        var key = titleKey;
        // A cultural name swaps only the localisation key. The definite-form check below still
        // uses the original title key.
        if (!string.IsNullOrWhiteSpace(nameList) && _cultural.TryGetValue((titleKey, nameList), out var local)) key = local;
        if (!_text.TryGet(key, out var value) || value.Length == 0) return null;
        if (!withArticle) return value;
        // The article is joined with no space, so its localised value carries any spacing itself.
        return _text.TryGet(key + "_article", out var article) && article.Length > 0 ? article + value : (IsDefiniteForm(titleKey) ? "the " + value : value);
    }

    private static readonly JalleDex.Core.Ck3.Ck3TableCache<Ck3Titles> Cached = new(2);

    /// <summary>The held title's own rendering: a definite-form title through <c>TITLE_NAME</c>, any other through
    /// <c>TITLE_TIERED_NAME</c> with the flavorization's tier word. Null when neither can be filled.</summary>
    public string RealmName(Ck3HeldTitles.Held title, string government, bool female, string cultureKey)
    {
        if (title is null || string.IsNullOrWhiteSpace(title.Name)) return null;
        var nameList = _cultures?.NameListOf(cultureKey);
        var heritage = _cultures?.HeritageOf(cultureKey);
        // A definite-form value carried by the held title overrides the landed-title flag.
        var definite = title.DefiniteForm ?? IsDefiniteForm(title.Key);
        var place = title.Place;
        // A definite title needs no tier word, so TIER is passed as null and TITLE_NAME must not
        // use it.
        if (definite) return ApplyTitleTemplate("TITLE_NAME", null, place);
        if (_flavor is null) return null;
        string tiered = null;
        foreach (var entry in _flavor.EntriesFor("title", TierWord(title.Tier), Government(government), female,
                     nameList, heritage, title.Key,
                     domicileType: null, flags: null))
        {
            // The first entry that resolves to a non-blank word gives the tier word.
            tiered = Resolve(entry.Key);
            if (!string.IsNullOrWhiteSpace(tiered)) break;
        }
        return string.IsNullOrWhiteSpace(tiered) ? null : ApplyTitleTemplate("TITLE_TIERED_NAME", tiered, place);
    }

    /// <summary>Fills a title template's <c>$TIER$</c> and <c>$NAME$</c> (capitalised for <c>|U</c>). Null when a
    /// <c>$</c> token is left over.</summary>
    private string ApplyTitleTemplate(string key, string tier, string name)
    {
        if (!_text.TryGet(key, out var template) || string.IsNullOrWhiteSpace(template)) return null;
        var text = Regex.Replace(template, @"\$(TIER|NAME)(\|U)?\$", m =>
        {
            var value = string.Equals(m.Groups[1].Value, "TIER", StringComparison.Ordinal) ? tier : name;
            // The token is left in place when its value is null, so the check below turns the
            // whole result into null. For example, TITLE_TIERED_NAME with no tier gives null.
            if (value is null) return m.Value;
            return m.Groups[2].Success ? UpperFirst(value) : value;
        });
        // Any '$' left over means the template named a token that was not filled.
        return text.IndexOf('$') < 0 ? text.Trim() : null;
    }

    /// <summary>
    /// An empty string is returned as is, because indexing its first character would throw.
    /// </summary>
    private static string UpperFirst(string value) => value.Length == 0 ? value :
        char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// The given name with a title styled: "Count Dermot", "King Brian of Munster". Without a tier, the given name alone.
    /// </summary>
    public string Styled(string givenName, TitleTier? tier, string government, bool female, string cultureKey, string titleKey, string nameList)
    {
        // With no tier there is no honorific or place, only the given name.
        if (tier is null) return givenName;
        // A null government becomes empty, which skips both the flavorization and the
        // government-specific keys.
        var word = Honorific(tier.Value, government ?? string.Empty, female, cultureKey);
        var place = TitleName(titleKey, nameList);
        var styled = string.IsNullOrEmpty(word) ? givenName : word + " " + givenName;
        // The place is appended only when the title resolves to a name, so an unknown title key
        // drops the " of …" part.
        return string.IsNullOrEmpty(place) ? styled : styled + " of " + place;
    }

    /// <summary>
    /// Any tier outside the five known ones is treated as a county.
    /// </summary>
    private static string TierWord(TitleTier tier) => tier switch
    {
        TitleTier.Barony => "barony",
        TitleTier.County => "county",
        TitleTier.Duchy => "duchy",
        TitleTier.Kingdom => "kingdom",
        TitleTier.Empire => "empire",
        _ => "county",
    };

    /// <summary>
    /// Turns "feudal" into "feudal_government" and leaves a suffixed name as it is; a blank name
    /// gives null.
    /// </summary>
    private static string Government(string government) =>
        !string.IsNullOrWhiteSpace(government)
            ? (government.EndsWith("_government", StringComparison.Ordinal) ? government : government + "_government")
            : null;

    /// <summary>A key's localised form, bracket compositions and chained keys resolved through the localisation grammar.</summary>
    private string Resolve(string key, int? tierFrame = null)
    {
        var value = Value(key);
        return value is null ? null : Ck3LocalisationFormula.Evaluate(value, Value, tierFrame);
    }

    /// <summary>
    /// A key's value, a value that is wholly another <c>$KEY$</c> followed to that key — at most eight steps, never the same
    /// key twice. Null when a step is missing or empty.
    /// </summary>
    private string Value(string key)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Stops after eight steps or on a key already seen, so a cycle such as A→B→A gives null
        // rather than looping.
        for (var i = 0; i < 8 && seen.Add(key); i++)
        {
            if (!_text.TryGet(key, out var value) || value.Length == 0) return null;
            // A value counts as a chain only when it both starts and ends with '$' and has a key
            // between them; anything else is returned as it stands.
            if (!(value.Length > 2 && value[0] == '$' && value[^1] == '$')) return value;
            key = value[1..^1];
        }
        return null;
    }

    /// <summary>
    /// A key whose value is a <c>[Character.Custom('KEY')]</c> bracket, resolved through the flavorization's gendered word for
    /// that custom key and capitalised for <c>|U</c>. Null when the key isn't of that shape or the word doesn't resolve.
    /// </summary>
    private string ChosenBySex(string key, bool female)
    {
        if (_flavor is not null && Value(key) is { } custom && CustomWord.Match(custom) is { Success: true } m
            && _flavor.GenderWordKey(m.Groups[1].Value, female) is { } wordKey)
        {
            var word = Resolve(wordKey);
            if (!string.IsNullOrEmpty(word))
                return m.Groups[2].Success ? char.ToUpperInvariant(word[0]) + word[1..] : word;
        }
        return null;
    }

    // The rank word each honorific key carries ("<rank>_<government>_<sex>") — king/count/duke/emperor/baron.
    private static string Rank(TitleTier tier) => tier switch
    {
        TitleTier.Barony => "baron",
        TitleTier.County => "count",
        TitleTier.Duchy => "duke",
        TitleTier.Kingdom => "king",
        TitleTier.Empire => "emperor",
        _ => "count",
    };

    // A title's line opening its block — `b_shandwick = {` — and the lines read inside a title's data: its cultural names
    // block, the name lists in it, and the title's own definite-form flag.
    private static readonly Regex TitleLine = new(@"^\s*([bcdke]_[A-Za-z0-9_\-]+)\s*=\s*\{", RegexOptions.Compiled);
    private static readonly Regex CulturalNamesLine = new(@"^\s*cultural_names\s*=\s*\{", RegexOptions.Compiled);
    private static readonly Regex NameListLine = new(@"^\s*(name_list_[A-Za-z0-9_]+)\s*=\s*([A-Za-z0-9_]+)", RegexOptions.Compiled);
    private static readonly Regex DefiniteFormLine = new(@"^\s*definite_form\s*=\s*yes", RegexOptions.Compiled);
    // A province's line: `province = 1234`. It counts only directly in a title's block.
    private static readonly Regex ProvinceLine = new(@"^\s*province\s*=\s*(\d+)", RegexOptions.Compiled);

    /// <summary>A <c>[Character.Custom('KEY')]</c> bracket, optionally with <c>|U</c>.</summary>
    private static readonly Regex CustomWord = new(@"^\[Character\.Custom\('([A-Za-z0-9_]+)'\)(\|U)?\]$", RegexOptions.Compiled);
}
