/*
 * Declares private immutable records, nested in the main window, each bundling the labels,
 * progress bars and buttons of one panel into one value with positional properties.
 */
using JalleDex.Orchestration;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    private sealed record ShogunateEditionView(
        Label Space,
        Label Line,
        PulseBar Bar,
        ActionButton Build,
        ActionButton BuildFull);

    /// <summary>
    /// Installs is a read-only list, so this view can hold any number of install buttons, unlike
    /// its single Build and BuildFull buttons.
    /// </summary>
    private sealed record LateCulturesView(
        Label Status,
        PulseBar Bar,
        IReadOnlyList<ActionButton> Installs,
        ActionButton Build,
        ActionButton BuildFull,
        Label Space);

    /// <summary>
    /// Both rows use the same row record, told apart by the property holding them.
    /// </summary>
    private sealed record Shogun2SpeechView(
        Label Game,
        Shogun2SpeechRow Commander,
        Shogun2SpeechRow Advisor);

    /// <summary>
    /// Each row carries its own pack kind beside its status, progress and import controls.
    /// </summary>
    private sealed record Shogun2SpeechRow(
        Orchestration.Shogun2Speeches.Shogun2PackKind Kind,
        Label Status,
        PulseBar Progress,
        ActionButton Import);

    private sealed record MedievalSpeechesView(
        Label Status,
        PulseBar Bar,
        ActionButton Import);

    private sealed record ShaderPreparationView(
        Label Line,
        PulseBar Bar,
        ActionButton Prepare);

    private sealed record RoyalWeaponsView(
        Label Status,
        PulseBar Bar,
        ActionButton Build);

    /// <summary>
    /// This view has no progress bar, only a status label and two buttons.
    /// </summary>
    private sealed record RbmPacksView(
        Label Status,
        ActionButton Install,
        ActionButton Prepare);

    private sealed record ShogunateView(
        Label Line,
        ActionButton Launcher);
}
