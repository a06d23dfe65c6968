using Microsoft.Win32;
using System.Runtime.InteropServices;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Editor;
using JalleDex.Orchestration;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

internal sealed partial class MainWindow : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter
{
    /// <summary>
    /// Refreshes the Culture Pack Flavour section on the Prologue: each pack's line and space, the progress, and the prepare buttons,
    /// which refuse while Bannerlord runs or while other work on its files does.
    /// </summary>
    private void RefreshCultureFlavour(bool bannerlordRunning)
    {
        if (_shogunsBook || !OnPrologueChapter(2) || _cultureFlavourViews.Count == 0)
        {
            return;
        }

        var building = !_preview && _host.BuildingCultureFlavour;
        var failed = !_preview && _host.CultureFlavourFailed;
        var state = _preview || building ? null : _host.CultureFlavourNow();
        // Any other work on Bannerlord or its files holds the preparation back.
        var busy = !_preview && (_host.BattleOperationActive || _host.Starting(InstalledGame.Bannerlord)
                                 || _host.GeneratingRealmBanners || _host.BuildingShogunsBlade || _host.BuildingShogunateEdition
                                 || _host.BuildingRoyalWeapons || _host.BuildingLateCultures || _host.PreparingVlandianLances
                                 || _host.PreparingRbmCulturePacks || _host.PreparingShaders);
        foreach (var view in _cultureFlavourViews.Where(v => !v.Build.IsDisposed))
        {
            foreach (var (folder, line) in view.Packs)
            {
                var name = BannerlordModuleFolder.DisplayName(folder);
                var space = _preview ? null : _host.CultureFlavourSpace(folder);
                var said = space is { } room ? SpaceSaid(room.Item1, room.Item2) : null;
                var text = said is null ? name : name + " — " + said;
                if (state is null || !state.Packs.TryGetValue(folder, out var pack))
                {
                    Say(line, text, Faded);
                }
                else
                {
                    var shaders = state.ShadersPrepared.Contains(folder);
                    Say(line, text + " — " + CultureFlavourLine(pack, shaders), pack.Ready && shaders ? Good : Faded);
                }
            }

            var message = _preview ? string.Empty : _host.CultureFlavourMessage;
            Say(view.Status, message, failed ? Bad : building ? Waiting : Faded);
            Show(view.Status, message.Length > 0);
            view.Bar.Visible = building;
            if (building)
            {
                view.Bar.Set(_host.CultureFlavourProgress);
            }

            var prepared = state?.Packs.Values
                .Where(pack => pack.State is FlavourPackState.Prepared or FlavourPackState.Outdated)
                .ToList() ?? [];
            var again = prepared.Any(pack => !pack.Full);
            var againFull = prepared.Any(pack => pack.Full);

            view.Build.Text = building ? ScreenText.L("Preparing Culture Pack Flavour…")
                : bannerlordRunning ? ScreenText.L("Close Bannerlord to prepare Culture Pack Flavour")
                : again ? ScreenText.L("Prepare Culture Pack Flavour again")
                : ScreenText.L("Prepare Culture Pack Flavour");
            view.BuildFull.Text = againFull
                ? ScreenText.L("Prepare full Culture Pack Flavour again")
                : ScreenText.L("Prepare full Culture Pack Flavour");
            view.Build.Enabled = !building && !bannerlordRunning && !busy
                                 && (_preview || _host.Located(InstalledGame.Bannerlord) is not null);
            view.BuildFull.Enabled = view.Build.Enabled;
            foreach (var install in view.Installs)
            {
                install.Enabled = view.Build.Enabled;
            }
        }
    }

