/*
 * Bundles province history and English culture names from a game install, either of which may be
 * null. Load returns the shared None for null files; otherwise culture names load only when the
 * culture localisation folder exists, keeping mod files plus the plain cultures_l_english.yml.
 */
using System.Linq;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// The history and culture tables the tournament simulation reads, from the install
/// CK3 is running this game from.
/// </summary>
public sealed class Ck3TournamentTables
{
    public static readonly Ck3TournamentTables None = new(null, null);

    public Ck3TournamentTables(Ck3ProvinceHistory? history, Ck3Names? cultureNames)
    {
        History = history;
        CultureNames = cultureNames;
    }

    public Ck3ProvinceHistory? History { get; }

    public Ck3Names? CultureNames { get; }

    public static Ck3TournamentTables Load(Ck3Files? files) => files is null
        ? None
        : new Ck3TournamentTables(
            Ck3ProvinceHistory.Load(files),
            files.HasFolder("localization/english/culture")
                ? Ck3Names.LoadFiles(files.Localisation("english", "*cultures_l_english.yml")
                    .Where(p => files.FromMod(p) || IsUtilityFile(p)))
                : null);

    /// <summary>
    /// Both names compare case-insensitively: a file named Cultures_L_English.yml in a folder named
    /// culture passes, but extra_cultures_l_english.yml does not.
    /// </summary>
    internal static bool IsUtilityFile(string path) =>
        string.Equals(Path.GetFileName(path), "cultures_l_english.yml", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), "culture", StringComparison.OrdinalIgnoreCase);
}
