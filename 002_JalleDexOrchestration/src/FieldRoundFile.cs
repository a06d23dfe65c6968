using System.Text.Json;
using JalleDex.Core;
using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration;

/// <summary>
/// Keeps the rounds of fields. A file that will not read is the same as no file: a lost
/// tally is only a fresh one, rather than a fight that cannot begin until a number is repaired.
/// </summary>
public static class FieldRoundFile
{
    /// <summary>
    /// Load and Save share these options, so the property names written are the names read back.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static string DefaultPath => JalleDexPaths.File("field-rounds.json");

    public static FieldRounds Load(out string note, string? path = null)
    {
        string file = path ?? DefaultPath;
        try
        {
            // A file holding the JSON literal null deserializes to null and is treated like no
            // file.
            if (File.Exists(file) && JsonSerializer.Deserialize<FieldRounds>(File.ReadAllText(file), Options) is { } round)
            { note = "the rounds of fields, from " + file; return round; }
            note = "no rounds of fields at " + file + " yet, so new ones start";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        { note = "the rounds of fields at " + file + " would not read (" + e.Message + "), so new ones start"; }
        // Missing, unreadable and malformed files all end here with a fresh tally.
        return FieldRounds.None;
    }

    public static bool Save(FieldRounds round, out string problem, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(round);
        string file = path ?? DefaultPath;
        try
        {
            AtomicFile.WriteAllText(file, JsonSerializer.Serialize(round, Options));
            problem = string.Empty;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { problem = "the rounds of fields could not be kept at " + file + " (" + e.Message + ")"; return false; }
    }
}
