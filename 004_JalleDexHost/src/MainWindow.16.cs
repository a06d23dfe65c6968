using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JalleDex.Core;
using JalleDex.Core.Mapping;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;
using Microsoft.Win32;
using WinFormsApp = System.Windows.Forms.Application;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
        private Panel[] BuildKingsPrologue()
    {
            _wrap = Math.Max(
            1,
            Math.Min(
                ContentWidth,
                _content.Width - 2 * (int)Px(24) - SystemInformation.VerticalScrollBarWidth));
        _kingsSetupModLines = new Dictionary<string, Label>(StringComparer.Ordinal);
        _kingsSetupModActions = new Dictionary<string, ActionButton>(StringComparer.Ordinal);
        _kingsSetupEraLines = [];
        _setupModRows.RemoveAll(row => !row.Shoguns);
        _eraAdditions.RemoveAll(addition => !addition.Shoguns);
        var chapters = new Panel[4];

        var language = Column();
        Section(language, T("language.section"), 0f);
        BuildJalleDexLanguage(language, true);
        Section(language, ScreenText.L("SELECT BANNERLORD VERSION"));
        BuildKingsSetupGame(language);
        if (_kingsPrologueDemo)
        {
            language.Controls.Add(Body(
                ScreenText.L("DEMO — sample installations. Workshop and launcher buttons simulate setup; banner generation is a preview."),
                Gold));
        }

        Section(language, ScreenText.L(""));
        _kingsSetupModule = Body(string.Empty);
        language.Controls.Add(_kingsSetupModule);
        _kingsSetupModuleDownload = KingsSetupAction(
            ScreenText.L("Open JalleDex downloads"),
            (_, _) => _host.OpenJalleDexDownloadsFromWindow());
        language.Controls.Add(_kingsSetupModuleDownload);
        language.Controls.Add(Body(
            ScreenText.L("Find both games and enable Harmony. Banners and extra mods are optional."),
            Ink));
        language.Controls.Add(Body(
            ScreenText.L("Subscribe on the Workshop and wait for Steam's download."),
            Faded));
        Section(language, ScreenText.L("THE TWO GAMES"));
        language.Controls.Add(Body(
            ScreenText.L("Found from Steam. Choose the install folder if either game is missing."),
            Faded));
        _kingsSetupCk3 = Body(string.Empty);
        _kingsSetupBannerlord = Body(string.Empty);
        _kingsSetupBannerlordVersion = Body(string.Empty, Bad);
        _kingsSetupBannerlordVersion.Visible = false;
        language.Controls.Add(_kingsSetupCk3);
        language.Controls.Add(_kingsSetupBannerlord);
        language.Controls.Add(_kingsSetupBannerlordVersion);
        var gameActions = KingsSetupActions();
        gameActions.Controls.Add(KingsSetupAction(
            ScreenText.L("Choose CK3 folder…"),
            (_, _) => ChooseFolder(
                InstalledGame.CrusaderKingsIii,
                "Crusader Kings III")));
        gameActions.Controls.Add(KingsSetupAction(
            ScreenText.L("Choose Bannerlord folder…"),
            (_, _) => ChooseFolder(
                InstalledGame.MountAndBladeIiBannerlord,
                ScreenText.L("Mount & Blade II: Bannerlord"))));
        _kingsSetupFindGames = KingsSetupAction(
            ScreenText.L("Search every drive"),
            (_, _) => FindKingsSetupGames());
        gameActions.Controls.Add(_kingsSetupFindGames);
        language.Controls.Add(gameActions);
        Section(language, ScreenText.L("REQUIRED — HARMONY"));
        foreach (var mod in JalleDexSetup.Mods.Where(mod => mod.Required))
            AddKingsSetupMod(language, mod, chapter: 0);
        _kingsSetupLauncher = KingsSetupAction(
            ScreenText.L("Open Bannerlord launcher"),
            (_, _) => _host.OpenBannerlordLauncherFromWindow());
        _kingsSetupLauncher.Margin = new Padding(
            0, (int)Px(6), 0, (int)Px(4));
        language.Controls.Add(_kingsSetupLauncher);
        AddPrologueTurn(language, 1);
        chapters[0] = PrologueChapterOf(language);

        var battle = Column();
        Section(battle, ScreenText.L("OPTIONAL BATTLE MODS"), 0f);
        battle.Controls.Add(Body(
            ScreenText.L("Download, then enable in Bannerlord's launcher. RTS controls need both RTS mods."),
            Faded));
        foreach (var mod in BattleMods)
            AddKingsSetupMod(battle, mod, chapter: 1);
        AddRoyalWeapons(battle);
        AddVlandianLances(battle);
        AddPrologueTurn(battle, 2);
        chapters[1] = PrologueChapterOf(battle);

        var culture = Column();
        AddLateCultures(culture);
        AddCultureFlavour(culture);
        AddPrologueTurn(culture, 3);
        chapters[2] = PrologueChapterOf(culture);

        var banner = Column();
        AddKingsEras(banner);
        AddKingsTerrain(banner);
        AddRbmCulturePacks(banner, false);
        AddMedievalSpeeches(banner);
        AddKingsRealmBanners(banner);
        AddKingsEditor(banner);
        Section(banner, ScreenText.L("BEGIN YOUR CHRONICLE"));
        _kingsSetupReady = Body(string.Empty, Faded);
        banner.Controls.Add(_kingsSetupReady);
        _kingsSetupContinue = KingsSetupAction(
            ScreenText.L("Continue to JalleDex"),
            (_, _) => CompleteKingsPrologue());
        _kingsSetupContinue.Margin = new Padding(0, (int)Px(8), 0, (int)Px(8));
        banner.Controls.Add(_kingsSetupContinue);
        chapters[3] = PrologueChapterOf(banner);

        _wrap = ContentWidth;
        if (_kingsPrologueDemo)
            BindKingsPrologueDemo();
        return chapters;
    }

    private static IEnumerable<JalleDexSetupMod> BattleMods =>
        JalleDexSetup.Mods.Where(mod =>
            !mod.Required && mod.Era is null && mod.FlavourPack is null &&
            mod.Id != "vlandian-tournament-lances");
    private void AddKingsRealmBanners(Control column)
    {
        Section(column, ScreenText.L("REALM BANNERS"));
        column.Controls.Add(Body(
            ScreenText.L("CK3's coats of arms in Bannerlord. Generate with Bannerlord closed; refresh later on HOME."),
            Faded));
        _kingsSetupBanners = Body(string.Empty);
        column.Controls.Add(_kingsSetupBanners);
        _kingsSetupBannerBar = new PulseBar(_scale, _wrap)
        {
            Margin = new Padding(0, (int)Px(6), 0, (int)Px(2)),
            Visible = false
        };
        column.Controls.Add(_kingsSetupBannerBar);
        _kingsSetupGenerateBanners = KingsSetupAction(
            ScreenText.L("Generate realm banners"),
            (_, _) => _host.GenerateRealmBannersFromWindow());
        _kingsSetupGenerateBanners.Margin = new Padding(
            0, (int)Px(6), 0, (int)Px(4));
        column.Controls.Add(_kingsSetupGenerateBanners);
    }

    private void AddKingsEras(Control column)
    {
        Section(column, ScreenText.L("EQUIPMENT ERAS"), 0f);
        column.Controls.Add(Body(
            ScreenText.L("Equipment follows the campaign date. Under each era, what the culture packs add to it."),
            Faded));
        AddEraAddition(column, ScreenText.L("Japan's armies abroad: Shokuho's Japanese troops, built into ShōgunsBlade"),
            EraPack.ShogunsBlade, null, false);
        var specialised = JalleDexSetup.Mods.Where(mod => mod.FlavourPack is not null).ToList();
        foreach (var era in EquipmentEras.All)
        {
            var heading = Body(EquipmentEras.DisplayName(era, ScreenText.Language));
            heading.Font = new Font(heading.Font, FontStyle.Bold);
            heading.Margin = new Padding(0, (int)Px(10), 0, (int)Px(2));
            column.Controls.Add(heading);
            var eraLine = Body(string.Empty, Faded);
            column.Controls.Add(eraLine);
            _kingsSetupEraLines.Add(era, eraLine);
            foreach (var mod in JalleDexSetup.Mods.Where(mod => mod.Era == era))
                AddEraAddition(column, era == EquipmentEra.Plate1380
                    ? ScreenText.F($"Late culture packs, from {mod.Name}: covered plate and horse covers for Western troops")
                    : ScreenText.F($"Late culture packs, from {mod.Name}: reinforced mail and coats of plates for Western troops"),
                    EraPack.LateCultures, mod.Id, false);
            if (era is EquipmentEra.Charlemagne1168 or EquipmentEra.Anthemius1259)
                AddEraAddition(column, ScreenText.L("Late culture packs' horse covers, from Ben's Ultimate Armory: realm-coloured, for Western cavalry"),
                    EraPack.LateCultures, "bens-armory", false);
            foreach (var mod in specialised.Where(mod => Orchestration.CultureFlavour.FlavourEras.Of(mod.FlavourPack).Contains(era)))
                AddEraAddition(column, ScreenText.F($"Culture Pack Flavour, from {mod.Name}"), EraPack.Flavour, mod.Id, false);
            AddEraAddition(column, RbmOnTheEras, EraPack.Rbm, null, false);
        }
    }

    private void AddKingsTerrain(Control column)
    {
        Section(column, ScreenText.L("TERRAIN"));
        column.Controls.Add(Body(
            ScreenText.L("Where each is fought:"), Faded));
        _kingsTerrain = Body(
            ScreenText.L("Bannerlord's own battlefields, castles and arenas, by CK3's terrain and region; Bannerlord 1.5.7 adds four battle terrains, and War Sails sixteen Nordic fields."),
            Faded);
        column.Controls.Add(_kingsTerrain);
        var maps = Orchestration.CultureFlavour.FlavourMaps.Listed;
        AddEraAddition(column, ScreenText.F($"Burning Empires' {maps.Places} battlefields, in Britain, Germany, Italy, Hungary and Slavonia, eastern and south-eastern Europe, the North, the western steppe and Brittany"),
            EraPack.Flavour, "burning-empires", false);
        AddEraAddition(column, ScreenText.L("Its landmarks, only where they stand: Stonehenge, the Pyramids, Naqsh-e Rostam"),
            EraPack.Flavour, "burning-empires", false);
        AddEraAddition(column, ScreenText.F($"Its {maps.Arenas} arenas and {maps.Sieges} castles, by their peoples"),
            EraPack.Flavour, "burning-empires", false);
    }

            private static string RbmOnTheEras => ScreenText.L("RBM culture packs, optional, used while RBM's combat rules are on");

            private void AddEraAddition(
        Control column, string what, EraPack pack, string? source = null, bool shoguns = true)
    {
        var line = Body(string.Empty, Faded);
        line.Margin = new Padding((int)Px(10), (int)Px(1), 0, (int)Px(1));
        line.MaximumSize = new Size(Math.Max(1, _wrap - (int)Px(10)), 0);
        column.Controls.Add(line);
        _eraAdditions.Add(new EraAddition(line, what, pack, source, shoguns));
    }

    
