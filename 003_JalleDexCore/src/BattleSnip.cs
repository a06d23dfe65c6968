namespace JalleDex.Core;

/// <summary>
/// What the chronicler and the mod say to each other about a battle's picture:
/// which file asks for a card, and where the picture that answers it is left.
/// </summary>
/// <remarks>
/// The file name carries the battle and the card. The cards are
/// <tt>&lt;battle&gt;.war|yours|theirs|muster|duel|scoreboard|keep-scoreboard</tt> and the
/// question is <tt>&lt;battle&gt;.&lt;card&gt;.now</tt>, kept in <tt>&lt;exchange&gt;/snips/</tt>.
/// </remarks>
public static class BattleSnip
{
    /// <summary>
    /// The exchange subfolder a snip's files are kept in.
    /// </summary>
    public const string Folder = "snips";

    /// <summary>
    /// The poster's card form.
    /// </summary>
    public const string Scoreboard = "scoreboard";

    /// <summary>
    /// The keep's chronicle card form - a card of its own rather than another form of the poster.
    /// </summary>
    public const string KeepScoreboard = "keep-scoreboard";

    /// <summary>
    /// The names a snip may be asked under.
    /// </summary>
    public static IReadOnlyList<string> Cards { get; } = ["war", "yours", "theirs", "muster", "duel", Scoreboard, KeepScoreboard];

    /// <summary>
    /// The scoreboard card forms, the poster's and the keep's.
    /// </summary>
    public static IReadOnlyList<string> Scoreboards { get; } = [Scoreboard, KeepScoreboard];

    /// <summary>
    /// The file the mod leaves asking for a battle's card.
    /// </summary>
    public static string Asked(string exchangeDirectory, string battleId)
        => In(exchangeDirectory, battleId, ".now");

    /// <summary>
    /// The file the mod leaves asking for one named form of a battle's card.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="card"/> is not one the chronicle keeps.</exception>
    public static string Asked(string exchangeDirectory, string battleId, string card)
        => In(exchangeDirectory, battleId, $".{Known(card)}.now");

    /// <summary>
    /// Where the chronicler leaves a battle's picture. Unqualified, as <see cref="Asked(string,string)"/>.
    /// </summary>
    public static string Taken(string exchangeDirectory, string battleId)
        => In(exchangeDirectory, battleId, ".jpg");

    /// <summary>
    /// Where the chronicler leaves one named form of a battle's picture.
    /// </summary>
    public static string Taken(string exchangeDirectory, string battleId, string card)
        => In(exchangeDirectory, battleId, $".{Known(card)}.jpg");

    /// <summary>
    /// A card of one named form staged beside <paramref name="storyFile"/> rather than
    /// asked for from the exchange.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="card"/> is not one the chronicle keeps.</exception>
    public static string KeptBeside(string storyFile, string card)
        => Path.ChangeExtension(storyFile, $".{Known(card)}.jpg");

    /// <summary>
    /// A card staged beside <paramref name="storyFile"/> rather than asked for from the exchange.
    /// </summary>
    public static string KeptBeside(string storyFile)
        => Path.ChangeExtension(storyFile, ".jpg");

    /// <summary>
    /// The pattern for <see cref="Directory.GetFiles(string, string)"/>: every ask this battle
    /// could have left, whatever its card.
    /// </summary>
    public static string AskPattern(string battleId)
        => NameOf(battleId) + "*.now";

    /// <summary>
    /// Whether <paramref name="fileName"/> is an ask about <paramref name="battleId"/>, and
    /// for which card.
    /// </summary>
    public static bool IsAsk(string fileName, string battleId, out string? card)
    {
        // An unqualified ask reports true with a null card.
        card = null;
        string name = NameOf(battleId);
        // Case is ignored, so an ask whose name differs only in case still matches.
        if (string.Equals(fileName, name + ".now", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only a listed card counts. Any other middle part is not an ask about this battle.
        card = Cards.FirstOrDefault(each => string.Equals(fileName, name + "." + each + ".now", StringComparison.OrdinalIgnoreCase));
        return card is not null;
    }

    /// <summary>
    /// This check is exact and case-sensitive, unlike IsAsk. A listed card in other case throws
    /// here.
    /// </summary>
    static string Known(string card)
        => Cards.Contains(card)
            ? card
            : throw new ArgumentException($"\"{card}\" is not a card the chronicle keeps.", nameof(card));

    /// <summary>
    /// Every ask and picture sits at &lt;exchange&gt;/snips/&lt;sanitised id&gt;&lt;extension&gt;,
    /// so asker and taker agree on the file only through this one path rule.
    /// </summary>
    static string In(string exchangeDirectory, string battleId, string extension)
        => Path.Combine(exchangeDirectory, Folder, NameOf(battleId) + extension);

    /// <summary>
    /// Characters the file system forbids become '_', so ids differing only in those characters
    /// share a file. A null id becomes empty, leaving a name that is just the extension.
    /// </summary>
    static string NameOf(string battleId)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string((battleId ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
