using System.Text.Json;
using System.Text.Json.Serialization;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Host;

// The duels' fighting-ground rotation, kept between runs as one JSON file in the data folder.
internal static class DuelTerrainLedgerFile
{
    internal const string FileName = "duel-terrain.json";

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    // The kept rotation; with none, or one that cannot be read, the attacker's capital comes first. The note says which.
    internal static DuelTerrainLedger Load(out string note, string? path)
    {
        path ??= Path.Combine(JalleDexPaths.DataRoot, FileName);
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<DuelTerrainLedger>(File.ReadAllText(path), Json) is { Given: not null } kept)
            {
                note = $"{kept.Given.Count} duel(s) given ground before, the {kept.Next} side's capital next";
                return kept;
            }
            note = "no duel has been given ground yet";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            note = "the kept duel grounds could not be read (" + ex.Message + "), so the rotation starts again";
        }
        return DuelTerrainLedger.Starting(SideRole.Attacker);
    }

    internal static bool Save(DuelTerrainLedger ledger, out string error, string? path)
    {
        path ??= Path.Combine(JalleDexPaths.DataRoot, FileName);
        try
        {
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(ledger, Json));
            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = ex.Message;
            return false;
        }
    }
}
