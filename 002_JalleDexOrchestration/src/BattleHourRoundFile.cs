using System.Text.Json;
using JalleDex.Core;
using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration;

/// <summary>
/// Keeps the current round of battle hours in a JSON file, so that a round carries on from one start of the
/// server to the next; a missing or unreadable file starts a new round.
/// </summary>
public static class BattleHourRoundFile
{
    /// <summary>
    /// Load and Save share these options, so the property names written are the names read back.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>The default path of the round file.</summary>
    public static string DefaultPath => JalleDexPaths.File("battle-hours.json");

    /// <summary>The round file's content; a missing or unreadable file reads as a new round, and the note, which a
    /// surface prints verbatim, says which.</summary>
    public static BattleHourRound Load(out string note, string? path = null)
    {
        var file = path ?? DefaultPath;
        try
        {
            if (File.Exists(file))
            {
                // A file that holds only JSON null deserializes to null and falls through to a new
                // round.
                var round = JsonSerializer.Deserialize<BattleHourRound>(File.ReadAllText(file), Options);
                if (round is not null)
                {
                    note = $"the round of battle hours, from {file}";
                    return round;
                }
            }
            note = $"no round of battle hours at {file} yet, so a new one starts";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            note = $"the round of battle hours at {file} would not read ({ex.Message}), so a new one starts";
        }
        // Reached for a missing file, a null content or a read failure.
        return new BattleHourRound(null, null);
    }

    /// <summary>Whether the round's current state was kept; a failure's reason says so, a surface keeps it as its
    /// own note.</summary>
    public static bool Save(BattleHourRound round, out string problem, string? path = null)
    {
        // A null round throws instead of coming back as a problem note.
        ArgumentNullException.ThrowIfNull(round);
        var file = path ?? DefaultPath;
        try
        {
            AtomicFile.WriteAllText(file, JsonSerializer.Serialize(round, Options));
            // On success the problem is empty rather than null.
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = $"the round of battle hours could not be kept at {file} ({ex.Message})";
            return false;
        }
    }
}
