/*
 * Builds and refreshes the late culture packs panel. AddLateCultures lays out a request label,
 * install buttons for the armour sources, a progress bar and two prepare buttons (normal and
 * full), then registers them together in _lateCulturesViews. RefreshLateCultures then updates
 * every live view from the host's state. The two download choosers open a file dialog and pass the
 * chosen archive to the host. AddLateCulturesSwitch adds the two settings toggles that decide
 * whether prepared packs and flavour are used.
 */
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.LateCultures;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    private void AddLateCultures(Control column)
    {
        // Views whose controls were disposed are dropped here, so rebuilding the panel does not
        // leave old views for refresh to update.
        _lateCulturesViews.RemoveAll(view => view.Status.IsDisposed);
        Section(column, ScreenText.L("LATE CULTURE PACKS"), 0);
        column.Controls.Add(Body(ScreenText.L("Horse covers and later armour from XIIIc Armory and Ben's Ultimate Armory. Prepare them with Bannerlord closed."), Faded));
        var requestLabel = Body(string.Empty, Faded);
        requestLabel.Visible = false;
        column.Controls.Add(requestLabel);
        // Install buttons are keyed by mod id with ordinal matching; a required mod without an
        // entry gets null from GetValueOrDefault.
        var downloads = new Dictionary<string, ActionButton>(StringComparer.Ordinal)
        {
            ["xiiic-armory"] = KingsSetupAction(
                ScreenText.L("Install XIIIc Armory from the download…"), delegate
                {
                    ChooseXiiicArmoryDownload();
                }),
            [BensArmory.Id] = KingsSetupAction(
                ScreenText.F($"Install {BensArmory.Name} from the download…"), delegate
                {
                    ChooseBensArmoryDownload();
                })
        };
        // Only mods marked RequiredForLateCultures are listed.
        foreach (var mod in JalleDexSetup.Mods.Where(mod => mod.RequiredForLateCultures))
            AddKingsSetupMod(column, mod, 2, false, downloads.GetValueOrDefault(mod.Id));
        var preparingLabel = Body(string.Empty, Faded);
        preparingLabel.Margin = new Padding(0, (int)Px(10), 0, (int)Px(2));
        column.Controls.Add(preparingLabel);
        var bar = new PulseBar(_scale, _wrap) { Visible = false };
        column.Controls.Add(bar);
        var build = KingsSetupAction(
            ScreenText.L("Prepare late culture packs"), delegate { _host.BuildLateCultures(); });
        build.Margin = new Padding(0, (int)Px(6), 0, (int)Px(4));
        column.Controls.Add(build);
        var full = KingsSetupAction(
            ScreenText.L("Prepare full late culture packs"), delegate { _host.BuildLateCultures(true); });
        full.Margin = new Padding(0, (int)Px(2), 0, (int)Px(4));
        column.Controls.Add(full);
        _lateCulturesViews.Add(new LateCulturesView(
            preparingLabel, bar, downloads.Values.ToList(), build, full, requestLabel));
    }

    /// <summary>
    /// Single throws unless exactly one mod has the id "bens-armory".
    /// </summary>
    private static JalleDexSetupMod BensArmory =>
        JalleDexSetup.Mods.Single(mod => mod.Id == "bens-armory");

    private void ChooseXiiicArmoryDownload()
    {
        // No dialog opens in preview or while culture packs are being prepared.
        if (_preview || _host.PreparingCulturePacks) return;
        using var dialog = new OpenFileDialog
        {
            Title = ScreenText.L("Choose the XIIIc Armory file you downloaded from Nexus Mods"),
            Filter = "Downloaded archives (*.zip;*.rar;*.7z)|*.zip;*.rar;*.7z",
            CheckFileExists = true,
            Multiselect = false,
            RestoreDirectory = true
        };
        // Only an OK result passes the path to the host; cancelling does nothing.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _host.InstallXiiicArmoryFromWindow(dialog.FileName);
    }

    private void ChooseBensArmoryDownload()
    {
        if (_preview || _host.PreparingCulturePacks) return;
        using var dialog = new OpenFileDialog
        {
            Title = ScreenText.F($"Choose the {BensArmory.Name} file you downloaded from Nexus Mods"),
            Filter = "Downloaded archives (*.zip;*.rar;*.7z)|*.zip;*.rar;*.7z",
            CheckFileExists = true,
            Multiselect = false,
            RestoreDirectory = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _host.InstallBensArmoryFromWindow(dialog.FileName, BensArmory.Name);
    }

    private void AddLateCulturesSwitch(Control column)
    {
        Section(column, ScreenText.L("LATE CULTURE PACKS"), 22);
        // Each Add call links a toggle to a getter and setter on _settings.
        Add(column, ScreenText.L("Use late culture packs"),
            () => _settings.LateCulturesEnabled, value => _settings.LateCulturesEnabled = value,
            ScreenText.L("Uses prepared later armour and horse-cover packs where supported."));
        Add(column, ScreenText.L("Use Culture Pack Flavour"),
            () => _settings.CultureFlavourEnabled, value => _settings.CultureFlavourEnabled = value,
            ScreenText.L("Adds prepared kits beside troops' own, and war elephants."));
    }

    private void RefreshLateCultures(bool bannerlordRunning)
    {
        // Refresh runs only in prologue mode outside _shogunsBook, on the Personalization chapter,
        // and only once views exist.
        if (_shogunsBook || !_prologue) return;
        if (!OnPrologueChapter(PrologueChapter.Personalization)) return;
        if (_lateCulturesViews.Count == 0) return;
        var building = !_preview && _host.BuildingLateCultures;
        var status = _preview ? null : _host.LateCulturesNow();
        // Any of these host operations counts as busy and blocks preparing and installing.
        var busy = !_preview && (
            _host.BuildingCultureFlavour || _host.BattleOperationActive ||
            _host.Starting(JalleDex.Orchestration.Installs.InstalledGame.Bannerlord) ||
            _host.GeneratingRealmBanners || _host.BuildingShogunsBlade ||
            _host.BuildingShogunateEdition || _host.BuildingRoyalWeapons ||
            _host.PreparingVlandianLances || _host.PreparingRbmCulturePacks);
        foreach (var view in _lateCulturesViews.Where(view => !view.Status.IsDisposed))
        {
            var failed = !_preview && _host.LateCulturesBuildFailed;
            // Text precedence: while building or after a failure the host's build message is used;
            // otherwise the status message; otherwise a prompt to install both sources. A ready
            // status then replaces it with enabled or disabled wording.
            var message = building || failed
                ? _host.LateCulturesBuildMessage
                : status?.Message
                  ?? ScreenText.L("Install both armour sources, then prepare the packs.");
            var full = status?.Full == true;
            if (!building && !failed && status?.Ready == true)
            {
                message = _settings.LateCulturesEnabled
                    ? full ? ScreenText.L("Full packs ready and enabled. Start Bannerlord through JalleDex.")
                        : ScreenText.L("Ready and enabled. Start Bannerlord through JalleDex.")
                    : full ? ScreenText.L("Full packs ready. Enable in Battle Settings.")
                        : ScreenText.L("Ready. Enable in Battle Settings.");
                // Ready packs whose shaders were not prepared for this Bannerlord get a note
                // asking for another preparation.
                if (!_host.LateCultureShadersPrepared)
                    message += " " + ScreenText.L(
                        "Prepare them again: their shaders are not made for this Bannerlord.");
            }
            // Colour precedence is failed, then building, then ready, then faded.
            Say(view.Status, message,
                failed ? Bad : building ? Waiting : status?.Ready == true ? Good : Faded);
            view.Bar.Visible = building;
            if (building)
                view.Bar.Set(_host.LateCulturesProgress);
            var space = _preview ? null : _host.LateCulturesSpaceNow();
            // Two totals are passed: sources plus the normal pack, and sources plus the full pack;
            // if the host reports no space data, the line is hidden.
            var spaceSaid = space is null ? null
                : SpaceSaid(space.Sources + space.Pack, space.Sources + space.FullPack);
            Say(view.Space, spaceSaid is null ? string.Empty
                : ScreenText.L("XIIIc Armory and Ben's Ultimate Armory") + " — " + spaceSaid, Faded);
            Show(view.Space, spaceSaid is not null);
            // Label precedence: building, then Bannerlord running, then ready but not full, which
            // offers preparing again.
            view.Build.Text = building ? ScreenText.L("Preparing late culture packs…")
                : bannerlordRunning ? ScreenText.L("Close Bannerlord to prepare late culture packs")
                : status?.Ready == true && !full
                    ? ScreenText.L("Prepare late culture packs again")
                    : ScreenText.L("Prepare late culture packs");
            view.BuildFull.Text = status?.Ready == true && full
                ? ScreenText.L("Prepare full late culture packs again")
                : ScreenText.L("Prepare full late culture packs");
            // Preparing needs no build in progress, Bannerlord closed, nothing busy and Bannerlord
            // located; preview skips the location check. The full button and every install button
            // take the same state.
            view.Build.Enabled = !building && !bannerlordRunning && !busy
                && (_preview || _host.Located(JalleDex.Orchestration.Installs.InstalledGame.Bannerlord) is not null);
            view.BuildFull.Enabled = view.Build.Enabled;
            foreach (var install in view.Installs)
                install.Enabled = view.Build.Enabled;
        }
    }
}
