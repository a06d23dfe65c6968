using System.Globalization;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Host;

/// <summary>The settings pages' rows: a switch, a bar with its reading, a choice; the rows and columns of BATTLE SETTINGS; the OPTIONS and ABOUT pages.</summary>
internal sealed partial class MainWindow
{
    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    /// <summary>The rows BATTLE SETTINGS is being laid out in.</summary>
    private List<(int Pair, List<Control> Left, List<Control> Right)> _battleSettingsRows = [];

    /// <summary>Saves a changed setting; a preview never writes.</summary>
    private void OnChanged()
    {
        if (!_preview) _settings.Save();
    }

    /// <summary>A switch: its state read now, each change written and saved, and <paramref name="also"/> told of it.</summary>
    private ToggleRow Add(Control panel, string text, Func<bool> read, Action<bool> write, string why, Action<bool>? also = null)
    {
        var row = new ToggleRow(text, why, read(), value =>
        {
            write(value);
            also?.Invoke(value);
            OnChanged();
        }, _scale, _wrap);
        panel.Controls.Add(row);
        return row;
    }

    /// <summary>
    /// A bar under its caption, the reading beside it and the reason under both. Each move shows its reading; a let-go writes
    /// and saves. <paramref name="follow"/> is handed the bar and its reading; the result puts the reading right again.
    /// </summary>
    private Action AddSlider(Control panel, string text, int min, int max, int value, Func<int, string> caption,
        Action<int> write, string why, Action<SliderBar, Label>? follow = null, int steps = 0)
    {
        var block = Block();
        var label = Body(text);
        label.Margin = new Padding(0, (int)Px(14), 0, (int)Px(1));
        block.Controls.Add(label);
        int gap = (int)Px(12);
        int dragWidth = steps > 0 ? (int)(_wrap * 0.5f) : (int)(_wrap * 0.6f);
        var bar = new SliderBar(min, max, value, _scale, dragWidth) { Margin = new Padding(0, 0, gap, 0) };
        var readout = Body(caption(bar.Value), Gold);
        readout.Margin = new Padding(0, (int)Px(3), 0, 0);
        readout.MaximumSize = new Size(SliderReadingWidth(dragWidth, gap), 0);
        var row = new BookFlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = PanelFace, Margin = Padding.Empty,
        };
        row.Controls.Add(bar);
        row.Controls.Add(readout);
        block.Controls.Add(row);
        block.Controls.Add(Body(why, Faded));
        bar.ValueChanged += moved => readout.Text = caption(moved);
        bar.Committed += chosen =>
        {
            write(chosen);
            OnChanged();
        };
        panel.Controls.Add(block);
        follow?.Invoke(bar, readout);
        return () => readout.Text = caption(bar.Value);
    }

    /// <summary>The room a bar's reading may take beside a bar of that width.</summary>
    private int SliderReadingWidth(int dragWidth, int gap) => Math.Max((int)Px(60), _wrap - dragWidth - gap);

    /// <summary>One of several words, as a drop-down under its caption; the index chosen is written and saved.</summary>
    private ComboBox AddChoice(Control panel, string text, IReadOnlyList<string> choices, int chosen, Action<int> write, bool restart)
    {
        var label = Body(text);
        label.Margin = new Padding(0, (int)Px(14), 0, (int)Px(3));
        panel.Controls.Add(label);
        var box = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = Math.Min(_wrap, (int)Px(320)),
            BackColor = PanelFace,
            ForeColor = Ink,
            Font = new Font(ScreenText.FontFamily, Px(12), FontStyle.Regular, GraphicsUnit.Pixel),
        };
        box.Items.AddRange(choices.Cast<object>().ToArray());
        box.SelectedIndex = Math.Clamp(chosen, 0, choices.Count - 1);
        box.SelectedIndexChanged += (_, _) =>
        {
            write(box.SelectedIndex);
            OnChanged();
        };
        panel.Controls.Add(box);
        if (restart) panel.Controls.Add(Body(ScreenText.L("Takes effect when Bannerlord next starts."), Faded));
        return box;
    }

    /// <summary>A large-battle switch: it lives in that block and is read again when the engine capacity switch changes it.</summary>
    private void LargeBattleSwitch(string text, Func<bool> read, Action<bool> write, string why)
    {
        var row = Add(largeBattle, text, read, write, why);
        largeBattleRows.Add(() => row.Reflect(read()));
    }

    /// <summary>A warning under the battle AI bar, hidden until the bar stands where it applies.</summary>
    private Label BattleAiWarning(Control column, string text, Color colour)
    {
        var line = Body(text, colour);
        line.Visible = false;
        column.Controls.Add(line);
        return line;
    }

    private void RefreshRbmLines()
    {
        var rbm = stopShown == BattleAiStop.Rbm;
        if (rbmRestarts is not null) rbmRestarts.Visible = rbm;
        if (rbmCombat is not null) rbmCombat.Visible = rbm;
        if (rbmFrameRate is not null) rbmFrameRate.Visible = rbm && engineCapacityShown;
    }

    private void SetEngineCapacity(bool value)
    {
        _settings.EngineCapacityEnabled = value;
        if (value) _settings.TickLargeBattlePerformance();
        else _settings.UntickLargeBattlePerformanceUnlessExperimental();
        foreach (var refresh in largeBattleRows) refresh();
        _settings.LeviesInOneGroup = LevyGroups.ForBattle(_settings.LeviesInOneGroup, value);
        _settings.SiegeLeviesInOneGroup = LevyGroups.ForBattle(_settings.SiegeLeviesInOneGroup, value);
        _settings.NumbersFollowTheBox();
        mostMenBar?.SetValue(_settings.MaxTroopsPerSide);
        RefreshBattleCapacity();
    }

    private void ShowEngineCapacity(bool value)
    {
        engineSlots.Visible = value;
        cpuRelief.Visible = value;
        largeBattle.Visible = value;
        foreach (var bar in levyGroupBars) bar.SetRange(100, LevyGroups.MostPerGroup(value));
        engineCapacityShown = value;
        refreshRbmLines?.Invoke();
    }

    /// <summary>How many soldiers the next battle can hold, from the engine's capacity.</summary>
    private BattleCapacityLimits CurrentBattleCapacity => _preview
        ? new(_settings.EngineCapacityEnabled ? _settings.EngineAgentCapacity : 2040, false, false, _settings.EngineCapacityEnabled)
        : _host.CapacityLimits;

    /// <summary>The capacity reading under the engine slots, and the soldier bars' tops, from the capacity now.</summary>
    private void RefreshBattleCapacity()
    {
        _battleCapacityLimits = CurrentBattleCapacity;
        if (_battleCapacityReadout is { IsDisposed: false } readout)
            readout.Text = ScreenText.F($"Up to {_battleCapacityLimits.FieldMaximum:N0} soldiers on a field and {_battleCapacityLimits.SiegeMaximum:N0} at a siege.");
    }

    private int SoundChannelStop() => Math.Max(0, Array.IndexOf(soundChannelChoices, _settings.SoundChannelLimit));
    private int AnimationIntervalStop() => Math.Max(0, Array.IndexOf(animationIntervals, _settings.DistantAnimationInterval));
    private int CorpseStop() => Math.Max(0, Array.IndexOf(corpseChoices, _settings.CorpseRetention));

    private ChampionFateSettings Fate() => _settings.FateForBattle();

    /// <summary>The stop nearest a chance kept as a fraction.</summary>
    private int StopOf(double chance)
    {
        double percent = chance * 100;
        int nearest = 0;
        for (int stop = 1; stop < stops.Count; stop++)
            if (Math.Abs(stops[stop] - percent) < Math.Abs(stops[nearest] - percent)) nearest = stop;
        return nearest;
    }

    /// <summary>Starts a row of the page, <paramref name="apart"/> below the last.</summary>
    private void SpaceNextRow(float apart) => _battleSettingsRows.Add(((int)Px(apart), [], []));

    /// <summary>The next section of the row: the left half first, then whichever half holds fewer.</summary>
    private FlowLayoutPanel NextColumn()
    {
        var (_, left, right) = _battleSettingsRows[^1];
        var half = left.Count(section => section.Tag is not UnderSection) <= right.Count(section => section.Tag is not UnderSection) ? left : right;
        var section = Block();
        half.Add(section);
        return section;
    }

    /// <summary>A section under <paramref name="above"/>, in the same half of its row.</summary>
    private FlowLayoutPanel Below(Control above)
    {
        var (_, left, right) = _battleSettingsRows[^1];
        var half = right.Contains(above) ? right : left;
        var section = Block();
        section.Tag = new UnderSection(above);
        half.Add(section);
        return section;
    }

    /// <summary>A battle setting's own block, marked so the spread's checks find it.</summary>
    private FlowLayoutPanel BattleSettingField(Control column)
    {
        var field = Block();
        field.Tag = BattleSettingFieldMarker;
        column.Controls.Add(field);
        return field;
    }
    // The RBM swap's bookkeeping of the next Bannerlord start: what was reported and when, reset on each swap.
    private readonly Dictionary<string, int> runtimePatches = new();
    private readonly List<string> rbmClashPending = [];
    private bool startupErrorsReported, rbmResetQuitPrompted, startupErrorStabilized, runtimePatchCrashReported, launching;
    private DateTime rbmResetNextOpenSince, startupErrorStabilizedSince, runtimePatchClosedSince, startupErrorSeenSince;
    private BattleAiChoice previousBattleAi;
    private ComboBox? engine;

    /// <summary>The engine row shows the engine the settings now hold.</summary>
    private void RefreshEngine() => engine!.SelectedIndex = Math.Min(engine.Items.Count - 1, (int)_settings.Engine);

    /// <summary>What Bannerlord next starts with follows the settings: they are saved now.</summary>
    private void ConfirmLaunchMembers() => OnChanged();

    private void Persist() => OnChanged();

    /// <summary>A fate bar's reading: the chance the stop gives a champion at the reference.</summary>
    private string Reading(int percent, Action<ChampionFateSettings> apply, Func<ChampionFateSettings, double> chance)
    {
        var trial = new ChampionFateSettings();
        apply(trial);
        return $"{WholePercent(chance(trial) * 100)}%";
    }

    private string SoundChannelLabel(int stop) => soundChannelChoices[stop].ToString(Culture);

    private static string WholePercent(double percent) => Math.Round(percent).ToString(Culture);

    /// <summary>Marks a bar's reading that is not applied yet.</summary>
    private static string RbmBadge() => "\u2192 ";

    private static string AsBaseline(string readout) => ScreenText.F($"{readout} men");

    private static string CorpseLabel(CorpseRetentionMode mode) => mode switch
    {
        CorpseRetentionMode.ClearAfterReinforcements => ScreenText.L("clear after reinforcements arrive"),
        CorpseRetentionMode.KeepThroughoutBattle => ScreenText.L("keep throughout the battle"),
        _ => ScreenText.L("your Bannerlord setting"),
    };

    /// <summary>A flavour pack counts once it is prepared and its shaders are too.</summary>
    private static bool FlavourPackReady(Orchestration.CultureFlavour.CultureFlavourState state, KeyValuePair<string, Orchestration.CultureFlavour.FlavourPackStatus> pack) =>
        pack.Value.State == Orchestration.CultureFlavour.FlavourPackState.Prepared && state.ShadersPrepared.Contains(pack.Key);

    /// <summary>How often ShōgunsBlade's battles and sieges are fought on Shokuho's own ground.</summary>
    private void AddShokuhoGround(Control column)
    {
        Section(column, ScreenText.L("SHOKUHO GROUND"), 22);
        AddSlider(column, ScreenText.L("Field battles on Shokuho's ground"), RegionalMaps.LeastShare, RegionalMaps.MostShare, RegionalMaps.Clamp(_settings.ShokuhoFieldShare ?? RegionalMaps.AddOnShare),
            value => $"{value}%",
            value => _settings.ShokuhoFieldShare = value,
            ScreenText.L("Share of field battles fought on Shokuho's battlefields."));
        AddSlider(column, ScreenText.L("Sieges on Shokuho's ground"), RegionalMaps.LeastShare, RegionalMaps.MostShare, RegionalMaps.Clamp(_settings.ShokuhoSiegeShare ?? RegionalMaps.AddOnShare),
            value => $"{value}%",
            value => _settings.ShokuhoSiegeShare = value,
            ScreenText.L("Share of sieges fought at Shokuho's castles."));
    }
}