private void BuildKingsSetupGame(Control column)
{
    var choice = new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        DisplayMember = nameof(KingsSetupGameChoice.DisplayName),
        Font = new Font("Segoe UI", Px(12), FontStyle.Regular, GraphicsUnit.Pixel),
        ForeColor = Ink,
        BackColor = PanelFace,
        Width = Math.Min(_wrap, (int)Px(260)),
        MaxDropDownItems = ModuleBuilds.Games.Count,
        Margin = new Padding(0, (int)Px(3), (int)Px(12), (int)Px(3)),
        AccessibleName = ScreenText.L("SELECT BANNERLORD VERSION"),
        Enabled = !_preview
    };
    foreach (var game in ModuleBuilds.Games)
        choice.Items.Add(new KingsSetupGameChoice(game, "v" + game.ToString(3)));
    _kingsSetupGameChoice = choice;
    if (_kingsSetupGameChosen is { } chosen)
        ShowKingsSetupGame(chosen);
    choice.SelectionChangeCommitted += (_, _) =>
    {
        if (choice.SelectedItem is not KingsSetupGameChoice game) return;
        _kingsSetupGameChosen = game.Game;
        Refresh(true);
    };
    column.Controls.Add(choice);
}

private void ShowKingsSetupGame(Version game)
{
    if (_kingsSetupGameChoice.SelectedItem is KingsSetupGameChoice selected &&
        selected.Game == game) return;
    _kingsSetupGameChoice.SelectedItem = _kingsSetupGameChoice.Items.Cast<KingsSetupGameChoice>()
        .FirstOrDefault(choice => choice.Game == game);
}

