using JalleDex.Ck3;
using JalleDex.Core.Subtitles;
using JalleDex.Orchestration.Clipboard;
using JalleDex.Orchestration.Routing;
using JalleDex.Orchestration.Settings;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Value equality makes two choices with the same flag and display name compare equal.
    /// </summary>
    private sealed record CulturePackChoice(bool Custom, string DisplayName);
}