    /// <summary>What a culture pack's flavour stands at, in one line.</summary>
    private string CultureFlavourLine(FlavourPackStatus pack, bool shadersPrepared)
    {
        switch (pack.State)
        {
            case FlavourPackState.Unavailable:
                return pack.Problem;
            case FlavourPackState.Installed:
                return ScreenText.L("Installed. Prepare it to use it.");
            case FlavourPackState.Outdated:
                return pack.Problem.Length > 0
                    ? pack.Problem
                    : ScreenText.L("JalleDex makes it again when it next starts Bannerlord.");
        }

        if (!shadersPrepared)
        {
            return ScreenText.L("Prepare it again: its shaders are not made for this Bannerlord.");
        }

        if (pack.Full)
        {
            return _settings.CultureFlavourEnabled
                ? ScreenText.L("Full pack ready and enabled. Start Bannerlord through JalleDex.")
                : ScreenText.L("Full pack ready. Enable in Battle Settings.");
        }

        return _settings.CultureFlavourEnabled
            ? ScreenText.L("Ready and enabled. Start Bannerlord through JalleDex.")
            : ScreenText.L("Ready. Enable in Battle Settings.");
    }

    /// <summary>The disk space a pack's flavour takes, or null when there is none to tell.</summary>
    private static string? SpaceSaid(long now, long full)
    {
        if (CulturePackSpace.Shown(now, full) is not { } shown)
        {
            return null;
        }

        return shown.Item2 is { } whole
            ? ScreenText.F($"about {Gigabytes(shown.Item1)}, or {Gigabytes(whole)} full")
            : ScreenText.F($"about {Gigabytes(shown.Item1)}");
    }

    private static string Gigabytes(double value) => ScreenText.F($"{value:0.0} GB");

    /// <summary>
    /// The editor book the page opens: JalleDex's, or on the shōgun's book the Shogunate's once its edition is chosen,
    /// and ShōgunsBlade's until then.
    /// </summary>
    private JalleDex.Core.Editor.EditorBook OpenBooksEditor
    {
        get
        {
            if (!_shogunsBook)
            {
                return JalleDex.Core.Editor.EditorBook.JalleDex;
            }

            return _settings.ShogunateEditionChosen
                ? JalleDex.Core.Editor.EditorBook.Shogunate
                : JalleDex.Core.Editor.EditorBook.ShogunsBlade;
        }
    }

    /// <summary>JalleDex's editor: what it changes, with its install and open.</summary>
    private void AddKingsEditor(System.Windows.Forms.Control column)
    {
        Section(column, ScreenText.L(""), 22f);
        column.Controls.Add(Body(ScreenText.L("Change JalleDex's troops in Bannerlord: what troops and champions wear, which troop answers for a culture, and what a CK3 culture fights as. It applies to its own module, and the shipped troops stay as they were."), Faded));
        AddEditorActions(column, JalleDex.Core.Editor.EditorBook.JalleDex);
    }

    /// <summary>ShōgunsBlade's editor: what it changes, with its install and open.</summary>
    private void AddShogunsEditor(System.Windows.Forms.Control column)
    {
        Section(column, ScreenText.L("SHŌGUNSBLADE EDITOR"), 22f);
        column.Controls.Add(Body(ScreenText.L("Change ShōgunsBlade's troops in Bannerlord: what troops and champions wear, and which troop answers for a culture. It applies to its own module, and ShōgunsBlade stays as it was built."), Faded));
        AddEditorActions(column, JalleDex.Core.Editor.EditorBook.ShogunsBlade);
    }

    /// <summary>The Shogunate's editor: what it changes, with its install and open.</summary>
    private void AddShogunateEditor(System.Windows.Forms.Control column)
    {
        Section(column, ScreenText.L("SHOGUNATE EDITOR"), 22f);
        column.Controls.Add(Body(ScreenText.L("Change the Sengoku culture packs' troops in Bannerlord: what troops and champions wear, and which troop answers for each of Shogunate's men-at-arms, in every period and region. It applies to its own module, and the packs stay as they were prepared."), Faded));
        AddEditorActions(column, JalleDex.Core.Editor.EditorBook.Shogunate);
    }

