namespace JalleDex.Ck3;

/// <summary>
/// NotRunning is zero, the default for an unset failure.
/// </summary>
public enum Ck3SessionFailure
{
    /// <summary>No running process whose main module is the known ck3.exe.</summary>
    NotRunning,

    /// <summary>The running executable is not the build this tool was measured against.</summary>
    UnknownBuild,

    /// <summary>The game's databases could not be found.</summary>
    DatabasesNotFound,
}
