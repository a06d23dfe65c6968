using System.Text.RegularExpressions;

namespace JalleDex.Core;

/// <summary>
/// Bannerlord's <c>engine_config.txt</c> records how its window uses the screen: 0 windowed, 1 borderless
/// fullscreen, 2 exclusive fullscreen. The mode can be read from the file and switched to borderless
/// fullscreen, and the rest of the file is left as it is.
/// </summary>
public static class BannerlordDisplayMode
{
    /// <summary>
    /// Values as stored in engine_config.txt, not positions in any list the player sees.
    /// </summary>
    public const int Windowed = 0;
    public const int BorderlessFullscreen = 1;
    public const int Fullscreen = 2;

    public static string ConfigPath(string documents) => Path.Combine(
        documents, "Mount and Blade II Bannerlord", "Configs", "engine_config.txt");

    // Anchored to the start of a line, so the mode is found no matter where in the file it is written.
    private static readonly Regex Line = new Regex(
        @"^(?<key>[ \t]*display_mode[ \t]*=[ \t]*)(?<mode>-?\d+)",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>The mode in Bannerlord's config, or null when the file does not name one.</summary>
    public static int? Of(string config)
    {
        // A null config is read as empty and gives null. Only the first display_mode line counts,
        // and a number too large for an int also gives null.
        var match = Line.Match(config ?? string.Empty);
        return match.Success && int.TryParse(match.Groups["mode"].Value, out var mode) ? mode : null;
    }

    /// <summary>The config with its display mode switched to borderless fullscreen, or null when it already
    /// is, or when there is no line to switch. Every other byte of the file is left exactly as it was.</summary>
    public static string? AsBorderless(string config)
    {
        var match = Line.Match(config ?? string.Empty);
        // A null config never matches, so the Substring calls below are only reached with a real
        // string.
        if (!match.Success || Of(config) == BorderlessFullscreen) return null;
        var value = match.Groups["mode"];
        // Only the digits of the first match are replaced, so spacing and the rest of the line
        // stay. For example "display_mode = 2" becomes "display_mode = 1".
        return config.Substring(0, value.Index) + BorderlessFullscreen + config.Substring(value.Index + value.Length);
    }

    /// <summary>The plain-language name the player sees, never the enumerator the config stores.</summary>
    public static string Named(int mode) => mode switch
    {
        Windowed => "Windowed",
        BorderlessFullscreen => "Borderless Fullscreen",
        Fullscreen => "Fullscreen",
        _ => $"display mode {mode}",
    };
}
