using System.Security.Cryptography;

namespace JalleDex.Orchestration;

public static partial class MeleeReturn
{
    /// <summary>
    /// Whether the tournament scripts of the CK3 at <paramref name="exePath"/> are one of the reviewed sets, all
    /// four files from the same row. The answer is kept per executable until a script file changes.
    /// </summary>
    internal static bool Scripts(string exePath, out string why)
    {
        // ck3.exe sits in binaries/, the scripts under game/ beside it.
        string game = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(exePath))!)!, "game");
        string[] files = ReviewedScripts.Select(script => Path.Combine(game, script.Replace('/', Path.DirectorySeparatorChar))).ToArray();
        try
        {
            string stamp = string.Join("|", files.Select(file => File.Exists(file) ? File.GetLastWriteTimeUtc(file).Ticks + ":" + new FileInfo(file).Length : "-"));
            lock (ScriptsChecked)
            {
                if (ScriptsChecked.TryGetValue(exePath, out var known) && known.Item1 == stamp)
                {
                    why = known.Item3;
                    return known.Item2;
                }
                var missing = files.FirstOrDefault(file => !File.Exists(file));
                string[] hashes = missing is null ? files.Select(Hash).ToArray() : [];
                bool reviewed = missing is null && ReviewedSets.Any(set => set.SequenceEqual(hashes, StringComparer.OrdinalIgnoreCase));
                why = missing is not null ? "CK3's tournament script " + missing + " is missing."
                    : reviewed ? string.Empty
                    : "CK3's tournament scripts are not a version JalleDex has reviewed, so the melee is left to CK3.";
                ScriptsChecked[exePath] = (stamp, reviewed, why);
                return reviewed;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            why = "CK3's tournament scripts could not be read: " + ex.Message;
            return false;
        }
    }

    private static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
