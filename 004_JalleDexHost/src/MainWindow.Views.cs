using JalleDex.Ck3;
using JalleDex.Core.Editor;
using JalleDex.Core.Fonts;
using JalleDex.Core.Subtitles;
using JalleDex.Heraldry;
using JalleDex.Orchestration.Cultures;
using JalleDex.Orchestration.Editor;
using JalleDex.Orchestration.Fonts;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.Jobs;
using JalleDex.Orchestration.Progress;
using JalleDex.Orchestration.Routing;
using JalleDex.Orchestration.Runtime;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Holds the controls of the editor panel. Record equality compares Book and the controls by
    /// reference, so two views match only when they share the same instances.
    /// </summary>
    private sealed record EditorView(
        EditorBook Book,
        Label Status,
        ActionButton Install,
        ActionButton Open);
}
