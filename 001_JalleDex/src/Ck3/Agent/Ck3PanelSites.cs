/*
 * Looks up, per game build, the code sites for the panel hooks and, separately, for the siege
 * panel hooks. Both public lookups share one routine. It first checks a JSON data file keyed by
 * build string, then a built-in dictionary. If neither has the build, it returns an empty list and
 * puts the reason in the out parameter. A file that exists but is broken for the requested build
 * also gives an empty list and a problem rather than a fallback, and on success the problem is
 * always the empty string.
 */
namespace JalleDex.Ck3.Agent;

using JalleDex.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>
/// The instruction sites the panel and siege panel hooks use, by build.
///
/// They are RVAs into one specific executable, so a build gets its catalogue in this order:
///   1. The data file (<see cref="FilePath"/> or <see cref="SiegeFilePath"/>), if it lists the build.
///   2. The table below — what this build was shipped with.
///   3. Neither → no sites for that build, rather than another build's.
/// </summary>
public static class Ck3PanelSites
{
    /// <summary>where a data file replaces the built-in catalogue; settable so a test can point elsewhere.</summary>
    public static string FilePath { get; set; } = JalleDexPaths.File(panelSitesFile);

    /// <summary>
    /// File name that the default of FilePath is built from; being a const, it is already set when
    /// the static property initializer runs, whatever the declaration order.
    /// </summary>
    private const string panelSitesFile = "panel-sites.json";

    /// <summary>
    /// File name behind the default of SiegeFilePath, kept apart from the panel file so the two
    /// catalogues never mix.
    /// </summary>
    private const string siegeFile = "siege-panel-sites.json";

    /// <summary>
    /// Panel sites for the build. The result is empty, with the reason in problem, when neither the
    /// data file nor the built-in table has the build or the file is broken for it.
    /// </summary>
    public static IReadOnlyList<Ck3CodeSite> For(string? build, out string problem) =>
        Load(build, Known, FilePath, "panel", out problem);

    /// <summary>
    /// The same lookup as For, run over the siege tables and SiegeFilePath, so a siege request
    /// never reads the panel file or table.
    /// </summary>
    public static IReadOnlyList<Ck3CodeSite> SiegeFor(string? build, out string problem) =>
        Load(build, KnownSiege, SiegeFilePath, "siege panel", out problem);
    /// <summary>
    /// The three-step order lives here. The known and filePath arguments pick the catalogue, and
    /// what only feeds the final error message.
    /// </summary>
    private static IReadOnlyList<Ck3CodeSite> Load(
        string? build, IReadOnlyDictionary<string, Ck3CodeSite[]> known, string filePath,
        string what, out string problem)
    {
        // A null, empty or whitespace-only build stops here, before the file is touched. Otherwise
        // the build is used untrimmed and matched exactly, so " 1.20.1" would miss both sources.
        if (string.IsNullOrWhiteSpace(build))
        {
            problem = "no CK3 build was identified";
            return [];
        }
        // FromFile returns null both when it has nothing for the build and when it fails;
        // fileProblem is what tells the two apart.
        var fromFile = FromFile(filePath, build, out var fileProblem);
        // A non-empty problem means the file exists but is broken for this build. Returning empty
        // here, instead of falling through, keeps a damaged user catalogue from being quietly
        // replaced by the shipped one.
        if (fileProblem.Length > 0)
        {
            problem = fileProblem;
            return [];
        }

        // The file's list replaces the shipped one outright and is not merged with it. A file
        // giving one site for "1.20.1" yields one site, not the sixteen in Build1201.
        if (fromFile != null)
        {
            problem = string.Empty;
            return fromFile;
        }

        // Reached when no file exists, or the file parsed but has no key for this build. Example:
        // build "1.21.0" with no file returns the 16 entries of Build1210.
        if (known.TryGetValue(build, out var shipped))
        {
            problem = string.Empty;
            return shipped;
        }

        // Example: SiegeFor("1.22") with no file entry gives "no siege panel sites are known for
        // CK3 1.22. They are RVAs…" and an empty list.
        problem = $"no {what} sites are known for CK3 {build}. They are RVAs into one specific "
            + "executable, so another build's would land on arbitrary instructions.";
        return [];
    }

