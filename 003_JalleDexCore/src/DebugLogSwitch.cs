namespace JalleDex.Core;

/// <summary>
/// The player's switch for the mod's debug log, kept as a marker file in the
/// exchange directory.
/// </summary>
public static class DebugLogSwitch
{
    /// <summary>The switch's file name.</summary>
    public const string FileName = "debug-log.on";

    /// <summary>The switch's own file in the exchange directory.</summary>
    public static string PathIn(string exchangeDirectory)
        => Path.Combine(exchangeDirectory, FileName);

    /// <summary>Whether the player has asked for the debug log.</summary>
    public static bool IsOn(string exchangeDirectory)
        => MarkerFile.IsOn(PathIn(exchangeDirectory));

    /// <summary>Writes or removes the switch, and returns its path.</summary>
    public static string Set(string exchangeDirectory, bool on)
        => MarkerFile.Set(PathIn(exchangeDirectory), on, "While this file is here, JalleDex keeps a debug log beside Bannerlord's own. The app's OPTIONS switch puts it here and takes it away.\n");
}
