/*
 * Adds the Medieval II speeches section: a status line, a hidden progress bar and an import button
 * that calls ImportMedievalSpeeches, all registered together in _medievalSpeechViews.
 */
namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    private void AddMedievalSpeeches(Control column)
    {
        // Disposed views are dropped before a new one is added.
        _medievalSpeechViews.RemoveAll(view => view.Status.IsDisposed);
        Section(column, ScreenText.L("MEDIEVAL II SPEECHES"), 22);
        var status = Body(string.Empty, Faded);
        column.Controls.Add(status);
        var bar = new PulseBar(_scale, _wrap) { Visible = false };
        column.Controls.Add(bar);
        var request = KingsSetupAction(
            ScreenText.L("Import the commander speeches…"), delegate { ImportMedievalSpeeches(); });
        column.Controls.Add(request);
        _medievalSpeechViews.Add(new MedievalSpeechesView(status, bar, request));
    }
}
