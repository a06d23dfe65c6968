using JalleDex.Core.Editor;
using JalleDex.Core.Subtitles;
using JalleDex.Orchestration.Jobs;
using JalleDex.Orchestration.Routing;
using JalleDex.Orchestration.Settings;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Has the same shape as the culture flavour view, minus the pack labels and plus an extra
    /// Space label.
    /// </summary>
    private sealed record LateCulturesView(
        Label Status,
        PulseBar Bar,
        IReadOnlyList<ActionButton> Installs,
        ActionButton Build,
        ActionButton BuildFull,
        Label Space);
}
