using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

/// <summary>What the prologue's and OPTIONS' lines read from the host each refresh, joined from the views the pages keep.</summary>
internal sealed partial class MainWindow
{
    private Shogun2SpeechView? _shogun2SpeechView;

    private bool BuildingShogunsBlade => _previewBuilding is not null || (!_preview && _host.BuildingShogunsBlade);

    private bool KingsSetupGeneratingBanners => _preview ? _previewKingsSetupBannerProgress is not null : _host.GeneratingRealmBanners;

    /// <summary>One Shogun 2 pack's row: its name, its status and progress, and the button that imports it.</summary>
    private Shogun2SpeechRow AddShogun2SpeechRow(Control column, Orchestration.Shogun2Speeches.Shogun2PackKind kind, string text, string import)
    {
        column.Controls.Add(Body(text));
        var status = Body(string.Empty, Faded);
        var progress = new PulseBar(_scale, _wrap) { Visible = false };
        var button = KingsSetupAction(import, (_, _) => ImportShogun2Speeches(kind));
        column.Controls.Add(status);
        column.Controls.Add(progress);
        column.Controls.Add(button);
        return new(kind, status, progress, button);
    }

    /// <summary>Whether <paramref name="control"/> stands on <paramref name="page"/>.</summary>
    private static bool IsOnPage(Control page, Control control) => !control.IsDisposed && Descendants(page).Contains(control);

    /// <summary>Asks for a game's folder and hands it to the host, which keeps it when the game is there.</summary>
    private void ChooseFolder(InstalledGame game, string name)
    {
        if (_preview) return;
        using var dialog = new FolderBrowserDialog
        {
            Description = ScreenText.F($"Choose the folder {name} is installed in."),
            ShowNewFolderButton = false,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (!_host.ChooseGameFolder(game, dialog.SelectedPath))
            MessageBox.Show(this, ScreenText.F($"{name} was not found in {dialog.SelectedPath}."), "JalleDex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Refresh(true);
    }

    /// <summary>Whether a setup mod named by its id is installed, by the setup as it stands.</summary>
    private static bool SetupModInstalled(JalleDexSetupSnapshot setup, string? source) =>
        source is not null && setup.Mods.Any(status => status.Mod.Id == source && status.IsInstalled);

    /// <summary>An era addition is shown while its line stands in the open volume's prologue.</summary>
    private bool EraAdditionShown(EraAddition addition, JalleDexSetupSnapshot setup) =>
        !addition.Line.IsDisposed && addition.Shoguns == _shogunsBook;

    /// <summary>The Medieval II speeches' rows: found or not, reading, or how many were imported.</summary>
    private void RefreshMedievalSpeeches(bool bannerlordRunning)
    {
        _medievalSpeechViews.RemoveAll(view => view.Status.IsDisposed);
        if (_medievalSpeechViews.Count == 0) return;
        bool found = _preview ? _previewMedievalFound : _host.MedievalIINow()?.CanImport == true;
        double? reading = _preview ? _previewMedievalProgress : _host.ImportingMedievalSpeeches ? _host.MedievalSpeechImportProgress : null;
        bool failed = !_preview && _host.MedievalSpeechImportFailed;
        string said = reading is { } part ? ScreenText.F($"Reading the speeches… {part:P0}")
            : _preview && _previewMedievalImported is > 0 ? ScreenText.F($"{_previewMedievalImported:N0} lines imported.")
            : !_preview && _host.MedievalSpeechImportStatus is { Length: > 0 } status ? status
            : found ? ScreenText.L("Medieval II found. Ready to import.")
            : ScreenText.L("Medieval II was not found. Choose its installation folder.");
        foreach (var view in _medievalSpeechViews)
        {
            Say(view.Status, said, reading is not null ? Waiting : failed ? Bad : found ? Good : Faded);
            Show(view.Bar, reading is not null);
            if (reading is { } fraction) view.Bar.Set(fraction);
            view.Import.Enabled = reading is null && !bannerlordRunning && !(_preview && _previewMedievalQuiet);
        }
    }

    /// <summary>The shader preparation's line, bar and button, from the host's preparation as it stands.</summary>
    private void RefreshShaderPreparation(bool editionBuilt)
    {
        _shaderPreparationViews.RemoveAll(view => view.Line.IsDisposed);
        bool preparing = !_preview && _host.PreparingShaders;
        bool failed = !_preview && _host.ShaderPreparationFailed;
        string said = preparing ? ScreenText.L("Preparing shaders…")
            : ShadersPrepared ? ScreenText.L("Shaders prepared.")
            : !_preview && _host.ShaderPreparationStatus is { Length: > 0 } status ? status
            : editionBuilt ? ScreenText.L("Shaders not prepared yet.") : ScreenText.L("Build the Shōgunate Edition first.");
        foreach (var view in _shaderPreparationViews)
        {
            Say(view.Line, said, preparing ? Waiting : failed ? Bad : ShadersPrepared ? Good : Faded);
            Show(view.Bar, preparing);
            if (preparing) view.Bar.Set(_host.ShaderPreparationProgress);
            view.Prepare.Enabled = editionBuilt && !preparing;
        }
    }

    private readonly List<(Label Status, PulseBar Bar)> _vlandianLancesViews = [];

    /// <summary>The tournament lances' line and bar in the prologue's battle chapter.</summary>
    private void AddVlandianLances(Control column)
    {
        _vlandianLancesViews.RemoveAll(view => view.Status.IsDisposed);
        Section(column, ScreenText.L("TOURNAMENT LANCES"), 22);
        // BattleMods leaves the lances out so their row stands here, above their status.
        AddKingsSetupMod(column, JalleDexSetup.Mods.First(mod => mod.Id == VlandianLancesInstall.SetupId), 1);
        var status = Body(string.Empty, Faded);
        var bar = new PulseBar(_scale, _wrap) { Visible = false };
        column.Controls.Add(status);
        column.Controls.Add(bar);
        _vlandianLancesViews.Add((status, bar));
    }

    private void RefreshVlandianLances(bool bannerlordRunning)
    {
        _vlandianLancesViews.RemoveAll(view => view.Status.IsDisposed);
        if (_vlandianLancesViews.Count == 0) return;
        bool preparing = !_preview && _host.PreparingVlandianLances;
        bool failed = !_preview && _host.VlandianLancesFailed;
        var status = _preview ? null : _host.VlandianLancesNow();
        string said = preparing ? ScreenText.L("Preparing the tournament lances…")
            : failed ? _host.VlandianLancesMessage
            : status?.Message ?? (_preview ? ScreenText.L("Tournament lances ready.") : ScreenText.L("Bannerlord was not found yet."));
        foreach (var (line, bar) in _vlandianLancesViews)
        {
            Say(line, said, preparing ? Waiting : failed ? Bad : status?.Ready == true || _preview ? Good : Faded);
            Show(bar, preparing);
        }
    }
}
