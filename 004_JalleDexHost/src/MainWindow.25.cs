/*
 * Declares a record that bundles one view's per-pack labels, a status label, a progress bar and
 * its install and build buttons into one value.
 */
using System.Drawing.Drawing2D;
using JalleDex.Ck3;
using JalleDex.Core.Editor;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    private sealed record CultureFlavourView(
        Dictionary<string, Label> Packs,
        Label Status,
        PulseBar Bar,
        IReadOnlyList<ActionButton> Installs,
        ActionButton Build,
        ActionButton BuildFull);
}
