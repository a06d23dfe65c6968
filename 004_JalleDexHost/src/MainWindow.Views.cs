/*
 * Declares a record that groups an editor book with its status label and its install and open
 * buttons.
 */
using JalleDex.Ck3;
using JalleDex.Core.Editor;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    private sealed record EditorView(
        EditorBook Book,
        Label Status,
        ActionButton Install,
        ActionButton Open);
}
