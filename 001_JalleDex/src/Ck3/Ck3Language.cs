/*
 * Picks the game language for localisation: a configured value wins, otherwise the language is
 * read from pdx_settings.txt under the user's Documents folder. Either way it is kept only if a
 * matching folder exists under the install's game/localization directory, else english is used.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace JalleDex.Ck3;

public static class Ck3Language
{
    /// <summary>
    /// Captures the text after the l_ prefix, so value = "l_french" yields french. The lazy match
    /// before value stays inside the language block.
    /// </summary>
    private static readonly Regex Setting = new(
        "\"language\"\\s*=\\s*\\{[^}]*?value\\s*=\\s*\"l_(?<language>[a-z_]+)\"",
        RegexOptions.Singleline | RegexOptions.Compiled);

    public const string Default = "english";

    public static string Resolve(string exePath, string? configured = null)
    {
        // A blank configured value defers to the settings file. A missing setting becomes empty
        // and then Default.
        string language = string.IsNullOrWhiteSpace(configured) ? FromSettings() ?? string.Empty : configured.Trim();
        if (string.IsNullOrWhiteSpace(language) || string.Equals(language, Default, StringComparison.OrdinalIgnoreCase))
        {
            return Default;
        }

        // The folder check uses the original casing, but the result is lowercased.
        return HasLocalisation(exePath, language) ? language.ToLowerInvariant() : Default;
    }

    public static string? FromSettings()
    {
        try
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string path = Path.Combine(root, "Paradox Interactive", "Crusader Kings III", "pdx_settings.txt");
            return File.Exists(path) ? ParseSettings(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Read or permission failures count as no setting, so Resolve falls back to Default.
            return null;
        }
    }

    public static string? ParseSettings(string text)
    {
        Match match = Setting.Match(text ?? string.Empty);
        return match.Success ? match.Groups["language"].Value : null;
    }

    public static bool HasLocalisation(string exePath, string language)
    {
        if (string.IsNullOrWhiteSpace(exePath) || string.IsNullOrWhiteSpace(language)) return false;

        string? binDir = Path.GetDirectoryName(exePath);
        // The parent of the exe's folder is the install root, e.g. root/binaries/ck3.exe gives
        // root.
        string? installDir = string.IsNullOrEmpty(binDir) ? null : Path.GetDirectoryName(binDir);
        return installDir != null && Directory.Exists(Path.Combine(installDir, "game", "localization", language));
    }
}
