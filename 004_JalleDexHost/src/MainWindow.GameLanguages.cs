/*
 * Builds the language section of the window: one selector for JalleDex's own language and one
 * selector each for Crusader Kings III and Bannerlord, whose settings paths are built from the
 * user's Documents folder. Applying the JalleDex language writes to _settings and puts the old
 * value back if the save fails. Applying a game language calls GameLanguageSettings.SetCk3 or
 * SetBannerlord, stores the message and failure flag on that game's GameLanguageRow, and then
 * refreshes. RefreshGameLanguages reads each game's settings file again and recomputes the
 * selection, enabled state and status text. It does nothing until BuildGameLanguages has stored
 * both rows.
 */
using JalleDex.Core.Localization;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    /// <summary>
    /// When brief is true, the result line appears only if there is a problem, and the note about
    /// partial translation is left out.
    /// </summary>
    private void BuildJalleDexLanguage(Control column, bool brief = false)
    {
        var label = Body(T("language.jalledex"));
        label.Font = new Font(LocalizedFontFamily, Px(12), FontStyle.Regular, GraphicsUnit.Pixel);
        column.Controls.Add(label);
        var choice = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(JalleDexLanguageChoice.DisplayName),
            Font = new Font("Segoe UI", Px(12), FontStyle.Regular, GraphicsUnit.Pixel),
            ForeColor = Ink, BackColor = PanelFace, Width = Math.Min(_wrap, (int)Px(260)),
            MaxDropDownItems = JalleDexLanguages.All.Count + 1,
            Margin = new Padding(0, (int)Px(3), (int)Px(12), (int)Px(3)),
            AccessibleName = T("language.jalledex"), Enabled = !_preview
        };
        // The "auto" entry comes before every concrete language, which is why MaxDropDownItems is
        // JalleDexLanguages.All.Count + 1.
        choice.Items.Add(new JalleDexLanguageChoice("auto", T("language.follow_ck3")));
        foreach (var language in JalleDexLanguages.All)
            choice.Items.Add(new JalleDexLanguageChoice(language.Id, language.NativeName));
        // Single throws unless _settings.Language matches exactly one entry, so the stored value
        // must be "auto" or one of the ids in JalleDexLanguages.All.
        choice.SelectedItem = choice.Items.Cast<JalleDexLanguageChoice>().Single(
            language => language.Id == _settings.Language);
        var apply = Action(T("language.apply"), delegate
        {
            if (choice.SelectedItem is not JalleDexLanguageChoice selected) return;
            var previous = _settings.Language;
            _settings.Language = selected.Id;
            // If the save fails, the previous value is put back so the setting in memory stays
            // equal to what was last saved, and the problem is kept in _languageSaveProblem so the
            // result line can show it.
            if (!_settings.TrySave())
            {
                _settings.Language = previous;
                _languageSaveProblem = T("language.not_saved");
            }
            else
            {
                _languageSaveProblem = null;
                // The window language is resolved again only after a successful save.
                ResolveWindowLanguage();
                HostLog.Write(T("language.saved"));
            }
            // _resettle is restarted whether the save succeeded or failed; calling Stop first
            // means an earlier Start does not simply carry on.
            _resettle.Stop();
            _resettle.Start();
        });
        apply.Font = new Font(LocalizedFontFamily, Px(11.5f), FontStyle.Regular, GraphicsUnit.Pixel);
        // Apply starts disabled and becomes enabled only after the user commits a choice that
        // differs from the saved id outside preview.
        apply.Enabled = false;
        choice.SelectionChangeCommitted += (_, _) => apply.Enabled = !_preview
            && choice.SelectedItem is JalleDexLanguageChoice selected
            && selected.Id != _settings.Language;
        var row = new BookFlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, MaximumSize = new Size(_wrap, 0), BackColor = PanelFace, Margin = Padding.Empty
        };
        row.Controls.Add(choice);
        row.Controls.Add(apply);
        column.Controls.Add(row);

        // This shows the language actually in use (_languageText.Language), not the setting, so
        // "auto" displays as a concrete native name; Single needs that id to be in
        // JalleDexLanguages.All.
        var effective = JalleDexLanguages.All.Single(
            language => language.Id == _languageText.Language).NativeName;
        var problem = !_preview && !_host.LanguagePreferenceSynced
            ? ScreenText.L("JalleDex's language changed, but Bannerlord menus could not be updated. Check that JalleDex's exchange folder can be changed.")
            : null;
        // Precedence is save problem, then sync problem, then the confirmation; either problem
        // colours the line Bad.
        if (brief && _languageSaveProblem is null && problem is null) return;
        var result = Body(
            _languageSaveProblem ?? problem ?? T("language.selected", ("language", effective)),
            _languageSaveProblem is null && problem is null ? Faded : Bad);
        result.Font = new Font(LocalizedFontFamily, Px(12), FontStyle.Regular, GraphicsUnit.Pixel);
        column.Controls.Add(result);
        if (brief) return;
        var note = Body(T("language.partial"), Faded);
        note.Font = new Font(LocalizedFontFamily, Px(12), FontStyle.Regular, GraphicsUnit.Pixel);
        column.Controls.Add(note);
    }

    /// <summary>
    /// This is the shared base folder that Ck3Path and BannerlordPath build each game's settings
    /// path from.
    /// </summary>
    private static string LanguageDocuments =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    private void BuildGameLanguages(Control column)
    {
        var heading = Heading(T("language.section"));
        heading.Font = new Font(LocalizedFontFamily, Px(13), FontStyle.Bold, GraphicsUnit.Pixel);
        column.Controls.Add(heading);
        column.Controls.Add(Rule());
        BuildJalleDexLanguage(column);
        // Both rows must be stored in these fields before RefreshGameLanguages runs, because it
        // returns while either row is null.
        _ck3LanguageRow = BuildGameLanguage(column, InstalledGame.Ck3,
            "Crusader Kings III", GameLanguageSettings.Ck3Languages);
        _bannerlordLanguageRow = BuildGameLanguage(column, InstalledGame.Bannerlord,
            "Bannerlord", GameLanguageSettings.BannerlordLanguages);
        RefreshGameLanguages();
    }

    private GameLanguageRow BuildGameLanguage(
        Control column, InstalledGame game, string name,
        IReadOnlyList<LanguageChoice> languages)
    {
        var title = Body(T("language.game_label", ("game", name)));
        title.Font = new Font(LocalizedFontFamily, Px(12), FontStyle.Regular, GraphicsUnit.Pixel);
        title.Margin = new Padding(0, (int)Px(12), 0, (int)Px(3));
        column.Controls.Add(title);
        var choice = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(LanguageChoice.DisplayName),
            Font = new Font("Segoe UI", Px(12), FontStyle.Regular, GraphicsUnit.Pixel),
            ForeColor = Ink, BackColor = PanelFace, Width = Math.Min(_wrap, (int)Px(260)),
            MaxDropDownItems = languages.Count, IntegralHeight = true,
            Margin = new Padding(0, (int)Px(3), (int)Px(12), (int)Px(3)),
            AccessibleName = T("language.game_label", ("game", name)), Enabled = !_preview
        };
        foreach (var item in languages) choice.Items.Add(item);
        // row is declared before the delegate so the closure can capture it; it is assigned
        // further down, after the status label exists, and the delegate reads it only when
        // clicked.
        GameLanguageRow? row = null;
        var apply = Action(T("language.apply"), delegate
        {
            ApplyGameLanguage(game, row!);
        });
        apply.Font = new Font(LocalizedFontFamily, Px(11.5f), FontStyle.Regular, GraphicsUnit.Pixel);
        apply.AccessibleName = T("language.apply_game", ("game", name));
        var actions = new BookFlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, MaximumSize = new Size(_wrap, 0), BackColor = PanelFace, Margin = Padding.Empty
        };
        actions.Controls.Add(choice);
        actions.Controls.Add(apply);
        column.Controls.Add(actions);
        var status = Body(string.Empty, Faded);
        status.Font = new Font(LocalizedFontFamily, Px(12), FontStyle.Regular, GraphicsUnit.Pixel);
        column.Controls.Add(status);
        row = new GameLanguageRow { Choice = choice, Apply = apply, Status = status };
        choice.SelectionChangeCommitted += (_, _) =>
        {
            // A new choice clears the last apply result, so the status shows the pending choice
            // instead of an old success or failure.
            row.Message = null;
            row.Failed = false;
            RefreshGameLanguages();
        };
        return row;
    }

    private void ApplyGameLanguage(InstalledGame game, GameLanguageRow row)
    {
        if (_preview || row.Choice.SelectedItem is not LanguageChoice selected) return;
        // The running check is passed as a delegate, so SetCk3 and SetBannerlord can query the
        // process state themselves.
        var result = game == InstalledGame.Ck3
            ? GameLanguageSettings.SetCk3(
                GameLanguageSettings.Ck3Path(LanguageDocuments), selected.Id,
                () => _host.IsRunning(InstalledGame.Ck3))
            : GameLanguageSettings.SetBannerlord(
                GameLanguageSettings.BannerlordPath(LanguageDocuments), selected.Id,
                () => _host.IsRunning(InstalledGame.Bannerlord));
        // For example, Success with Changed false gives "language.game_unchanged", Problem
        // GameRunning gives "language.close_game", and any unlisted problem falls back to
        // "language.save_failed".
        row.Message = T(result.Success
            ? (result.Changed ? "language.game_saved" : "language.game_unchanged")
            : result.Problem switch
            {
                LanguageChangeProblem.Unsupported => "language.unsupported",
                LanguageChangeProblem.CouldNotCheck => "language.cannot_check",
                LanguageChangeProblem.GameRunning => "language.close_game",
                LanguageChangeProblem.InvalidSetting => "language.invalid_settings",
                LanguageChangeProblem.Changed => "language.settings_changed",
                _ => "language.save_failed"
            }, ("game", game == InstalledGame.Ck3 ? "Crusader Kings III" : "Bannerlord"));
        row.Failed = !result.Success;
        // The log gets result.Message, not the localized text stored on the row.
        HostLog.Write(result.Message);
        RefreshGameLanguages();
    }

    private void RefreshGameLanguages()
    {
        if (_ck3LanguageRow is null || _bannerlordLanguageRow is null) return;
        if (_preview)
        {
            foreach (var row in new[] { _ck3LanguageRow, _bannerlordLanguageRow })
            {
                // In preview each row is reset to its first item with Apply off, and no settings
                // files are read.
                row.Choice.SelectedIndex = 0;
                row.Apply.Enabled = false;
                row.Status.Text = T("language.preview");
            }
            return;
        }
        var status = _host.Snapshot();
        RefreshGameLanguage(_ck3LanguageRow, "Crusader Kings III",
            GameLanguageSettings.Ck3Path(LanguageDocuments), GameLanguageSettings.ReadCk3,
            status.Ck3Running || _host.Starting(InstalledGame.Ck3));
        RefreshGameLanguage(_bannerlordLanguageRow, "Bannerlord",
            GameLanguageSettings.BannerlordPath(LanguageDocuments), GameLanguageSettings.ReadBannerlord,
            status.BannerlordRunning || _host.Starting(InstalledGame.Bannerlord));
    }

    private void RefreshGameLanguage(
        GameLanguageRow row, string name, string path, Func<string, string?> read, bool running)
    {
        var current = read(path);
        // The selection changes only when the file's value differs from the last read, so a choice
        // the user has not yet applied survives refreshes. A value with no matching item makes
        // FirstOrDefault return null, which clears the selection.
        if (current != row.LastRead)
        {
            row.LastRead = current;
            row.Choice.SelectedItem = row.Choice.Items.Cast<LanguageChoice>()
                .FirstOrDefault(language => language.Id == current);
        }
        var pending = row.Choice.SelectedItem is LanguageChoice chosen && chosen.Id != current;
        // editable is true while the game runs or starts, or while a battle operation is active;
        // in that state Apply is disabled and the status asks the user to close the game.
        var editable = running || _host.BattleOperationActive;
        row.Choice.Enabled = current is not null;
        row.Apply.Enabled = current is not null && pending && !editable;
        row.Status.ForeColor = row.Failed ? Bad : Faded;
        // Status precedence: a failure message; then an unread value ("language.read_failed" if
        // the file exists, otherwise "language.open_game"); then close-game; then pending; then
        // the last message or "language.next_start". For example, the file reads "english", the
        // user picks another id and the game is closed: Apply is enabled and the status is
        // "language.pending".
        row.Status.Text = row.Failed ? row.Message ?? string.Empty
            : current is null ? (File.Exists(path)
                ? T("language.read_failed", ("game", name))
                : T("language.open_game", ("game", name)))
            : editable ? T("language.close_game", ("game", name))
            : pending ? T("language.pending")
            : row.Message ?? T("language.next_start");
    }
}
