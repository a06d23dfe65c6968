using System.Text.RegularExpressions;

namespace JalleDex.Ck3;

/// <summary>The game's own settings file (pdx_settings.txt, in your
/// Documents\Paradox Interactive\Crusader Kings III). A read that fails or
/// finds nothing asserts nothing and returns null.</summary>
public static class Ck3GameSettings
{
    /// <summary>
    /// Null when the file is missing or unreadable, or when it holds no such setting.
    /// </summary>
    public static bool? DynastyNamedRealms()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Paradox Interactive", "Crusader Kings III", "pdx_settings.txt");
            return File.Exists(path) ? ParseDynastyNamedRealms(File.ReadAllText(path)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static bool? ParseDynastyNamedRealms(string? text)
    {
        var match = DynastyNamedRealmsSetting.Match(text ?? string.Empty);
        return match.Success ? match.Groups["value"].Value == "yes" : null;
    }

    /// <summary>
    /// The lazy [^}]*? keeps the search inside the use_dynasty_named_realms block, up to its first
    /// closing brace. yes gives true and no gives false.
    /// </summary>
    private static readonly Regex DynastyNamedRealmsSetting = new(
        @"""use_dynasty_named_realms""\s*=\s*\{[^}]*?\benabled\s*=\s*(?<value>yes|no)\b",
        RegexOptions.CultureInvariant | RegexOptions.Singleline);
}
