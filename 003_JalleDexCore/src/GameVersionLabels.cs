using System.Text;
using System.Text.RegularExpressions;

namespace JalleDex.Core;

/// <summary>
/// The game's version as our own module manifests name it: the DependentVersion of each stock module they
/// depend on follows the game being launched, and nothing else in them does.
/// </summary>
public static class GameVersionLabels
{
    private static readonly Regex Label = new(
        @"(<DependedModule\s+Id\s*=\s*""(?:Native|SandBoxCore|Sandbox|CustomBattle|StoryMode|JalleDex)""[^>]*?DependentVersion\s*=\s*"")[^""]*("")",
        RegexOptions.CultureInvariant);

    /// <summary>The label shown for a game version, e.g. v1.2.12.</summary>
    public static string Shown(Version? game) =>
        game is null ? "an unknown version" : "v" + game.Major + "." + Math.Max(game.Minor, 0) + "." + Math.Max(game.Build, 0);

    /// <summary>The manifest with every stock dependency labelled for <paramref name="game"/>.</summary>
    public static string For(string manifest, Version game) => Label.Replace(manifest, "${1}" + Shown(game) + "${2}");

    public static byte[] For(byte[] manifest, Version game) =>
        Encoding.UTF8.GetBytes(For(Encoding.UTF8.GetString(manifest), game));

    /// <summary>Whether two manifests differ in nothing but the game labels.</summary>
    public static bool SameButForGame(string installed, string expected) =>
        string.Equals(Label.Replace(installed, "$1$2"), Label.Replace(expected, "$1$2"), StringComparison.Ordinal);

    public static bool SameButForGame(byte[] installed, byte[] expected) =>
        SameButForGame(Encoding.UTF8.GetString(installed), Encoding.UTF8.GetString(expected));
}