    /// <summary>A book's editor status line, with its install and open buttons.</summary>
    private void AddEditorActions(System.Windows.Forms.Control column, JalleDex.Core.Editor.EditorBook book)
    {
        // The window lives for the tray app's whole run, so the refresh forgets
        // any editor control a past editor page had already disposed.
        _editorViews.RemoveAll(view => view.Status.IsDisposed);
        var status = Body(string.Empty, Faded);
        column.Controls.Add(status);

        var name = book.DisplayName;
        var actions = KingsSetupActions();
        var install = KingsSetupAction(ScreenText.F($"Install {name}"), (_, _) => { if (!_preview) _host.InstallEditorFromWindow(book); });
        actions.Controls.Add(install);
        var open = KingsSetupAction(ScreenText.F($"Open {name}"), (_, _) => { if (!_preview) _host.OpenEditorFromWindow(book); });
        actions.Controls.Add(open);
        column.Controls.Add(actions);

        _editorViews.Add(new EditorView(book, status, install, open));
    }


    /// <summary>
    /// Which culture pack the chosen book's troops fight as, official or custom, with a note on why the choice
    /// is not open yet and a button that opens the book's editor.
    /// </summary>
    private void AddCulturePacks(System.Windows.Forms.Control column)
    {
        var book = OpenBooksEditor;
        Section(column, ScreenText.L("CULTURE PACKS"), 22f);

        var choice = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            DisplayMember = "DisplayName",
            Font = new System.Drawing.Font("Segoe UI", Px(12f), System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel),
            ForeColor = Ink,
            BackColor = PanelFace,
            Width = Math.Min(_wrap, (int)Px(260f)),
            Margin = new System.Windows.Forms.Padding(0, (int)Px(3f), (int)Px(12f), (int)Px(3f)),
            AccessibleName = ScreenText.L("CULTURE PACKS"),
            Enabled = !_preview,
        };
        choice.SelectionChangeCommitted += (_, _) =>
        {
            if (_preview)
            {
                return;
            }

            if (choice.SelectedItem is CulturePackChoice selected)
            {
                _host.ChooseCulturePackFromWindow(book, selected.Custom);
            }
        };
        _culturePack = choice;
        column.Controls.Add(choice);
        _culturePackNote = Body(string.Empty, Faded);
        column.Controls.Add(_culturePackNote);

        var name = book.DisplayName;
        _openEditor = Action(ScreenText.F($"Open {name}"), (_, _) => { if (!_preview) _host.OpenEditorFromWindow(book); });
        _openEditor.Margin = new System.Windows.Forms.Padding(0, (int)Px(6f), 0, (int)Px(4f));
        column.Controls.Add(_openEditor);

