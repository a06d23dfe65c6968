/*
 * Builds and refreshes parts of the main window's setup pages: the Medieval II speech import, an
 * idle-time warm-up of the book's pages, the Bannerlord player-damage slider and the ShōgunsBlade
 * prologue's four chapters. The damage slider is a round trip: a commit either writes a request
 * into the exchange directory while Bannerlord runs or saves the setting while it is closed, and
 * RefreshPlayerDamage later reads the config file, the game's state and the pending request to
 * decide what to show. _playerDamageRequestedId and _playerDamageProblem carry the outcome of a
 * commit into later refreshes. In preview mode most host calls are skipped or answered from
 * preview fields. Prologue builders register rows in shared lists such as _eraAdditions and
 * _setupModRows, which BuildPrologue prunes before each rebuild.
 */
using JalleDex.Core;
using JalleDex.Core.Localization;
using JalleDex.Core.Mapping;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.ShogunsBlade;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>
    /// Does nothing in preview or while an import is already under way, so a second click cannot
    /// start an overlapping import. If the host reports a Medieval II install it can import from,
    /// the import starts with null instead of a path; otherwise the user picks the folder.
    /// </summary>
    void ImportMedievalSpeeches()
    {
        if (_preview || _host.ImportingMedievalSpeeches)
        {
            return;
        }

        var detected = _host.MedievalIINow();
        if (detected?.CanImport == true)
        {
            _host.ImportMedievalSpeechesFromWindow(null);
            return;
        }

        var source = _settings.MedievalIISource;
        // The saved source folder only preselects the dialog when it still exists; otherwise the
        // dialog opens with no selection. `using var` disposes the dialog when the method returns.
        using var folder = new FolderBrowserDialog
        {
            Description = ScreenText.F(
                $"Choose your {"Medieval II: Total War — Kingdoms"} folder: the one holding medieval2.exe"),
            ShowNewFolderButton = false,
            SelectedPath = Directory.Exists(source) ? source : string.Empty,
        };
        // A cancelled dialog imports nothing.
        if (folder.ShowDialog(this) == DialogResult.OK)
        {
            _host.ImportMedievalSpeechesFromWindow(folder.SelectedPath);
        }
    }

    /// <summary>
    /// Queues one render job per chapter, from 0 up to LeafCount - 1, and starts the timer that
    /// runs them one tick at a time. The queue is cleared first, so calling this again replaces any
    /// leftover jobs instead of adding a second set.
    /// </summary>
    void MakePagesReadyAhead()
    {
        if (_preview)
        {
            return;
        }
        _pagesAheadWork.Clear();
        for (var chapter = 0; chapter < LeafCount; chapter++)
        {
            // A for-loop variable is shared by every iteration, so without this copy each closure
            // would see the final value (LeafCount) rather than its own chapter.
            var j = chapter;
            _pagesAheadWork.Enqueue(() => Illumination(j));
        }
        _pagesAhead.Start();
    }

    /// <summary>
    /// Runs at most one queued job per tick. The timer stops once the window is hidden or the queue
    /// is empty. While the workbench is moving, the tick passes without dequeuing, so no job is
    /// lost, only delayed.
    /// </summary>
    void PagesAheadTick()
    {
        if (!Visible || _pagesAheadWork.Count == 0)
        {
            _pagesAhead.Stop();
            return;
        }
        if (_motion != Motion.Closed)
        {
            return; // The workbench is drawing — the warm-up returns after it.
        }
        _pagesAheadWork.Dequeue()();
    }

    static string PlayerDamageConfigPath => BannerlordPlayerDamage.ConfigPath(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

    /// <summary>
    /// Maps the slider's three stops (0, 1, 2) to captions. The mapping to game values is
    /// BannerlordPlayerDamage's work, at NativeValueAtStop and StopForNativeValue.
    /// </summary>
    static string PlayerDamageCaption(int stop) => stop switch
    {
        0 => ScreenText.L("0% reduction — full damage"),
        1 => ScreenText.L("50% reduction — half damage"),
        2 => ScreenText.L("75% reduction — quarter damage"),
        _ => BannerlordPlayerDamage.Caption(stop), // Unreachable; labelled rather than thrown during repaint.
    };

    /// <summary>
    /// Adds a heading, a label, a row holding the three-stop bar with its live reading, a hint and
    /// a status line to the battle-settings column. It keeps the bar, reading and status in fields
    /// for RefreshPlayerDamage and wires the bar so that dragging only relabels, while a commit
    /// writes the setting.
    /// </summary>
    void BuildPlayerDamageSlider(Control column)
    {
        Section(column, ScreenText.L("DAMAGE YOU RECEIVE"), 22);
        column = BattleSettingField(column);
        var label = Body(ScreenText.L("Player damage reduction (Bannerlord)"));
        label.Margin = new Padding(0, (int)Px(14), 0, (int)Px(1));
        column.Controls.Add(label);
        // Half the column is plenty: the bar maps three equal notches ONTO its length, and a bar
        // wider than that would strand the far notch in empty space away from its reading. The
        // row keeps the reading beside the bar; the column keeps only the words under it.
        var dragWidth = (int)(_wrap * 0.5f);
        var gap = (int)Px(12); // Between the bar and its reading, so the equal-notch mapping holds back
                          // to the pixel; the same reserve that keeps the reading's wrap exact.
        var bar = new SliderBar(0, 2, 0, _scale, dragWidth, 0) { Margin = new Padding(0, 0, gap, 0) };
        var readout = Body(PlayerDamageCaption(0), Gold);
        readout.Margin = new Padding(0, (int)Px(3), 0, 0); // The bar's own drawn height is its baseline.
        // Longer translated readings would wrap beside a bar drawn for the English, whose mapping
        // and travel stay exact.
        readout.MaximumSize = new Size(SliderReadingWidth(dragWidth, gap), 0);
        var row = new BookFlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = PanelFace,
            Margin = Padding.Empty,
        };
        row.Controls.Add(bar);
        row.Controls.Add(readout);
        column.Controls.Add(row);
        var hint = Body(ScreenText.L("Changes Bannerlord's damage setting for you and your ridden horse."),
            Faded);
        hint.Margin = new Padding(0, 0, 0, (int)Px(2));
        column.Controls.Add(hint);
        var status = Body(string.Empty, Faded);
        status.Margin = new Padding(0, 0, 0, (int)Px(2));
        column.Controls.Add(status);

        // Stored so later refreshes can find these controls; RefreshPlayerDamage does nothing
        // until all three are set.
        _playerDamageBar = bar;
        _playerDamageReadout = readout;
        _playerDamageStatus = status;

        // Fires while dragging: only the caption follows the thumb, and nothing is written until
        // Committed.
        bar.ValueChanged += value => readout.Text = PlayerDamageCaption(value);
        bar.Committed += value =>
        {
            if (_preview)
            {
                return;
            }
            // The stop (0–2) becomes the value Bannerlord itself stores.
            var nativeValue = BannerlordPlayerDamage.NativeValueAtStop(value);
            var running = _host.Snapshot().BannerlordRunning;
            // Whether the game is running is read once here and passed on to the refresh below, so
            // the write and the status text it leads to agree.
            if (running)
            {
                // With the game running, a request goes through the exchange directory and its id
                // is kept. A later refresh matches that id against the game's state to know the
                // game has answered.
                _playerDamageProblem = BannerlordPlayerDamage.Request(ApplyService.ExchangeDirectory,
                    nativeValue, out var requestId);
                if (_playerDamageProblem is null)
                {
                    _playerDamageRequestedId = requestId;
                    HostLog.Message($"Player damage requested — {ScreenText.A(BannerlordPlayerDamage.Caption(value))}.");
                }
            }
            else
            {
                // With the game closed, the value is saved for its next start. No reply will come,
                // so any remembered request id is dropped.
                _playerDamageProblem = BannerlordPlayerDamage.SaveWhenClosed(PlayerDamageConfigPath,
                    ApplyService.ExchangeDirectory, nativeValue);
                if (_playerDamageProblem is null)
                {
                    _playerDamageRequestedId = null;
                    HostLog.Message($"Player damage saved — {ScreenText.A(BannerlordPlayerDamage.Caption(value))}.");
                }
            }
            // A non-null problem is the failure text from the request or save. It is logged here
            // and shown in the status line by the refresh.
            if (_playerDamageProblem is not null)
            {
                HostLog.Write(_playerDamageProblem);
            }
            RefreshPlayerDamage(running);
        };
        // The first refresh places the bar. In preview it passes false and only clears the status.
        RefreshPlayerDamage(!_preview && _host.Snapshot().BannerlordRunning);
    }

    /// <summary>
    /// Chooses the shown position from three sources, each later one overriding the earlier. First
    /// comes the config file. Next comes the game's reported state, when the game is running and
    /// the state is recent. Last comes a request the game has not yet answered. For example, if the
    /// file gives stop 0, a recent state gives stop 1 and an unanswered request gives stop 2, the
    /// bar shows stop 2 and the status says the choice is waiting.
    /// </summary>
    void RefreshPlayerDamage(bool bannerlordRunning)
    {
        if (_playerDamageBar is null || _playerDamageReadout is null || _playerDamageStatus is null)
        {
            return;
        }
        // While the user is dragging, refreshes leave the bar and its texts alone.
        if (_playerDamageBar.IsAdjusting)
        {
            return; // A finger on the bar is not to be moved out from under it, nor repapered by this pass.
        }
        if (_preview)
        {
            _playerDamageStatus.Text = string.Empty;
            return;
        }

        int? liveValue = null;
        string? homeProblem = null;
        try
        {
            if (File.Exists(PlayerDamageConfigPath))
            {
                // Read only: the running game's file is never written from here.
                liveValue = BannerlordPlayerDamage.Of(File.ReadAllText(PlayerDamageConfigPath));
            }
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            // The problem text is kept only for this pass; the next refresh reads the file again.
            homeProblem = problem.Message; // A locked file is Bannerlord mid-write: say so, not forever.
        }

        var state = BannerlordPlayerDamage.ReadState(ApplyService.ExchangeDirectory);
        var request = BannerlordPlayerDamage.ReadRequest(ApplyService.ExchangeDirectory);
        if (bannerlordRunning && state?.IsRecent(DateTime.UtcNow) == true)
        {
            liveValue = state.NativeValue; // Bannerlord's own file restates this a beat later.
        }
        // Once the game's state carries the id this window requested, that request is settled, and
        // its earlier problem is cleared so the game's reply governs the status.
        if (_playerDamageRequestedId is not null && state?.RequestId == _playerDamageRequestedId)
        {
            _playerDamageProblem = null; // The running game answered; its own reply stands now.
            _playerDamageRequestedId = null;
        }

        // Until Bannerlord has applied the handoff, the request's own value is shown, so the
        // highlight restates the choice without presenting itself as Bannerlord's answer.
        var pending = request is not null && state?.RequestId != request.Id;
        if (pending && request is not null)
        {
            liveValue = request.NativeValue;
        }
        // A request reads back as the game's own reply only once the game has answered IT; the
        // generic failure above is never allowed to reprint a past request's own error as though it
        // named this one.
        var requestError = request is not null && state?.RequestId == request.Id && state.Error.Length > 0
            ? ScreenText.L("The running game could not apply this setting: ") + state.Error
            : null;

        // Disabled, not gone, when no file tells a position: Bannerlord writes no settings file
        // before its first start.
        _playerDamageBar.Enabled = liveValue is not null;
        // A position known from any source is converted back to its stop (0–2) and applied to both
        // the bar and the reading.
        if (liveValue is { } value)
        {
            var stop = BannerlordPlayerDamage.StopForNativeValue(value);
            _playerDamageBar.SetValue(stop);
            _playerDamageReadout.Text = PlayerDamageCaption(stop);
        }
        else
        {
            _playerDamageReadout.Text = ScreenText.L("Unavailable");
        }
        // A failed save says so, saying why (the save's text, or the standing error's); otherwise
        // the line says what the last choice will do.
        _playerDamageStatus.ForeColor = _playerDamageProblem is not null || requestError is not null
            ? Bad
            : Faded;
        // First non-null wins: the commit's problem, then the game's error, then the file read
        // problem. After those come the guidance lines: no known value, a pending request with the
        // game running, a pending request with it closed, or nothing.
        _playerDamageStatus.Text = _playerDamageProblem
            ?? requestError
            ?? homeProblem
            ?? (liveValue is null
                ? ScreenText.L("Open Bannerlord once to create its settings.")
                : pending && bannerlordRunning
                    ? ScreenText.L("Selected; waiting for Bannerlord to apply. Check that JalleDex is loaded.")
                    : pending
                        ? ScreenText.L("Selected for the next start of Bannerlord.")
                        : string.Empty);
    }

    /// <summary>
    /// In the prologue the shown page is the current prologue chapter's page; otherwise it is the
    /// selected tab's.
    /// </summary>
    string ShownPage => _prologue
        ? PrologueChapterPage(_shogunsBook, _prologueChapter)
        : Tabs[_tab];

    /// <summary>
    /// Preview uses the preview standing when one is set, otherwise a fixed standing built from
    /// these literal values; outside preview the host is asked.
    /// </summary>
    TrayHost.ShogunsBladeStanding Standing() => _preview
        ? _previewStanding ?? new TrayHost.ShogunsBladeStanding(
            true,
            ShogunsBladeBuilt.No,
            null,
            string.Empty,
            0,
            0)
        : _host.ShogunsBladeNow();

    /// <summary>
    /// In preview, a set build fraction is shown with P0, so 0.42 reads as a whole percentage (42).
    /// With no fraction set, the preview failure text or an empty string is shown.
    /// </summary>
    string ShogunsBladeBuildStatus => _preview
        ? _previewBuilding is { } building
            ? ScreenText.F(
                $"{ShogunsBladeName} — {building:P0}: cutting its art from Shokuho's packages")
            : _previewFailure ?? string.Empty
        : _host.ShogunsBladeBuildStatus;

    bool ShogunsBladeBuildFailed => _preview
        ? _previewFailure != null
        : _host.ShogunsBladeBuildFailed;

    /// <summary>
    /// Builds the four prologue chapter panels in order and returns them. Rows added with the
    /// Shoguns flag are removed first, so a rebuild does not leave entries from the previous build
    /// in the shared lists.
    /// </summary>
    Panel[] BuildPrologue()
    {
        // A rebuild replaces every row the prologue added.
        _setupModRows.RemoveAll(row => row.Shoguns);
        _eraAdditions.RemoveAll(addition => addition.Shoguns);
        var chapters = new Panel[4];

        // The edition choice is read once here, and chapters three and four are laid out from it.
        // Changing the choice in AddShogunsBladeVersion takes effect on the next build.
        var shogunateEditionChosen = _settings.ShogunateEditionChosen;

        // Chapter one — the language, then Shokuho and ShōgunsBlade.
        var one = Column();
        Section(one, T("language.section"), 0);
        BuildJalleDexLanguage(one, true);
        Section(one, ScreenText.L("SHOKUHO"), 22);
        _shokuhoLine = Body(string.Empty);
        _shokuhoNote = Body(string.Empty, Faded);
        one.Controls.Add(_shokuhoLine);
        one.Controls.Add(_shokuhoNote);
        _openWorkshop = Action(ScreenText.L("Open Shokuho on the Steam Workshop"), (_, _) => _host.OpenShokuhoWorkshopFromWindow());
        _openWorkshop.Margin = new Padding(0, (int)Px(6), 0, (int)Px(4));
        one.Controls.Add(_openWorkshop);

        Section(one, ScreenText.L("SHŌGUNSBLADE"), 22);
        _shogunsLine = Body(string.Empty);
        _shogunsNote = Body(string.Empty, Faded);
        one.Controls.Add(_shogunsLine);
        one.Controls.Add(_shogunsNote);
        // The build progress bar starts hidden.
        _shogunsBar = new PulseBar(_scale, _wrap) { Margin = new Padding(0, (int)Px(6), 0, (int)Px(2)), Visible = false };
        one.Controls.Add(_shogunsBar);
        _buildShogunsBlade = Action(ScreenText.F(
            $"Build {ShogunsBladeName} from Shokuho"), (_, _) => _host.BuildShogunsBladeFromWindow());
        _buildShogunsBlade.Margin = new Padding(0, (int)Px(6), 0, (int)Px(4));
        one.Controls.Add(_buildShogunsBlade);

        AddPrologueTurn(one, 1);
        chapters[0] = PrologueChapterOf(one);

        // Chapter two — Dreams of Legends, the royal weapons and the optional battle mods.
        var two = Column();
        Section(two, ScreenText.L("DREAMS OF LEGENDS"), 0);
        _dreamsLine = Body(string.Empty, Faded);
        two.Controls.Add(_dreamsLine);
        var openDreams = Action(ScreenText.L("Open Dreams of Legends on the Steam Workshop"), (_, _) => _host.OpenDreamsOfLegendsWorkshopFromWindow());
        openDreams.Margin = new Padding(0, (int)Px(6), 0, (int)Px(4));
        two.Controls.Add(openDreams);

        AddJapaneseRoyalWeapons(two);

        // The mods recommended alongside the battle settings.
        Section(two, ScreenText.L("OPTIONAL BATTLE MODS"), 22);
        two.Controls.Add(Body(ScreenText.L("Download, then enable in Bannerlord's launcher. RTS controls need both RTS mods."), Faded));

        foreach (var mod in BattleMods)
        {
            AddKingsSetupMod(two, mod, 1, shoguns: true);
        }
        AddPrologueTurn(two, 2);
        chapters[1] = PrologueChapterOf(two);

        // Chapter three — the ShōgunsBlade version; with the Shogunate edition, its own lines,
        // culture packs and shader preparation.
        var three = Column();
        Section(three, ScreenText.L("SHOGUNATE"), 0);
        AddShogunsBladeVersion(three);
        // Without the Shogunate edition there is no Shogunate view, and the field is null.
        _shogunate = shogunateEditionChosen ? AddShogunateLines(three) : null;
        if (shogunateEditionChosen)
        {
            AddSengokuCulturePacks(three);
            AddShaderPreparation(three);
        }
        AddPrologueTurn(three, 3);
        chapters[2] = PrologueChapterOf(three);

        // Chapter four — eras, terrain, culture packs, editor, realm banners and speeches, then
        // the finish line.
        var four = Column();
        AddShogunsEras(four, shogunateEditionChosen);
        AddShogunsTerrain(four);
        AddRbmCulturePacks(four, true);
        // Exactly one editor section is added, chosen by the edition.
        if (!shogunateEditionChosen)
        {
            AddShogunsEditor(four);
        }
        else
        {
            AddShogunateEditor(four);
        }
        AddShogunsRealmBanners(four, shogunateEditionChosen);
        AddShogun2Speeches(four);
        Section(four, ScreenText.L("BEGIN YOUR CHRONICLE"), 22);
        _shogunsReady = Body(string.Empty, Faded);
        four.Controls.Add(_shogunsReady);
        _shogunsContinue = Action(ScreenText.F($"Continue to {ShogunsBladeName}"), (_, _) => LeavePrologue());
        _shogunsContinue.Margin = new Padding(0, (int)Px(14), 0, (int)Px(8));
        // The continue button starts hidden.
        _shogunsContinue.Visible = false;
        four.Controls.Add(_shogunsContinue);
        chapters[3] = PrologueChapterOf(four);

        return chapters;
    }

    /// <summary>
    /// Adds one heading per equipment era, listing what each pack adds to it. With the Shogunate
    /// edition, a Sengoku heading per Sengoku period follows. _firstEditionPeriod ends as the first
    /// of those headings, or null when there are none.
    /// </summary>
    void AddShogunsEras(System.Windows.Forms.Control column, bool edition)
    {
        Section(column, ScreenText.L("EQUIPMENT ERAS"), 0);
        column.Controls.Add(Body(ScreenText.L("Equipment follows the campaign date. Under each era, what the culture packs add to it."), Faded));
        AddEraAddition(column, ScreenText.L("Armies from outside Japan: JalleDex's equipment, with its culture packs where they are on"), EraPack.KingsPacks);

        var sengoku = ScreenText.L("Sengoku culture packs, while CK3 runs Shogunate");
        // For each non-Sengoku edition period, the era for the year it starts in gets the Sengoku
        // packs line. The set means several periods falling in the same era mark it only once, and
        // outside the edition the set is empty.
        var sengokuEras = edition
            ? EditionPeriods.Value.Where(period => !period.Sengoku)
                .Select(period => EquipmentEras.ForYear((int)period.From)).ToHashSet()
            : [];
        foreach (var era in EquipmentEras.All)
        {
            EraTitle(column, JapaneseEra(era));
            column.Controls.Add(Body(ScreenText.L("Standard ShōgunsBlade equipment."), Faded));
            AddEraAddition(column, ScreenText.L("Shokuho's Japanese troops, built into ShōgunsBlade"), EraPack.ShogunsBlade);
            if (sengokuEras.Contains(era))
            {
                AddEraAddition(column, sengoku, EraPack.SengokuPacks);
            }
            AddEraAddition(column, RbmOnTheEras, EraPack.Rbm);
        }
        // Reset before the loop, so a heading from an earlier build is never kept.
        _firstEditionPeriod = null;
        if (!edition)
        {
            return;
        }
        foreach (var period in EditionPeriods.Value.Where(period => period.Sengoku))
        {
            var heading = EraTitle(column, $"{period.From} — " +
                DomainText.For("Setup", ScreenText.Language).Literal(period.Name ?? period.Id));
            _firstEditionPeriod ??= heading;
            column.Controls.Add(Body(ScreenText.L("Standard Shogunate Edition equipment."), Faded));
            AddEraAddition(column, ScreenText.L("Shokuho's Sengoku troops and their matchlocks"), EraPack.Shokuho);
            AddEraAddition(column, ScreenText.L("Dreams of Legends' armour"), EraPack.DreamsOfLegends);
            AddEraAddition(column, sengoku, EraPack.SengokuPacks);
            AddEraAddition(column, RbmOnTheEras, EraPack.Rbm);
        }
    }

    /// <summary>
    /// Adds the terrain heading and a single addition line with empty text. The line is then taken
    /// from the last entry in _eraAdditions, so this depends on AddEraAddition appending its entry
    /// at the end.
    /// </summary>
    void AddShogunsTerrain(System.Windows.Forms.Control column)
    {
        Section(column, ScreenText.L("TERRAIN"), 22);
        column.Controls.Add(Body(ScreenText.L("In Japan, Shokuho's beside Bannerlord's; elsewhere, as JalleDex's TERRAIN has them."), Faded));
        AddEraAddition(column, string.Empty, EraPack.ShogunsBladeMaps);
        _shogunsTerrain = _eraAdditions[^1].Line;
    }

    Label EraTitle(System.Windows.Forms.Control column, string text)
    {
        var title = Body(text);
        // The bold font is built from the label's own font, keeping its size and family.
        title.Font = new Font(title.Font, FontStyle.Bold);
        title.Margin = new Padding(0, (int)Px(10), 0, (int)Px(2));
        column.Controls.Add(title);
        return title;
    }

    /// <summary>
    /// Strips a bracketed note and the whitespace before it, in half- or full-width brackets, even
    /// if the two brackets differ. For example, "Name (note)" becomes "Name".
    /// </summary>
    static string JapaneseEra(EquipmentEra era) =>
        Regex.Replace(
            EquipmentEras.DisplayName(era, ScreenText.Language),
            @"\s*[\(（][^\)）]*[\)）]",
            string.Empty); // Parenthesised notes, half- or full-width, are dropped.

    /// <summary>
    /// Adds the rebuild status line, its hidden progress bar, the rebuild button and a button that
    /// reopens the prologue, in that order. ShowRebuild then sets their starting state.
    /// </summary>
    void AddRebuild(System.Windows.Forms.Control column)
    {
        _rebuildLine = Body(string.Empty, Faded);
        _rebuildLine.Margin = new Padding(0, (int)Px(8), 0, (int)Px(2));
        _rebuildBar = new PulseBar(_scale, _wrap) { Margin = new Padding(0, (int)Px(6), 0, (int)Px(2)), Visible = false };
        _rebuildShogunsBlade = Action(ScreenText.F(
            $"Rebuild {ShogunsBladeName} from Shokuho"), (_, _) => _host.BuildShogunsBladeFromWindow());
        _rebuildShogunsBlade.Margin = new Padding(0, (int)Px(8), 0, (int)Px(4));

        column.Controls.Add(_rebuildLine);
        column.Controls.Add(_rebuildBar);
        column.Controls.Add(_rebuildShogunsBlade);
        _shogunsSetupReopen = Action(ScreenText.L("Open setup prologue"), (_, _) => ReopenShogunsPrologue());
        _shogunsSetupReopen.Margin = new Padding(0, (int)Px(4), 0, (int)Px(4));
        column.Controls.Add(_shogunsSetupReopen);
        ShowRebuild();
    }

    /// <summary>
    /// Index 0 is the standard ShōgunsBlade and index 1 the Shogunate Edition; choosing sets the
    /// saved flag to whether index 1 was picked.
    /// </summary>
    void AddShogunsBladeVersion(System.Windows.Forms.Control column)
    {
        AddChoice(column, ScreenText.L("Select ShōgunsBlade version"),
            new[] { ShogunsBladeName, "ShōgunsBlade: Shogunate Edition" },
            _settings.ShogunateEditionChosen ? 1 : 0,
            index => _settings.ShogunateEditionChosen = index == 1,
            true);
    }

    void AddJapaneseRoyalWeapons(System.Windows.Forms.Control column)
    {
        Section(column, ScreenText.L("JAPANESE ROYAL WEAPONS"), 22);
        column.Controls.Add(Body(
            ScreenText.L("Japanese weapons for kings and emperors, included with ShōgunsBlade."),
            Faded));
        Add(column, ScreenText.L("Use elite Japanese weapons"), () => _settings.JapaneseRoyalWeaponsEnabled, value => _settings.JapaneseRoyalWeaponsEnabled = value,
            ScreenText.L("Uses the royal-weapon thresholds in Battle Settings."));
    }

    /// <summary>
    /// The same Shogunate lines as chapter three's, but under their own section heading.
    /// </summary>
    MainWindow.ShogunateView AddShogunate(System.Windows.Forms.Control column)
    {
        Section(column, ScreenText.L("SHOGUNATE"), 22);
        return AddShogunateLines(column);
    }

    MainWindow.ShogunateView AddShogunateLines(System.Windows.Forms.Control column)
    {
        var line = Body(string.Empty, Faded);
        column.Controls.Add(line);
        var openWorkshop = Action(ScreenText.L("Open Shogunate on the Steam Workshop"), (_, _) => _host.OpenShogunateWorkshopFromWindow());
        openWorkshop.Margin = new Padding(0, (int)Px(6), 0, (int)Px(4));
        column.Controls.Add(openWorkshop);
        var launchCk3 = Action(ScreenText.L("Open CK3 launcher"), (_, _) => _host.StartGameFromWindow(InstalledGame.Ck3));
        launchCk3.Margin = new Padding(0, (int)Px(2), 0, (int)Px(4));
        // The CK3 launcher button starts hidden and is returned in the view, so a later refresh
        // can decide when to show it.
        launchCk3.Visible = false;
        column.Controls.Add(launchCk3);
        return new ShogunateView(line, launchCk3);
    }

    void AddShogunsRealmBanners(System.Windows.Forms.Control column, bool edition)
    {
        Section(column, ScreenText.L("REALM BANNERS"), 22);
        column.Controls.Add(Body(ScreenText.L("CK3's coats of arms in Bannerlord. Generate with Bannerlord closed; refresh later on HOME."), Faded));
        if (edition)
        {
            column.Controls.Add(Body(ScreenText.L("Playing Shogunate? Start it in CK3 first, then refresh realm banners here, so Bannerlord flies Shogunate's own banners."), Faded));
        }
        _shogunsBanners = Body(string.Empty);
        column.Controls.Add(_shogunsBanners);
        _shogunsBannerBar = new PulseBar(_scale, _wrap) { Margin = new Padding(0, (int)Px(6), 0, (int)Px(2)), Visible = false };
        column.Controls.Add(_shogunsBannerBar);
        // In preview the button does nothing.
        _shogunsGenerateBanners = KingsSetupAction(ScreenText.L("Generate realm banners"), (_, _) => { if (!_preview) _host.GenerateRealmBannersFromWindow(); });
        _shogunsGenerateBanners.Margin = new Padding(0, (int)Px(6), 0, (int)Px(4));
        column.Controls.Add(_shogunsGenerateBanners);
    }

    /// <summary>
    /// Returns early unless all three banner controls exist, the label is not disposed and the
    /// prologue is on chapter index 3. Otherwise it updates the status text and colour, the
    /// progress bar and the button.
    /// </summary>
    void RefreshShogunsRealmBanners(bool bannerlordRunning)
    {
        if (_shogunsBanners == null || _shogunsBannerBar == null || _shogunsGenerateBanners == null || _shogunsBanners.IsDisposed || !OnPrologueChapter(3))
        {
            return;
        }
        var generating = KingsSetupGeneratingBanners;
        var ready = KingsSetupBannersReady;
        // Colour priority: generating is Waiting, ready is Good, stale is Bad, and anything else
        // is Faded. In preview the text comes from the ready flag instead of the host.
        Say(_shogunsBanners, _preview ? ready ? ScreenText.L("Realm banners — ready.") : ScreenText.L("Realm banners — not generated yet.") : _host.RealmBannerStatus, generating ? Waiting : ready ? Good : KingsSetupBannersStale ? Bad : Faded);
        Show(_shogunsBannerBar, generating);
        // Progress is only read while generating; preview without a value shows 0.
        if (generating) _shogunsBannerBar.Set(_preview ? _previewKingsSetupBannerProgress ?? 0 : _host.RealmBannerProgress);
        // The button's label and enabled state come from one call, so they always match the same
        // reading of whether Bannerlord is running.
        var (label, enabled) = KingsSetupBannerAction(bannerlordRunning);
        _shogunsGenerateBanners.Text = label;
        _shogunsGenerateBanners.Enabled = enabled;
    }
}
