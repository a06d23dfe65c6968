using JalleDex.Core;

namespace JalleDex.Host;

// The OPTIONS switch for the battle intro's camera debug: a marker file in the exchange folder.
internal static class IntroCameraDebugSwitch
{
    internal const string FileName = "intro-camera-debug.on";

    internal static string PathIn(string exchangeDirectory) => Path.Combine(exchangeDirectory, FileName);

    // Null when done, the reason otherwise.
    internal static string Set(string exchangeDirectory, bool on)
        => MarkerFile.Set(PathIn(exchangeDirectory), on, "While this file is here, JalleDex's battle intros show their camera debug. The app's OPTIONS switch puts it here and takes it away.\n");
}