        RefreshCulturePacks();
    }




    /// <summary>
    /// Refreshes the culture pack choice, its note and the open button from whether the chosen book's editor is installed
    /// and has a custom pack.
    /// </summary>
    private void RefreshCulturePacks()
    {
        var choice = _culturePack;
        if (choice is null || choice.IsDisposed)
        {
            return;
        }

        var book = OpenBooksEditor;
        var installed = !_preview && _host.EditorInstalled(book);
        var custom = installed && _host.CustomPackExists(book);
        var chosen = custom && _host.CustomPackChosen(book);
        if (_openEditor is not null && !_openEditor.IsDisposed)
        {
            _openEditor.Enabled = _preview || installed;
        }

        // Rewriting the list closes the drop-down, so the list and the note are rewritten only while it is closed.
        if (choice.DroppedDown)
        {
            return;
        }

        var culture = book.AppliesTo;
        // The custom choice exists only once a custom pack does.
        var names = custom ? 2 : 1;
        if (choice.Items.Count != names)
        {
            choice.Items.Clear();
            choice.Items.Add(new CulturePackChoice(false, ScreenText.F($"{culture} Official")));
            if (custom)
            {
                choice.Items.Add(new CulturePackChoice(true, ScreenText.L("Custom")));
            }
        }

        var index = chosen ? 1 : 0;
        if (choice.SelectedIndex != index)
        {
            choice.SelectedIndex = index;
        }

        if (_culturePackNote is null || _culturePackNote.IsDisposed)
        {
            return;
        }
        var edition = book.DisplayName;
        Say(_culturePackNote, !installed
            ? ScreenText.F($"Install the {edition} in its Prologue first.")
            : custom
                ? string.Empty
                : ScreenText.F($"Custom appears once something is applied in the {edition}."),
            Faded);
    }

    /// <summary>Refreshes each editor's status line and its install and open buttons for the chosen book.</summary>
    private void RefreshEditor(bool bannerlordRunning)
    {
        RefreshCulturePacks();
        var book = OpenBooksEditor;
        var installed = !_preview && _host.EditorInstalled(book);
        if (!OnPrologueChapter(3) || _editorViews.Count == 0)
        {
            return;
        }

        var name = book.DisplayName;
        // ShōgunsBlade's editor waits until ShōgunsBlade is built.
        var notBuilt = book == JalleDex.Core.Editor.EditorBook.ShogunsBlade && Standing().Built != ShogunsBladeBuilt.Yes;
        // The Shogunate's editor waits until the Sengoku culture packs are prepared.
        var unprepared = book == JalleDex.Core.Editor.EditorBook.Shogunate && (_preview || _host.ShogunateEditionBuiltShown() != ShogunateEditionBuilt.Yes);
        var running = !_preview && (_host.BattleOperationActive || _host.Starting(InstalledGame.Bannerlord));
        // How many custom troops are applied to the book.
        var custom = _preview ? 0 : _host.AppliedCustomTroops(book);
        foreach (var view in _editorViews.Where(v => v.Book == book && !v.Status.IsDisposed))
        {
            Say(view.Status,
                notBuilt ? ScreenText.F($"Build {ShogunsBladeName} first.")
                : unprepared ? ScreenText.L("Prepare the Sengoku culture packs first.")
                : !installed ? ScreenText.L("Not installed.")
                : custom > 0
                    ? ScreenText.F($"Installed, with {custom:N0} custom troops. CULTURE PACKS on OPTIONS chooses which pack fights.")
                    : ScreenText.L("Installed. Open it in Bannerlord."),
                installed ? Good : Faded);
            view.Install.Text = bannerlordRunning
                ? ScreenText.F($"Close Bannerlord to install the {name}")
                : installed ? ScreenText.F($"Install {name} again") : ScreenText.F($"Install {name}");
            view.Install.Enabled = !notBuilt && !unprepared && !bannerlordRunning && !running
                                   && (_preview || _host.Located(InstalledGame.Bannerlord) is not null);
            view.Open.Enabled = _preview || (installed && !running && !notBuilt && !unprepared);
        }
    }

    /// <summary>The button that gathers the logs into an archive, with the line that tells how it went.</summary>
    private void AddGatherLogs(System.Windows.Forms.Control column)
    {
        _gatherLogs = new ActionButton(ScreenText.L("Gather logs..."), _scale)
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(_wrap, 0),
        };
        _gatherLogs.Click += (_, _) => GatherLogs();
        column.Controls.Add(_gatherLogs);
        _gatherLogsLine = Body(string.Empty, null);
        column.Controls.Add(_gatherLogsLine);
        ShowGatherLogs();
    }

    private void ShowGatherLogs()
    {
        var text = _gatheringLogs ? ScreenText.L("Gathering logs...") : ScreenText.L("Gather logs...");
        if (_gatherLogs.Text != text)
        {
            _gatherLogs.Text = text;
        }

        _gatherLogs.Enabled = !_gatheringLogs;
        Say(_gatherLogsLine, _gatheredLogs, _gatheredLogsColour);
    }

    /// <summary>Scrolls the OPTIONS page so the gather line shows, once it has something to say.</summary>
    private void RevealGatherLogsLine()
    {
        if (!_gatherLogsLine.Visible || _pages["OPTIONS"] is not System.Windows.Forms.ScrollableControl page)
        {
            return;
        }

        page.PerformLayout();
        page.ScrollControlIntoView(_gatherLogsLine);
        _scrollBar.Follow();
    }

    private void ReportGatheredLogs(SavedLogs saved, string zip)
    {
        List<string> lines =
        [
            saved.Saved > 0
                ? ScreenText.F($"Saved to {zip}.")
                : ScreenText.L("No logs were found, so nothing was saved."),
        ];
        if (saved.NotFound.Count > 0)
        {
            var missing = string.Join(", ", saved.NotFound);
            lines.Add(ScreenText.F($"Not found: {missing}."));
        }

        if (saved.Unreadable.Count > 0)
        {
            var unreadable = string.Join(", ", saved.Unreadable);
            lines.Add(ScreenText.F($"Could not read: {unreadable}."));
        }

        _gatheredLogs = string.Join(Environment.NewLine, lines);
        _gatheredLogsColour = saved.Saved > 0 && saved.Unreadable.Count == 0 ? Good : Bad;
    }

    private void ReportGatherLogsFailed(string problem)
    {
        _gatheredLogs = ScreenText.F($"Could not save the logs: {problem}");
        _gatheredLogsColour = Bad;
    }

    /// <summary>Shows the gather button in each of its states on the OPTIONS page and hands each to <paramref name="save"/> by name.</summary>
    private void SaveGatherLogsStates(Action<string> save)
    {
        var page = _pages["OPTIONS"] as System.Windows.Forms.Panel;
        if (page is null)
        {
            return;
        }

        ShowTab(Array.IndexOf(Tabs, "OPTIONS"), false, false);
        page.ScrollControlIntoView(_gatherLogs);
        _scrollBar.Follow();
        var zip = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            SupportLogs.FileName(new DateTime(2026, 11, 5, 18, 30, 0)));

        Shoot("options-logs");
        _gatheringLogs = true;
        Shoot("options-logs-gathering");
        _gatheringLogs = false;
        ReportGatheredLogs(new SavedLogs(11, ["JalleDex/host-debug.log", "JalleDex/JalleDex-debug.log"], []), zip);
        Shoot("options-logs-saved");
        ReportGatherLogsFailed("There is not enough space on the disk.");
        Shoot("options-logs-failed");

        _gatheredLogs = string.Empty;
        ShowGatherLogs();
        page.AutoScrollPosition = System.Drawing.Point.Empty;
        _scrollBar.Follow();

        void Shoot(string name)
        {
            ShowGatherLogs();
            RevealGatherLogsLine();
            page.Invalidate(true);
            page.Update();
            System.Windows.Forms.Application.DoEvents();
            save(name);
        }
    }

    private void BuildJoustAiTraining(System.Windows.Forms.Control column)
    {
        _joustAiTrainingHint.RemoveAll();
        var tip = ScreenText.L("JalleDex AI only. Mounted jousting opponents only. 0 uses Bannerlord's original attacks. At 50, prowess 10–50 gives each rider 0–100% training. At 100, prowess 20 or higher gets full training; lower prowess scales up gradually. Prowess 10 or lower stays untrained. Skills, horses, equipment and damage stay unchanged. Applies to the next joust.");
        var first = column.Controls.Count;

        AddSlider(column, ScreenText.L("Jousting AI"), 0, 100, _settings.JoustAiTraining,
            value => value switch
            {
                0 => ScreenText.L("Untrained"),
                50 => ScreenText.L("Prowess scale"),
                100 => ScreenText.L("Boosted prowess scale"),
                _ => ScreenText.F($"{value}% — prowess scale"),
            },
            value => _settings.JoustAiTraining = value, ScreenText.L("Scales mounted opponents' jousting training by prowess; JalleDex AI only."),
            (bar, readout) =>
            {
                _joustAiTrainingHint.SetToolTip(bar, tip);
                _joustAiTrainingHint.SetToolTip(readout, tip);
                if (bar.Parent is { } sliderRow)
                {
                    _joustAiTrainingHint.SetToolTip(sliderRow, tip);
                }
            },
            steps: 0);

        _joustAiTrainingControls = [.. column.Controls.Cast<System.Windows.Forms.Control>().Skip(first)];
        RefreshJoustAiTraining(_settings.BattleAi);
    }

    private void RefreshJoustAiTraining(BattleAiChoice choice)
    {
        var available = JoustAiTraining.Available(choice);
        foreach (var control in _joustAiTrainingControls)
        {
            control.Enabled = available;
        }
    }
}