    /// <summary>
    /// The siege panel catalogue file, beside the panel one.
    /// </summary>
    public static string SiegeFilePath { get; set; } = JalleDexPaths.File(siegeFile);

    /// <summary>A file that exists but will not parse would silently downgrade the user's
    /// catalogue to the built-in one. Refuse instead.</summary>
    private static IReadOnlyList<Ck3CodeSite>? FromFile(
        string filePath, string build, out string problem)
    {
        // Cleared up front, so every return below that leaves it empty tells Load "nothing for
        // this build" rather than "broken".
        problem = string.Empty;
        // A missing file is not an error; Load then falls back to the built-in table.
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            // The whole file is read and parsed on every call and nothing is cached, so edits to
            // it take effect on the next lookup.
            using var doc = JsonDocument.Parse(File.ReadAllText(filePath));
            // The key lookup is exact and case-sensitive. If the root is not a JSON object,
            // TryGetProperty throws InvalidOperationException, which the catch below turns into a
            // problem.
            if (!doc.RootElement.TryGetProperty(build, out var arr))
            {
                // Other keys in the file are never examined, so a bad entry under another build
                // does not affect this one.
                return null;
            }

            var sites = new List<Ck3CodeSite>();
            // EnumerateArray throws InvalidOperationException when the value is not an array, and
            // GetString does the same for a number or object entry. Both cases land in the catch.
            // A JSON null entry gives null from GetString and is then treated as empty.
            foreach (var entry in arr.EnumerateArray())
            {
                var line = entry.GetString()?.Trim();
                // An empty or whitespace-only string is rejected, not skipped, and stops the whole
                // build.
                if (string.IsNullOrEmpty(line))
                {
                    problem = $"{filePath}: an empty entry under '{build}'";
                    return null;
                }

                // One line that fails to parse rejects the build's entire list, with Parse's
                // reason prefixed by the file path. A partial list is never returned.
                var site = Ck3CodeSite.Parse(line, out var why);
                if (site == null)
                {
                    problem = $"{filePath}: {why}";
                    return null;
                }

                sites.Add(site);
            }

            // Without this check an empty array would reach Load as a valid empty result with no
            // problem and no fallback. Here it becomes an error instead.
            if (sites.Count == 0)
            {
                problem = $"{filePath}: '{build}' lists no sites";
                return null;
            }

            return sites;
        }
        catch (Exception ex) when (
            ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The filter catches only these types, and anything else propagates. IOException also
            // covers the file vanishing between the Exists check and the read, JsonException
            // covers malformed text, and InvalidOperationException covers the wrong-kind cases
            // above.
            problem = $"{filePath} exists and cannot be read: {ex.Message}";
            return null;
        }
    }
    /// <summary>
    /// Built-in panel sites, one array per build. Each of the 16 entries pairs an RVA with a string
    /// of hex bytes, and the numbers differ between builds, so an array is only good for the build
    /// it is keyed under.
    /// </summary>
    private static readonly Ck3CodeSite[] Build11906 = [
        new(11015461, "4C 8B 05 2C B2"),
        new(15190741, "48 8B 15 7C FC"),
        new(19858487, "48 8B 15 1A C3"),
        new(19858794, "4C 8B 05 E7 C1"),
        new(19859296, "48 8B 05 F1 BF"),
        new(19861815, "48 8B 15 1A B6"),
        new(19862928, "48 8B 05 C1 B1"),
        new(19863088, "48 8B 05 21 B1"),
        new(19863402, "48 8B 15 E7 AF"),
        new(19864198, "48 8B 05 CB AC"),
        new(19864310, "48 8B 05 5B AC"),
        new(19865174, "48 8B 05 FB A8"),
        new(19865382, "48 8B 05 2B A8"),
        new(19868502, "48 8B 15 FB 9B"),
        new(19881606, "48 8B 05 CB 68"),
        new(19881814, "48 8B 05 FB 67")
    ];
    private static readonly Ck3CodeSite[] Build1201 = [
        new(11529987, "4C 8B 05 B6 2E"),
        new(16103893, "48 8B 15 E4 63"),
        new(21027671, "48 8B 15 62 42"),
        new(21027983, "4C 8B 05 2A 41"),
        new(21028464, "48 8B 05 49 3F"),
        new(21030994, "48 8B 15 67 35"),
        new(21032096, "48 8B 05 19 31"),
        new(21032256, "48 8B 05 79 30"),
        new(21032570, "48 8B 15 3F 2F"),
        new(21033360, "48 8B 05 29 2C"),
        new(21033456, "48 8B 05 C9 2B"),
        new(21034294, "48 8B 05 83 28"),
        new(21034502, "48 8B 05 B3 27"),
        new(21037638, "48 8B 15 73 1B"),
        new(21050758, "48 8B 05 33 E8"),
        new(21050966, "48 8B 05 63 E7")
    ];
    /// <summary>
    /// This has the same numbers as Build1201 but different byte strings, so even builds that share
    /// offsets each need their own array.
    /// </summary>
    private static readonly Ck3CodeSite[] Build12011 = [
        new(11529987, "4C 8B 05 36 2E"),
        new(16103893, "48 8B 15 64 63"),
        new(21027671, "48 8B 15 E2 41"),
        new(21027983, "4C 8B 05 AA 40"),
        new(21028464, "48 8B 05 C9 3E"),
        new(21030994, "48 8B 15 E7 34"),
        new(21032096, "48 8B 05 99 30"),
        new(21032256, "48 8B 05 F9 2F"),
        new(21032570, "48 8B 15 BF 2E"),
        new(21033360, "48 8B 05 A9 2B"),
        new(21033456, "48 8B 05 49 2B"),
        new(21034294, "48 8B 05 03 28"),
        new(21034502, "48 8B 05 33 27"),
        new(21037638, "48 8B 15 F3 1A"),
        new(21050758, "48 8B 05 B3 E7"),
        new(21050966, "48 8B 05 E3 E6")
    ];
    private static readonly Ck3CodeSite[] Build12012 = [
        new(11530019, "4C 8B 05 56 3F"),
        new(16103925, "48 8B 15 84 74"),
        new(21027703, "48 8B 15 02 53"),
        new(21028015, "4C 8B 05 CA 51"),
        new(21028496, "48 8B 05 E9 4F"),
        new(21031026, "48 8B 15 07 46"),
        new(21032128, "48 8B 05 B9 41"),
        new(21032288, "48 8B 05 19 41"),
        new(21032602, "48 8B 15 DF 3F"),
        new(21033392, "48 8B 05 C9 3C"),
        new(21033488, "48 8B 05 69 3C"),
        new(21034326, "48 8B 05 23 39"),
        new(21034534, "48 8B 05 53 38"),
        new(21037670, "48 8B 15 13 2C"),
        new(21050790, "48 8B 05 D3 F8"),
        new(21050998, "48 8B 05 03 F8")
    ];
    private static readonly Ck3CodeSite[] Build1210 = [
        new(11509448, "4C 8B 05 41 CB"),
        new(16743781, "48 8B 05 A4 EC"),
        new(22634665, "48 8B 15 60 09"),
        new(22634984, "4C 8B 05 21 08"),
        new(22635488, "48 8B 05 29 06"),
        new(22638082, "48 8B 15 07 FC"),
        new(22639552, "48 8B 05 49 F6"),
        new(22639712, "48 8B 05 A9 F5"),
        new(22640026, "48 8B 05 6F F4"),
        new(22640800, "48 8B 05 69 F1"),
        new(22640896, "48 8B 05 09 F1"),
        new(22641734, "48 8B 05 C3 ED"),
        new(22641942, "48 8B 05 F3 EC"),
        new(22645088, "48 8B 05 A9 E0"),
        new(22656502, "48 8B 05 13 B4"),
        new(22656710, "48 8B 05 43 B3")
    ];
    private static readonly Ck3CodeSite[] Build1211 = [
        new(11547160, "4C 8B 05 39 FF"),
        new(16820229, "48 8B 05 4C 89"),
        new(22738729, "48 8B 15 28 3A"),
        new(22739048, "4C 8B 05 E9 38"),
        new(22739552, "48 8B 05 F1 36"),
        new(22742146, "48 8B 15 CF 2C"),
        new(22743616, "48 8B 05 11 27"),
        new(22743776, "48 8B 05 71 26"),
        new(22744090, "48 8B 05 37 25"),
        new(22744864, "48 8B 05 31 22"),
        new(22744960, "48 8B 05 D1 21"),
        new(22745798, "48 8B 05 8B 1E"),
        new(22746006, "48 8B 05 BB 1D"),
        new(22749152, "48 8B 05 71 11"),
        new(22760566, "48 8B 05 DB E4"),
        new(22760774, "48 8B 05 0B E4")
    ];
    /// <summary>
    /// Keys are matched ordinally and must equal the build string exactly. Static readonly
    /// initializers run in textual order, so this dictionary must stay below the arrays it
    /// references, or it would capture nulls.
    /// </summary>
    private static readonly Dictionary<string, Ck3CodeSite[]> Known = new(StringComparer.Ordinal)
    {
        ["1.19.0.6"] = Build11906,
        ["1.20.1"] = Build1201,
        ["1.20.1.1"] = Build12011,
        ["1.20.1.2"] = Build12012,
        ["1.21.0"] = Build1210,
        ["1.21.1.1"] = Build1211,
    };

    /// <summary>
    /// Built-in siege panel sites, in the same shape as the panel tables but with 26 entries per
    /// build.
    /// </summary>
    private static readonly Ck3CodeSite[] SiegeBuild11906 = [
        new(20031608, "48 8B 15 39 49"),
        new(20032646, "4C 8B 05 2B 45"),
        new(20032877, "48 8B 15 44 44"),
        new(20034733, "48 8B 15 04 3D"),
        new(20035090, "48 8B 15 9F 3B"),
        new(20036744, "48 8B 15 29 35"),
        new(20037760, "48 8B 05 31 31"),
        new(20037840, "48 8B 05 E1 30"),
        new(20037920, "48 8B 05 91 30"),
        new(20039734, "48 8B 05 7B 29"),
        new(20039846, "48 8B 05 0B 29"),
        new(20039958, "48 8B 05 9B 28"),
        new(20040106, "48 8B 15 07 28"),
        new(20040651, "48 8B 15 E6 25"),
        new(20040827, "48 8B 15 36 25"),
        new(20041027, "4C 8B 0D 6E 24"),
        new(20042372, "48 8B 05 2D 1F"),
        new(20042939, "4C 8B 05 F6 1C"),
        new(20043653, "48 8B 15 2C 1A"),
        new(20044149, "48 8B 15 3C 18"),
        new(20044575, "48 8B 15 92 16"),
        new(20046057, "48 8B 15 C8 10"),
        new(20046618, "48 8B 15 97 0E"),
        new(20046810, "48 8B 15 D7 0D"),
        new(20047008, "48 8B 15 11 0D"),
        new(20047837, "48 8B 15 D4 09")
    ];
    private static readonly Ck3CodeSite[] SiegeBuild1201 = [
        new(21199974, "48 8B 15 63 AF"),
        new(21201014, "4C 8B 05 53 AB"),
        new(21201245, "48 8B 15 6C AA"),
        new(21203113, "48 8B 15 20 A3"),
        new(21203474, "48 8B 15 B7 A1"),
        new(21205144, "48 8B 15 31 9B"),
        new(21206176, "48 8B 05 29 97"),
        new(21206256, "48 8B 05 D9 96"),
        new(21206336, "48 8B 05 89 96"),
        new(21208150, "48 8B 05 73 8F"),
        new(21208262, "48 8B 05 03 8F"),
        new(21208374, "48 8B 05 93 8E"),
        new(21208522, "48 8B 15 FF 8D"),
        new(21209067, "48 8B 15 DE 8B"),
        new(21209243, "48 8B 15 2E 8B"),
        new(21209443, "4C 8B 0D 66 8A"),
        new(21210788, "48 8B 05 25 85"),
        new(21211261, "4C 8B 05 4C 83"),
        new(21211969, "48 8B 15 88 80"),
        new(21212741, "48 8B 15 84 7D"),
        new(21213167, "48 8B 15 DA 7B"),
        new(21214649, "48 8B 15 10 76"),
        new(21215226, "48 8B 05 CF 73"),
        new(21215398, "48 8B 15 23 73"),
        new(21215584, "48 8B 15 69 72"),
        new(21216413, "48 8B 15 2C 6F")
    ];
    /// <summary>
    /// This shares its numbers with SiegeBuild1201 but not its byte strings, like the panel pair
    /// for these builds.
    /// </summary>
    private static readonly Ck3CodeSite[] SiegeBuild12011 = [
        new(21199974, "48 8B 15 E3 AE"),
        new(21201014, "4C 8B 05 D3 AA"),
        new(21201245, "48 8B 15 EC A9"),
        new(21203113, "48 8B 15 A0 A2"),
        new(21203474, "48 8B 15 37 A1"),
        new(21205144, "48 8B 15 B1 9A"),
        new(21206176, "48 8B 05 A9 96"),
        new(21206256, "48 8B 05 59 96"),
        new(21206336, "48 8B 05 09 96"),
        new(21208150, "48 8B 05 F3 8E"),
        new(21208262, "48 8B 05 83 8E"),
        new(21208374, "48 8B 05 13 8E"),
        new(21208522, "48 8B 15 7F 8D"),
        new(21209067, "48 8B 15 5E 8B"),
        new(21209243, "48 8B 15 AE 8A"),
        new(21209443, "4C 8B 0D E6 89"),
        new(21210788, "48 8B 05 A5 84"),
        new(21211261, "4C 8B 05 CC 82"),
        new(21211969, "48 8B 15 08 80"),
        new(21212741, "48 8B 15 04 7D"),
        new(21213167, "48 8B 15 5A 7B"),
        new(21214649, "48 8B 15 90 75"),
        new(21215226, "48 8B 05 4F 73"),
        new(21215398, "48 8B 15 A3 72"),
        new(21215584, "48 8B 15 E9 71"),
        new(21216413, "48 8B 15 AC 6E")
    ];
    private static readonly Ck3CodeSite[] SiegeBuild12012 = [
        new(21200006, "48 8B 15 FB BF"),
        new(21201046, "4C 8B 05 EB BB"),
        new(21201277, "48 8B 15 04 BB"),
        new(21203145, "48 8B 15 B8 B3"),
        new(21203506, "48 8B 15 4F B2"),
        new(21205176, "48 8B 15 C9 AB"),
        new(21206208, "48 8B 05 C1 A7"),
        new(21206288, "48 8B 05 71 A7"),
        new(21206368, "48 8B 05 21 A7"),
        new(21208182, "48 8B 05 0B A0"),
        new(21208294, "48 8B 05 9B 9F"),
        new(21208406, "48 8B 05 2B 9F"),
        new(21208554, "48 8B 15 97 9E"),
        new(21209099, "48 8B 15 76 9C"),
        new(21209275, "48 8B 15 C6 9B"),
        new(21209475, "4C 8B 0D FE 9A"),
        new(21210820, "48 8B 05 BD 95"),
        new(21211293, "4C 8B 05 E4 93"),
        new(21212001, "48 8B 15 20 91"),
        new(21212773, "48 8B 15 1C 8E"),
        new(21213199, "48 8B 15 72 8C"),
        new(21214681, "48 8B 15 A8 86"),
        new(21215258, "48 8B 05 67 84"),
        new(21215430, "48 8B 15 BB 83"),
        new(21215616, "48 8B 15 01 83"),
        new(21216445, "48 8B 15 C4 7F")
    ];
    private static readonly Ck3CodeSite[] SiegeBuild1210 = [
        new(22808518, "48 8B 15 C3 6C"),
        new(22809558, "48 8B 05 B3 68"),
        new(22809775, "48 8B 15 DA 67"),
        new(22811327, "48 8B 15 CA 61"),
        new(22811682, "48 8B 15 67 60"),
        new(22813384, "48 8B 15 C1 59"),
        new(22814416, "48 8B 05 B9 55"),
        new(22814496, "48 8B 05 69 55"),
        new(22814576, "48 8B 05 19 55"),
        new(22816534, "48 8B 05 73 4D"),
        new(22816646, "48 8B 05 03 4D"),
        new(22816758, "48 8B 05 93 4C"),
        new(22816909, "48 8B 15 FC 4B"),
        new(22817454, "48 8B 05 DB 49"),
        new(22817630, "48 8B 05 2B 49"),
        new(22817829, "48 8B 15 64 48"),
        new(22819188, "48 8B 05 15 43"),
        new(22819646, "48 8B 05 4B 41"),
        new(22820341, "48 8B 15 94 3E"),
        new(22821079, "48 8B 05 B2 3B"),
        new(22821487, "48 8B 15 1A 3A"),
        new(22822992, "48 8B 15 39 34"),
        new(22823578, "48 8B 05 EF 31"),
        new(22823750, "48 8B 05 43 31"),
        new(22823936, "48 8B 15 89 30"),
        new(22824749, "48 8B 05 5C 2D")
    ];
    private static readonly Ck3CodeSite[] SiegeBuild1211 = [
        new(22912582, "48 8B 15 AB 9D"),
        new(22913622, "48 8B 05 9B 99"),
        new(22913839, "48 8B 15 C2 98"),
        new(22915391, "48 8B 15 B2 92"),
        new(22915746, "48 8B 15 4F 91"),
        new(22917448, "48 8B 15 A9 8A"),
        new(22918480, "48 8B 05 A1 86"),
        new(22918560, "48 8B 05 51 86"),
        new(22918640, "48 8B 05 01 86"),
        new(22920598, "48 8B 05 5B 7E"),
        new(22920710, "48 8B 05 EB 7D"),
        new(22920822, "48 8B 05 7B 7D"),
        new(22920973, "48 8B 15 E4 7C"),
        new(22921518, "48 8B 05 C3 7A"),
        new(22921694, "48 8B 05 13 7A"),
        new(22921893, "48 8B 15 4C 79"),
        new(22923252, "48 8B 05 FD 73"),
        new(22923710, "48 8B 05 33 72"),
        new(22924405, "48 8B 15 7C 6F"),
        new(22925143, "48 8B 05 9A 6C"),
        new(22925551, "48 8B 15 02 6B"),
        new(22927056, "48 8B 15 21 65"),
        new(22927642, "48 8B 05 D7 62"),
        new(22927814, "48 8B 05 2B 62"),
        new(22928000, "48 8B 15 71 61"),
        new(22928813, "48 8B 05 44 5E")
    ];
    /// <summary>
    /// Same key set as Known. A build added to only one of the two dictionaries would get built-in
    /// sites for that hook alone, and the other lookup would report it unknown.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Ck3CodeSite[]> KnownSiege = new(StringComparer.Ordinal)
    {
        ["1.19.0.6"] = SiegeBuild11906,
        ["1.20.1"]   = SiegeBuild1201,
        ["1.20.1.1"] = SiegeBuild12011,
        ["1.20.1.2"] = SiegeBuild12012,
        ["1.21.0"]   = SiegeBuild1210,
        ["1.21.1.1"] = SiegeBuild1211,
    };

}
