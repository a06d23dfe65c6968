using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration;

/// <summary>
/// The chronicle's reading of an add-on book as a land: WHICH book a bout was fought in, by
/// the CK3 region its own scenes are pinned to.
/// </summary>
public static class ChronicleBooks
{
    /// <summary>
    /// Each installed add-on, paired with the CK3 region its scenes are pinned to.
    ///
    /// Empty when the installation is unknown or no add-on is installed.
    /// An add-on whose scenes cannot be read is left out, not guessed at.
    /// </summary>
    public static IReadOnlyList<(string Book, string Region)> Lands(string? bannerlordInstallRoot)
    {
        var lands = new List<(string Book, string Region)>();
        // No install root means no add-on can be read, so nothing is listed.
        if (string.IsNullOrWhiteSpace(bannerlordInstallRoot))
        {
            return lands;
        }

        foreach (var book in BannerlordModuleFolder.AddOns)
        {
            // Load's reason is dropped; an unreadable add-on is simply absent from the lands.
            if (AddOnScenes.Load(bannerlordInstallRoot, book, out _) is { } scenes)
            {
                lands.Add((book, scenes.Region));
            }
        }

        return lands;
    }

    /// <summary>
    /// The add-on whose land the given province is, or <see langword="null"/>, with the plain
    /// words for the finding — never a guess.
    /// </summary>
    public static string? Of(
        IEnumerable<(string Book, string Region)>? lands,
        int? province,
        Ck3Regions? regions,
        Func<int, IReadOnlyList<string>?>? deJureOf,
        out string why)
    {
        var problems = new List<string>();
        foreach (var (book, region) in lands ?? [])
        {
            var name = BannerlordModuleFolder.DisplayName(book);
            // Without a province, regions or de jure lookup, every land is recorded as unreadable
            // and none is chosen.
            if (province is not { } at || regions == null || deJureOf == null || !regions.Knows(region))
            {
                problems.Add("whether it is in " + region + " could not be read, so it is not " + name + "'s");
                continue;
            }

            if (regions.Contains(region, at, deJureOf(at)))
            {
                why = name + "'s: the battle is in " + region + ".";
                // The first land in list order that contains the province wins; later lands are
                // not checked.
                return book;
            }

            problems.Add("it is not in " + name + "'s " + region);
        }

        // Null means the bout is JalleDex's own. The reason lists why each add-on was passed
        // over, or says there were none to consider.
        why = problems.Count == 0
            ? "JalleDex's: no add-on's maps are installed to name another book's lands."
            : "JalleDex's: " + string.Join("; ", problems) + ".";
        return null;
    }

    /// <summary>
    /// The entries whose story was kept in the named book — the chronicle's reading.
    /// </summary>
    public static IReadOnlyList<ChronicleEntry> In(IReadOnlyList<ChronicleEntry> entries, string book) =>
        (entries ?? [])
        .Where(entry => string.Equals(KeptIn(entry.Story), book, StringComparison.OrdinalIgnoreCase))
        .ToList();

    // The installed add-on a story was kept in, in the add-on list's own spelling.
    private static string? KeptIn(BattleStory story)
    {
        var book = story.Book;
        // Matching ignores case but returns the add-on list's spelling. A book not in that list
        // gives null, so such an entry never matches a named book in In.
        return book != null && BannerlordModuleFolder.AddOns.Contains(book, StringComparer.OrdinalIgnoreCase)
            ? BannerlordModuleFolder.AddOns.First(addOn => string.Equals(addOn, book, StringComparison.OrdinalIgnoreCase))
            : null;
    }
}