/// <summary>The battle settings' readings, as BATTLE SETTINGS words them.</summary>
internal static class BattleSettingLabels
{
    internal static string Label(this LevyStrength strength) => strength switch
    {
        LevyStrength.Peasants => ScreenText.L("as CK3 says — peasants"),
        LevyStrength.RbmFollower => ScreenText.L("follow RBM — armed from 1050 when RBM is on"),
        LevyStrength.ByEra => ScreenText.L("by era — armed from 1050"),
        _ => ScreenText.L("always, 867 included"),
    };

    internal static string Label(this BattleAiStop stop) => stop switch
    {
        BattleAiStop.Bannerlord => ScreenText.L("Bannerlord AI"),
        BattleAiStop.JalleDex => ScreenText.L("JalleDex AI"),
        _ => ScreenText.L("RBM AI"),
    };

    internal static string Label(this DefensiveEquipmentStrength strength) => strength switch
    {
        DefensiveEquipmentStrength.None => ScreenText.L("Off"),
        DefensiveEquipmentStrength.VeryWeak => ScreenText.L("Very weak"),
        DefensiveEquipmentStrength.Weak => ScreenText.L("Weak"),
        DefensiveEquipmentStrength.Normal => ScreenText.L("Normal"),
        DefensiveEquipmentStrength.Strong => ScreenText.L("Strong"),
        DefensiveEquipmentStrength.VeryStrong => ScreenText.L("Very strong"),
        _ => ScreenText.L("Full"),
    };

