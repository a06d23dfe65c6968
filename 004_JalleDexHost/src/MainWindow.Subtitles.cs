/*
 * Declares a record that bundles a status label, a progress bar, install buttons, two build
 * buttons and one more label.
 */
using JalleDex.Core.Editor;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    private sealed record LateCulturesView(
        Label Status,
        PulseBar Bar,
        IReadOnlyList<ActionButton> Installs,
        ActionButton Build,
        ActionButton BuildFull,
        Label Space);
}
