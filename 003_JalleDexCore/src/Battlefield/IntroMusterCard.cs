using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The gathering of the armies, told before the swords draw: the player's
/// host and their foe.
/// </summary>
public sealed record IntroMusterCard(IntroMusterSide Yours, IntroMusterSide Theirs);

/// <summary>
/// One party of the gathering: its name, the number of men, who fights for
/// them, their units, and the realms that met under them.
/// </summary>
public sealed record IntroMusterSide(
    string Name,
    int Men,
    IReadOnlyList<string> Champions,
    IReadOnlyList<string> Units,
    IReadOnlyList<IntroMusterRealm> Realms = null,
    RequestKnightWord Knights = null,
    int? KnightsCounted = null,
    string CountLabel = null)
{
    /// <summary>
    /// Null realms become an empty list.
    /// </summary>
    public IReadOnlyList<IntroMusterRealm> Realms { get; init; } = Realms ?? System.Array.Empty<IntroMusterRealm>();

    public RequestKnightWord Knights { get; init; } = Knights ?? RequestKnightWord.Default;

    /// <summary>
    /// A supplied CountLabel wins outright, and the language is then ignored.
    /// </summary>
    public string MenInWords(string language = null)
        => CountLabel ?? MenInWords(Men, language);

    public string ChampionsInWords()
    {
        // KnightsCounted, when given, overrides the champion list's length; a count of zero gives
        // an empty string instead of a worded count.
        var count = KnightsCounted ?? Champions.Count;
        return count != 0 ? Knights.Count(count) : string.Empty;
    }

    internal static string MenInWords(int men, string language = null)
    {
        var locale = BattleText.For(language);
        // Invariant grouping keeps the digits the same before localising: 12500 reads "12,500 men"
        // and 0 reads "0 men"; only 1 takes the singular.
        return men == 1 ? locale.Literal("1 man") : locale.Interpolated($"{men.ToString("N0", CultureInfo.InvariantCulture)} men");
    }
}

/// <summary>
/// One realm among those that met in the gathering: who it is, the men it
/// sent, its title key and banner, whether it leads the side, and whether
/// it is the player's.
/// </summary>
public sealed record IntroMusterRealm(
    string Name,
    int Men,
    string TitleKey,
    RequestRealmBanner Banner,
    bool LeadsTheSide,
    bool IsPlayers,
    IReadOnlyList<string> Champions = null,
    IReadOnlyList<string> Units = null,
    RequestKnightWord Knights = null)
{
    public IReadOnlyList<string> Champions { get; init; } = Champions ?? System.Array.Empty<string>();

    public IReadOnlyList<string> Units { get; init; } = Units ?? System.Array.Empty<string>();

    public RequestKnightWord Knights { get; init; } = Knights ?? RequestKnightWord.Default;

    public bool HeadsTheSide { get; init; }

    /// <summary>
    /// A realm always words its own Men, since it has no CountLabel.
    /// </summary>
    public string MenInWords(string language = null)
        => IntroMusterSide.MenInWords(Men, language);
}