    internal static string Label(this ExtraGarrisonMen men) => men switch
    {
        ExtraGarrisonMen.Peasants => ScreenText.L("peasants, any era"),
        ExtraGarrisonMen.PeasantsOrPreviousLevy => ScreenText.L("peasants, then the era before's levy"),
        _ => ScreenText.L("levy and bowmen"),
    };

    internal static string Label(this BannerClothDetailChoice choice) => choice switch
    {
        BannerClothDetailChoice.Off => ScreenText.L("Off"),
        BannerClothDetailChoice.Normal => ScreenText.L("Normal"),
        _ => ScreenText.L("Extra"),
    };

    internal static string Label(this TroopLevelSource source) => source switch
    {
        TroopLevelSource.Off => ScreenText.L("lowest tier"),
        TroopLevelSource.AsDeclared => ScreenText.L("by the troops' own tier"),
        _ => ScreenText.L("by the campaign's year"),
    };
}

/// <summary>Bannerlord's in-battle display that JalleDex keeps nothing of between starts.</summary>
internal static class BattleHud
{
    internal static void Reset() { }
}

/// <summary>Where this JalleDex runs from, seen as part of a Bannerlord install.</summary>
internal static class BannerlordGamePaths
{
    /// <summary>Whether the Bannerlord this program sits in has RBM among its modules.</summary>
    internal static bool UnderRbm()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (folder.Name.Equals("Modules", StringComparison.OrdinalIgnoreCase))
                return File.Exists(Path.Combine(folder.FullName, "RBM", "SubModule.xml"));
        return false;
    }
}
