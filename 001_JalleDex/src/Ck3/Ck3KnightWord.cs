using System;
using JalleDex.Core.Contract;

namespace JalleDex.Ck3;

/// <summary>
/// The word a realm uses for a knight, worked out from its government, its language and its
/// religion, so Raise Sq asks for what the game itself is raising.
/// </summary>
public static class Ck3KnightWord
{
    public const string Default = "default";
    public const string Champion = "champion";
    public const string Bushi = "bushi";
    public const string Hetaeria = "hetaeria";
    public const string Baghatur = "baghatur";
    public const string Shoorveer = "shoorveer";
    public const string Aswaran = "aswaran";
    public const string Faris = "faris";

    // The religion tags the clauses below match.
    public const string Christianity = "christianity_religion";
    public const string Islam = "islam_religion";
    public const string Zoroastrianism = "zoroastrianism_religion";

    /// <summary>
    /// An adventurer without land leading their own band.
    /// </summary>
    public const string LandlessAdventurer = "landless_adventurer";

    /// <summary>The caste a realm's <i>ruler</i> is a member of, from their government, language and religion.</summary>
    /// <remarks>
    /// The caller decides who the ruler is and passes only the questions about them: their
    /// government, whether it is tribal, what their people speak, and what they follow.
    ///
    /// <para>A landless adventurer outside Christendom who does not speak Frankish is asked first,
    /// and is a champion unless a knight errant. Then the language and religion clauses decide, in
    /// order: Japonic, Greek, Mongolic or Turkic, Indian, Zoroastrian or Iranian, Islamic or
    /// Arabic. Last, a tribal ruler, or one outside Christendom who does not speak Frankish, is a
    /// champion; everyone else gets the default word.</para>
    /// </remarks>
    public static string KeyOf(
        string? government, bool tribal, string? language, string? religion,
        bool knightErrant = false)
    {
        bool Speaks(params string[] languages) =>
            language != null && Array.IndexOf(languages, language) >= 0;

        bool Follows(string tag) => religion == tag;
        bool KnownOutsideChristendom() => religion is not null && religion != Christianity;

        // A landless adventurer outside Christendom leading their own band is a warlord, and a
        // warlord's men are champions, whatever their language.
        if (government == LandlessAdventurer && !knightErrant && KnownOutsideChristendom() && !Speaks("language_frankish"))
            return Champion;

        if (Speaks("language_japonic")) return Bushi;

        if (Speaks("language_greek")) return Hetaeria;

        if (Speaks("language_mongolic", "language_turkic")) return Baghatur;
        if (Speaks(Indian)) return Shoorveer;
        if (Follows(Zoroastrianism) || Speaks("language_iranian")) return Aswaran;

        if (Follows(Islam) || Speaks("language_arabic")) return Faris;

        // Tribal, or outside Christendom and not Frankish-speaking.
        if (tribal || KnownOutsideChristendom() && !Speaks("language_frankish")) return Champion;

        return Default;
    }

    /// <summary>
    /// The words for one caste: its knights by name and its warriors as a whole, and the game's
    /// own when they are carried.
    /// </summary>
    public static RequestKnightWord WordsOf(string key, Func<string, string?>? text = null)
    {
        var (one, many) = key switch
        {
            Champion => ("Champion", "Champions"),
            Bushi => ("Bushi", "Bushi"),
            Hetaeria => ("Hetaireiarches", "Hetaireiarchai"),
            Baghatur => ("Baghatur", "Baghaturs"),
            Shoorveer => ("Shoorveer", "Shoorveers"),
            Aswaran => ("Aswār", "Aswārān"),
            Faris => ("Fāris", "Fāris"),
            _ => ("Knight", "Knights"),
        };

        // The game's own words when the localisation carries them.
        if (text is not null)
        {
            one = Word(text("knight_" + key + "_no_tooltip")) ?? one;
            many = Word(text("knight_" + key + "_no_tooltip_plural")) ?? many;
        }

        return new RequestKnightWord(key, one, many);
    }

    /// <summary>A loc reference the resolver answered, or nothing — a reference that could not be resolved comes back as itself or escaped.</summary>
    private static string? Word(string? text) =>
        string.IsNullOrWhiteSpace(text) || text.IndexOf('[') >= 0 || text.IndexOf('$') >= 0
            ? null
            : text.Trim();

    private static readonly string[] Indian =
    {
        "language_sauraseni", "language_marathi", "language_magadhan", "language_pahari",
        "language_vrachada", "language_rajasthani", "language_sinhalese", "language_kashmiri",
        "language_tamil", "language_telugu", "language_kannada", "language_north_dravidian",
    };
}

/// <summary>
/// The caste questions <see cref="Ck3KnightWord.KeyOf"/> asks, resolved from a realm's own laws,
/// culture and faith — owned by one composition point so the callers do not each reassemble the
/// same lookups and drift.
/// </summary>
public sealed class Ck3KnightWords
{
    private readonly Ck3Governments _governments;
    private readonly Ck3CultureHeritage _cultures;
    private readonly Ck3Titles _titles;
    private readonly Ck3Faiths? _faiths;

    public Ck3KnightWords(Ck3Governments governments, Ck3CultureHeritage cultures, Ck3Titles titles, Ck3Faiths? faiths = null)
    {
        _governments = governments;
        _cultures = cultures;
        _titles = titles;
        _faiths = faiths;
    }

    /// <summary>The religion behind a live title's realm — the tag the word's religion clauses key on.</summary>
    public string? ReligionOf(LiveRite rite) => _faiths?.ReligionOf(rite, _titles is null ? null : _titles.Text);

    public RequestKnightWord Of(string? government, string cultureKey, string? religion = null) =>
        Ck3KnightWord.WordsOf(
            Ck3KnightWord.KeyOf(government, _governments?.IsTribal(government) == true, _cultures?.LanguageOf(cultureKey), religion),
            _titles is null ? null : _titles.Text);
}
