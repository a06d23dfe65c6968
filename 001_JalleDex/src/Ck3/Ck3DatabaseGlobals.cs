/*
 * Maps a CK3 build string to a table of database names and their relative virtual addresses. For
 * gets the answer by trying the JSON file at FilePath first and the built-in Known tables second.
 * It reports failure through its out string and returns an empty dictionary, so an empty problem
 * means success. FromFile returns null with an empty problem when the file is absent or does not
 * name the build, and For then falls back. It returns null with a problem when the file is
 * malformed, and For then gives up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace JalleDex.Ck3
{
    /// <summary>
    /// Relative virtual addresses of the game databases JalleDex reads, one table per known CK3 build.
    /// </summary>
    public static class Ck3DatabaseGlobals
    {
        /// <summary>
        /// This is an ordinary key of the tables; each of the six built-in tables contains it.
        /// </summary>
        public const string GameState = "CCoatOfArmsScriptDatabase";

        static readonly Dictionary<string, long> Build11906 = new(StringComparer.Ordinal)
        {
            ["CCombat"] = 0x0570C758L,
            ["CCombatResultData"] = 0x057C0328L,
            ["CArmy"] = 0x0570C730L,
            ["CArmyRegiment"] = 0x057BF4C8L,
            ["CRegiment"] = 0x0570CC88L,
            ["CCharacter"] = 0x0570C130L,
            ["CCulture"] = 0x0570CB80L,
            ["CLandedTitle"] = 0x0570C410L,
            ["CDynastyHouse"] = 0x0570C408L,
            ["CDynasty"] = 0x0570C748L,
            ["CCoatOfArmsScriptDatabase"] = 0x0570E068L,
            ["CUnit"] = 0x0570CC80L,
            ["CSiege"] = 0x057BF1B8L,
            ["CWar"] = 0x0570C740L,
            ["CGreatHolyWar"] = 0x0570C770L,
            ["CSubjectContract"] = 0x0570CCA0L,
        };

        /// <summary>
        /// From this build on, each built-in table has 17 entries, with CRite included.
        /// </summary>
        static readonly Dictionary<string, long> Build1201 = new(StringComparer.Ordinal)
        {
            ["CCombat"] = 0x05D31DC0L,
            ["CCombatResultData"] = 0x05D33F10L,
            ["CArmy"] = 0x05D31D98L,
            ["CArmyRegiment"] = 0x05D33278L,
            ["CRegiment"] = 0x05D32AB0L,
            ["CCharacter"] = 0x05C7B430L,
            ["CCulture"] = 0x05D32248L,
            ["CLandedTitle"] = 0x05D31A48L,
            ["CDynastyHouse"] = 0x05D31A40L,
            ["CDynasty"] = 0x05D31DC8L,
            ["CCoatOfArmsScriptDatabase"] = 0x05C7CB28L,
            ["CUnit"] = 0x05D322E0L,
            ["CSiege"] = 0x05D32BD0L,
            ["CWar"] = 0x05D31DA8L,
            ["CRite"] = 0x05D32250L,
            ["CGreatHolyWar"] = 0x05D31DE8L,
            ["CSubjectContract"] = 0x05D32AD0L,
        };

        /// <summary>
        /// For hands back these static instances themselves, typed as read-only, so every caller
        /// shares one dictionary per build.
        /// </summary>
        static readonly Dictionary<string, long> Build12011 = new(StringComparer.Ordinal)
        {
            ["CCombat"] = 0x05D31D40L,
            ["CCombatResultData"] = 0x05D33E90L,
            ["CArmy"] = 0x05D31D18L,
            ["CArmyRegiment"] = 0x05D331F8L,
            ["CRegiment"] = 0x05D32A30L,
            ["CCharacter"] = 0x05C7B3B0L,
            ["CCulture"] = 0x05D321C8L,
            ["CLandedTitle"] = 0x05D319C8L,
            ["CDynastyHouse"] = 0x05D319C0L,
            ["CDynasty"] = 0x05D31D48L,
            ["CCoatOfArmsScriptDatabase"] = 0x05C7CAA8L,
            ["CUnit"] = 0x05D32260L,
            ["CSiege"] = 0x05D32B50L,
            ["CWar"] = 0x05D31D28L,
            ["CRite"] = 0x05D321D0L,
            ["CGreatHolyWar"] = 0x05D31D68L,
            ["CSubjectContract"] = 0x05D32A50L,
        };

        static readonly Dictionary<string, long> Build12012 = new(StringComparer.Ordinal)
        {
            ["CCombat"] = 0x05D32E80L,
            ["CCombatResultData"] = 0x05D34FB8L,
            ["CArmy"] = 0x05D32E58L,
            ["CArmyRegiment"] = 0x05D34328L,
            ["CRegiment"] = 0x05D33B68L,
            ["CCharacter"] = 0x05C7C4F0L,
            ["CCulture"] = 0x05D33300L,
            ["CLandedTitle"] = 0x05D32B08L,
            ["CDynastyHouse"] = 0x05D32B00L,
            ["CDynasty"] = 0x05D32E88L,
            ["CCoatOfArmsScriptDatabase"] = 0x05C7DBE8L,
            ["CUnit"] = 0x05D33390L,
            ["CSiege"] = 0x05D33C88L,
            ["CWar"] = 0x05D32E68L,
            ["CRite"] = 0x05D33308L,
            ["CGreatHolyWar"] = 0x05D32EA8L,
            ["CSubjectContract"] = 0x05D33B88L,
        };

        static readonly Dictionary<string, long> Build1210 = new(StringComparer.Ordinal)
        {
            ["CCombat"] = 0x06A66A10L,
            ["CCombatResultData"] = 0x06A69080L,
            ["CArmy"] = 0x06A669E8L,
            ["CArmyRegiment"] = 0x06A68058L,
            ["CRegiment"] = 0x06A672E8L,
            ["CCharacter"] = 0x068A8928L,
            ["CCulture"] = 0x06A67620L,
            ["CLandedTitle"] = 0x06A66648L,
            ["CDynastyHouse"] = 0x06A66640L,
            ["CDynasty"] = 0x06A669C8L,
            ["CCoatOfArmsScriptDatabase"] = 0x068B2090L,
            ["CUnit"] = 0x06A66AA0L,
            ["CSiege"] = 0x06A67490L,
            ["CWar"] = 0x06A669D0L,
            ["CRite"] = 0x06A672C0L,
            ["CGreatHolyWar"] = 0x06A66A18L,
            ["CSubjectContract"] = 0x06A672C8L,
        };

        static readonly Dictionary<string, long> Build1211 = new(StringComparer.Ordinal)
        {
            ["CCombat"] = 0x06AD3158L,
            ["CCombatResultData"] = 0x06AD57E0L,
            ["CArmy"] = 0x06AD3168L,
            ["CArmyRegiment"] = 0x06AD47A0L,
            ["CRegiment"] = 0x06AD3A38L,
            ["CCharacter"] = 0x06914F48L,
            ["CCulture"] = 0x06AD3D88L,
            ["CLandedTitle"] = 0x06AD2DA0L,
            ["CDynastyHouse"] = 0x06AD2DA8L,
            ["CDynasty"] = 0x06AD3138L,
            ["CCoatOfArmsScriptDatabase"] = 0x0691E6D0L,
            ["CUnit"] = 0x06AD3208L,
            ["CSiege"] = 0x06AD3BF8L,
            ["CWar"] = 0x06AD3150L,
            ["CRite"] = 0x06AD3A30L,
            ["CGreatHolyWar"] = 0x06AD3170L,
            ["CSubjectContract"] = 0x06AD3A58L,
        };

        /// <summary>
        /// Databases whose addresses are not yet verified.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Unverified = new HashSet<string>(StringComparer.Ordinal)
        {
            "CRegiment", "CDynastyHouse", "CDynasty", "CUnit",
            "CCoatOfArmsScriptDatabase", "CSiege", "CWar", "CRite",
            "CGreatHolyWar", "CSubjectContract",
        };

        /// <summary>
        /// The built-in tables: one per known CK3 build, keyed by that build's own string.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, long>> Known = new(StringComparer.Ordinal)
        {
            ["1.19.0.6"] = Build11906,
            ["1.20.1"] = Build1201,
            ["1.20.1.1"] = Build12011,
            ["1.20.1.2"] = Build12012,
            ["1.21.0"] = Build1210,
            ["1.21.1.1"] = Build1211,
        };

        /// <summary>
        /// The default FilePath is built from this name by JalleDexPaths.File.
        /// </summary>
        const string FileName = "ck3-globals.json";

        /// <summary>
        /// The globals file. Settable, so it can be pointed at another file.
        /// </summary>
        public static string FilePath { get; set; } = Core.JalleDexPaths.File(FileName);

        /// <summary>
        /// The globals for one build: the file's table when it names this build, otherwise the built-in.
        /// With both present the file wins whole rather than key-by-key.
        /// </summary>
        public static IReadOnlyDictionary<string, long> For(string build, out string problem)
        {
            // A blank build ends here, before the file is touched.
            if (string.IsNullOrWhiteSpace(build)) { problem = "no CK3 build was identified"; return new Dictionary<string, long>(); }
            var fromFile = FromFile(build, out problem);
            // A broken file stops the lookup here and does not fall back to the built-in table, so
            // the file's problem reaches the caller.
            if (problem.Length > 0) return new Dictionary<string, long>();
            // A table from the file replaces the built-in one as a whole. If the file lists only
            // CCombat under "1.21.0", the result has that single key, and a CArmy lookup fails.
            if (fromFile != null) { problem = string.Empty; return fromFile; }
            if (Known.TryGetValue(build, out var built)) { problem = string.Empty; return built; }
            problem = "no database globals are known for CK3 " + build;
            return new Dictionary<string, long>();
        }

        static IReadOnlyDictionary<string, long>? FromFile(string build, out string problem)
        {
            problem = string.Empty;
            // A missing file is not an error: problem stays empty and For goes on to the built-in
            // tables.
            if (!File.Exists(FilePath)) return null;
            try
            {
                // The file is read and parsed again on every call, with no caching; the using
                // disposes the parsed document.
                using var document = JsonDocument.Parse(File.ReadAllText(FilePath));
                // The property name must match exactly. If the root is not a JSON object,
                // TryGetProperty throws InvalidOperationException, which the catch below turns
                // into a problem.
                if (!document.RootElement.TryGetProperty(build, out var entries)) return null;
                var result = new Dictionary<string, long>(StringComparer.Ordinal);
                foreach (var property in entries.EnumerateObject())
                {
                    // GetString returns null for a JSON null but throws InvalidOperationException
                    // for a number or other non-string, so a value such as 123 ends in the catch
                    // rather than in the message on the next line.
                    var text = property.Value.GetString()?.Trim();
                    if (text == null) { problem = FilePath + ": '" + property.Name + "' under '" + build + "' is not a string"; return null; }
                    // The prefix is optional in any case, because NumberStyles.HexNumber does not
                    // accept it: "0x0570C758" becomes "0570C758", and a bare "0x" becomes empty
                    // and fails the parse below.
                    if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
                    // Hex parsing reads sixteen digits as two's complement, so "8000000000000000"
                    // comes out negative and, like zero, is rejected by the positive check.
                    if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var address) || address <= 0)
                    { problem = FilePath + ": '" + property.Name + "' is not a positive hex RVA"; return null; }
                    // If the build's object repeats a name, enumeration yields both entries and
                    // the later value overwrites the earlier one.
                    result[property.Name] = address;
                }
                // An empty object under the build counts as a problem, not as "absent", so For
                // returns empty rather than the built-in table.
                if (result.Count == 0) { problem = FilePath + ": '" + build + "' lists no globals"; return null; }
                return result;
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Only these four exception kinds are caught, and the message names the file; any
                // other exception goes up to the caller.
                problem = FilePath + " exists and cannot be read: " + error.Message;
                return null;
            }
        }
    }
}
