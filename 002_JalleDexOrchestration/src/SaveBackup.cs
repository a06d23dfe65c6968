using JalleDex.Core;

namespace JalleDex.Orchestration;

/// <summary>A copy of CK3's saves taken before anything is written into the game. <see cref="Refusal"/> says why there is none.</summary>
public sealed record SaveBackupOutcome(bool Backed, string? Folder, int Files, string? Refusal);

/// <summary>Copies CK3's save games into the data folder before a write into the running game.</summary>
public static class SaveBackup
{
    private static string Saves => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Paradox Interactive", "Crusader Kings III", "save games");

    /// <summary>Copies every save into backups/&lt;time&gt;-&lt;why&gt;; a game with no saves is backed by nothing to copy.</summary>
    public static SaveBackupOutcome Take(string why)
    {
        string folder = Path.Combine(JalleDexPaths.Folder("backups"), DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + why);
        try
        {
            Directory.CreateDirectory(folder);
            int files = 0;
            if (Directory.Exists(Saves))
                foreach (string save in Directory.EnumerateFiles(Saves, "*.ck3"))
                {
                    File.Copy(save, Path.Combine(folder, Path.GetFileName(save)), true);
                    files++;
                }
            return new SaveBackupOutcome(true, folder, files, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new SaveBackupOutcome(false, folder, 0, "The saves could not be backed up: " + ex.Message);
        }
    }

    public static string Describe(SaveBackupOutcome backup) =>
        backup.Backed
            ? $"Save backup: {backup.Files} save(s) copied to {backup.Folder}."
            : $"Save backup failed: {backup.Refusal}";
}