private Version KingsSetupGame => _kingsSetupGameChosen ??
    ModuleBuilds.Choose(_preview ? null : _host.BannerlordGameNow(), ModuleBuilds.Games)
    ?? ModuleBuilds.Games[^1];

    private FlowLayoutPanel KingsSetupActions() => new BookFlowLayoutPanel
    {
        FlowDirection = FlowDirection.LeftToRight,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = true,
        Width = _wrap,
        MaximumSize = new Size(_wrap, 0),
        BackColor = PanelFace,
        Margin = new Padding(0, (int)Px(6), 0, (int)Px(4))
    };

    private ActionButton KingsSetupAction(
        string text, EventHandler onClick)
    {
        var button = Action(text, onClick);
        button.MaximumSize = new Size(_wrap, 0);
        return button;
    }

    private void AddKingsSetupMod(
        Control column, JalleDexSetupMod mod, int chapter, bool shoguns = false,
        ActionButton? install = null)
    {
        var line = Body(string.Empty);
        line.Margin = new Padding(0, (int)Px(8), 0, (int)Px(2));
        column.Controls.Add(line);
        column.Controls.Add(Body(mod.DescriptionInLanguage(ScreenText.Language), Faded));
        var button = KingsSetupAction(
            KingsSetupModAction(mod, false, _kingsSetupGameChosen),
            (_, _) => _host.OpenSetupModFromWindow(mod, KingsSetupGame));
        if (install is null)
        {
            button.Margin = new Padding(0, (int)Px(6), 0, (int)Px(4));
            column.Controls.Add(button);
        }
        else
        {
            var actions = KingsSetupActions();
            actions.Controls.Add(button);
            actions.Controls.Add(install);
            column.Controls.Add(actions);
        }
        if (!shoguns)
        {
            _kingsSetupModLines.Add(mod.Id, line);
            _kingsSetupModActions.Add(mod.Id, button);
        }
        _setupModRows.Add(new SetupModRow(mod, line, button, chapter, shoguns));
    }

    private static string KingsSetupModAction(
        JalleDexSetupMod mod, bool installed, Version? game) => mod switch
        {
            { SteamPage: not null } when !installed =>
                ScreenText.L("Subscribe on Steam Workshop"),
            { SteamPage: not null } =>
                ScreenText.L("Open Steam Workshop"),
            _ when mod.WebPageFor(game).StartsWith("https://github.com/", StringComparison.Ordinal) =>
                ScreenText.L("Download on GitHub"),
            _ when mod.WebPageFor(game)
                .StartsWith("https://www.patreon.com/", StringComparison.Ordinal) =>
                ScreenText.L("Open Patreon"),
            _ => ScreenText.L("Open Nexus Mods")
        };

    private void FindKingsSetupGames()
    {
        if (_preview || _kingsSetupFindingGames)
            return;
        _kingsSetupFindingGames = true;
        _kingsSetupFindGames.Text = ScreenText.L("Searching…");
        _kingsSetupFindGames.Enabled = false;
        _host.FindGamesFromWindow(() =>
        {
            _kingsSetupFindingGames = false;
            _kingsSetupFindGames.Text = ScreenText.L("Search every drive");
            _kingsSetupFindGames.Enabled = true;
            Refresh(true);
        });
    }

    private bool KingsSetupGameFound(InstalledGame game) =>
        !_preview
            ? _host.Located(game) is not null
            : game == InstalledGame.CrusaderKingsIii
                ? _previewKingsSetupCk3Found
                : _previewKingsSetupBannerlordFound;
    private bool KingsSetupModuleInstalled =>
        !_preview
            ? _host.JalleDexModuleInstalled()
            : _previewKingsSetupModuleInstalled;
    private (string Text, bool Good) KingsSetupModuleLine =>
        _preview
            ? JalleDexSetup.ModuleLine(
                _previewKingsSetupModuleInstalled
                    ? new JalleDexModuleCopy(
                        string.Empty,
                        false,
                        [],
                        null)
                    : null,
                TrayHost.AppVersion,
                ScreenText.Language)
            : _host.JalleDexModuleLine();
    private bool KingsSetupBannersReady =>
        !_preview
            ? _host.RealmBannersReady
            : _previewKingsSetupBannersReady;
    private bool KingsSetupBannersStale =>
        !_preview
            ? _host.RealmBannersStale
            : _previewKingsSetupBannersStale;
    private JalleDexSetupSnapshot KingsSetupNow() =>
        !_preview
            ? _host.JalleDexSetupNow()
            : _previewKingsSetup
                ?? JalleDexSetup.Find(null, []);
    private bool KingsSetupCanContinue(JalleDexSetupSnapshot setup) =>
        KingsSetupGameFound(InstalledGame.CrusaderKingsIii) &&
        KingsSetupGameFound(InstalledGame.MountAndBladeIiBannerlord) &&
        KingsSetupModuleLine.Good &&
        setup.RequiredReady;
}
