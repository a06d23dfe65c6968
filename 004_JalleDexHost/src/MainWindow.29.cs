/*
 * Backs the battle options page: each setting row gets a read, write or caption handler here that
 * works on the window's _settings, mostly by mapping a slider position to a stored value through
 * an index array or a fixed multiplier. The Keep… and Follow… methods capture bars and their row
 * containers as the page is built, so later handlers can move a bar or show and hide a row.
 * Refresh callbacks gathered in largeBattleRows run whenever engine capacity is switched, so rows
 * reflect performance values changed in bulk. Row visibility is shared between the engine capacity
 * switch and the AI slider through engineCapacityShown, stopShown and refreshRbmLines. PageSpacing
 * holds separate per-page layout state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    /// <summary>
    /// What the battle options page keeps between its rows: the handlers that read and write
    /// each setting, and the rows that show or hide one another.
    /// </summary>
    private sealed partial class BattleSettingsPage
    {
        /// <summary>
        /// Every setting read and write below goes through this alias to the owning window.
        /// </summary>
        private MainWindow azv => window;

        /// <summary>
        /// Builds an empty block with the window's Block(), appends it to the caller's list and
        /// returns it so the caller can fill it; the list decides which half of a row the block
        /// joins.
        /// </summary>
        internal FlowLayoutPanel Half(List<Control> list)
        {
            var left = azv.Block();
            list.Add(left);
            return left;
        }

        /// <summary>
        /// Only the last row is searched, so an anchor in an earlier row, or in neither half of the
        /// last row, throws; the new section joins the same half as its anchor and is tagged with
        /// an UnderSection that names the anchor.
        /// </summary>
        internal FlowLayoutPanel Together(Control above)
        {
            var list = rows[^1].Item2.Contains(above) ? rows[^1].Item2
                : rows[^1].Item3.Contains(above) ? rows[^1].Item3
                : throw new InvalidOperationException("A section goes under one in its own row.");
            var section = Half(list);
            section.Tag = new UnderSection(above);
            return section;
        }

        internal bool EngineCapacityEnabled() => azv._settings.EngineCapacityEnabled;

        /// <summary>
        /// Order matters: large battle performance is ticked or unticked before the largeBattleRows
        /// callbacks run, so those rows re-read the values just changed, and both levy group sizes
        /// are refitted to the new limit before the troop numbers follow and the capacity is
        /// refreshed.
        /// </summary>
        internal void SetEngineCapacityEnabled(bool value)
        {
            azv._settings.EngineCapacityEnabled = value;
            if (value)
            {
                azv._settings.TickLargeBattlePerformance();
            }
            else
            {
                azv._settings.UntickLargeBattlePerformanceUnlessExperimental();
            }
            foreach (var refresh in largeBattleRows)
            {
                refresh();
            }
            azv._settings.LeviesInOneGroup = LevyGroups.ForBattle(azv._settings.LeviesInOneGroup, value);
            azv._settings.SiegeLeviesInOneGroup = LevyGroups.ForBattle(azv._settings.SiegeLeviesInOneGroup, value);
            azv._settings.NumbersFollowTheBox();
            // mostMenBar stays null until KeepMostMenBar has run, so before then no bar is moved.
            mostMenBar?.SetValue(azv._settings.MaxTroopsPerSide);
            azv.RefreshBattleCapacity();
        }

        /// <summary>
        /// Besides hiding the three engine rows, both levy group bars are rescaled to run from 100
        /// up to the per-group maximum for the new state; engineCapacityShown is stored before
        /// refreshRbmLines runs so the frame-rate line sees it.
        /// </summary>
        internal void ShowEngineCapacity(bool value)
        {
            engineSlots.Visible = value;
            cpuRelief.Visible = value;
            largeBattle.Visible = value;
            foreach (var bar in levyGroupBars)
            {
                bar.SetRange(100, LevyGroups.MostPerGroup(value));
            }
            engineCapacityShown = value;
            refreshRbmLines?.Invoke();
        }

        internal void SetEngineAgentCapacity(int v)
        {
            // Each slider step adds 2040 to the capacity, so position 3 stores 6120.
            azv._settings.EngineAgentCapacity = v * 2040;
            azv.RefreshBattleCapacity();
        }

        internal bool InputBridgeEnabled() => azv._settings.EngineInputBridgeEnabled;

        internal void SetInputBridgeEnabled(bool value) => azv._settings.EngineInputBridgeEnabled = value;

        /// <summary>
        /// Array.IndexOf gives -1 when the current channel count is not one of the choices.
        /// </summary>
        internal int SoundChannelIndex() =>
            Array.IndexOf(soundChannelChoices, azv._settings.PerformanceForBattle().SoundChannels);

        internal string SoundChannelText(int v) => soundChannelChoices[v].ToString();

        /// <summary>
        /// The with expression copies the current performance set with only SoundChannels changed
        /// and assigns the copy back; every performance setter below works the same way, so fields
        /// it does not name keep their current values.
        /// </summary>
        internal void SetSoundChannels(int v) =>
            azv._settings.BattlePerformance = azv._settings.PerformanceForBattle() with { SoundChannels = soundChannelChoices[v] };

        /// <summary>
        /// Registers a callback that moves the bar to the stored channel count whenever
        /// SetEngineCapacityEnabled refreshes the large battle rows.
        /// </summary>
        internal void FollowSoundChannels(SliderBar bar, Label readout) =>
            largeBattleRows.Add(() => bar.SetValue(SoundChannelIndex()));

        /// <summary>
        /// Adds the toggle row to the largeBattle panel and registers a refresh that calls read()
        /// again, so the toggle follows values changed when engine capacity is switched.
        /// </summary>
        internal void OnWithAttachments(string text, Func<bool> read, Action<bool> write, string why)
        {
            var row = azv.Add(largeBattle, text, read, write, why, null);
            largeBattleRows.Add(() => row.Reflect(read()));
        }

        internal bool SceneryProfile() => azv._settings.BattleSceneryProfile;

        internal void SetSceneryProfile(bool v) => azv._settings.BattleSceneryProfile = v;

        internal bool GraphicsProfile() => azv._settings.PerformanceForBattle().GraphicsProfile;

        internal void SetGraphicsProfile(bool v) =>
            azv._settings.BattlePerformance = azv._settings.PerformanceForBattle() with { GraphicsProfile = v };

        internal bool LooseHorseCleanup() => azv._settings.PerformanceForBattle().LooseHorseCleanup;

        internal void SetLooseHorseCleanup(bool v) =>
            azv._settings.BattlePerformance = azv._settings.PerformanceForBattle() with { LooseHorseCleanup = v };

        internal bool DistantUnitRelief() => azv._settings.PerformanceForBattle().DistantUnitRelief;

        internal void SetDistantUnitRelief(bool v) =>
            azv._settings.BattlePerformance = azv._settings.PerformanceForBattle() with { DistantUnitRelief = v };

        /// <summary>
        /// Math.Max turns a -1 from IndexOf into 0, so an interval that is not in
        /// animationIntervals shows as the first stop.
        /// </summary>
        internal int AnimationIntervalIndex() =>
            Math.Max(0, Array.IndexOf(animationIntervals, azv._settings.PerformanceForBattle().DistantAnimationIntervalMilliseconds));

        internal void SetAnimationInterval(int v) =>
            azv._settings.BattlePerformance = azv._settings.PerformanceForBattle() with { DistantAnimationIntervalMilliseconds = animationIntervals[v] };

        internal void FollowAnimationInterval(SliderBar bar, Label readout) =>
            largeBattleRows.Add(() => bar.SetValue(AnimationIntervalIndex()));

        internal bool SettleRagdolls() => azv._settings.PerformanceForBattle().SettleRagdolls;

        internal void SetSettleRagdolls(bool v) =>
            azv._settings.BattlePerformance = azv._settings.PerformanceForBattle() with { SettleRagdolls = v };

        internal int CorpseIndex() =>
            Math.Max(0, Array.IndexOf(corpseChoices, azv._settings.PerformanceForBattle().CorpsePolicy));

        /// <summary>
        /// Any mode other than the two named ones is captioned as the game's own setting.
        /// </summary>
        internal string CorpseText(int v) => corpseChoices[v] switch
        {
            CorpseRetentionMode.ClearAfterReinforcements => ScreenText.L("clear after reinforcements arrive"),
            CorpseRetentionMode.KeepThroughoutBattle => ScreenText.L("keep throughout the battle"),
            _ => ScreenText.L("your Bannerlord setting"),
        };

        internal void SetCorpsePolicy(int v) =>
            azv._settings.BattlePerformance = azv._settings.PerformanceForBattle() with { CorpsePolicy = corpseChoices[v] };

        internal void FollowCorpsePolicy(SliderBar bar, Label readout) =>
            largeBattleRows.Add(() => bar.SetValue(CorpseIndex()));

        internal bool MeasurePerformance() => azv._settings.PerformanceForBattle().MeasurePerformance;

        internal void SetMeasurePerformance(bool v) =>
            azv._settings.BattlePerformance = azv._settings.PerformanceForBattle() with { MeasurePerformance = v };

        /// <summary>
        /// The slider holds percent, so 75 stores a ratio of 0.75.
        /// </summary>
        internal void SetBattleSizeRatio(int v) => azv._settings.BattleSizeRatio = v / 100d;

        internal void SetMaxTroopsPerSide(int v) => azv._settings.MaxTroopsPerSide = v;

        /// <summary>
        /// Kept so SetEngineCapacityEnabled can move this bar to the new maximum troops per side.
        /// </summary>
        internal void KeepMostMenBar(SliderBar bar, Label readout) => mostMenBar = bar;

        internal string FieldSoldiersText(int v) => azv.SoldierCapacityCaption(v, false);

        /// <summary>
        /// The request is clamped against the current battle capacity for field battles (false)
        /// before it is stored, then capacity is refreshed; SetSiegeSoldiers does the same with
        /// true.
        /// </summary>
        internal void SetFieldSoldiers(int v)
        {
            azv._settings.SoldiersOnField = azv.CurrentBattleCapacity.ClampRequest(v, false);
            azv.RefreshBattleCapacity();
        }

        /// <summary>
        /// The bar and its readout are stored on the window itself rather than on this page.
        /// </summary>
        internal void KeepFieldSoldierBar(SliderBar bar, Label readout)
        {
            azv._fieldSoldierBar = bar;
            azv._fieldSoldierReadout = readout;
        }

        internal string SiegeSoldiersText(int v) => azv.SoldierCapacityCaption(v, true);

        internal void SetSiegeSoldiers(int v)
        {
            azv._settings.SiegeSoldiersOnField = azv.CurrentBattleCapacity.ClampRequest(v, true);
            azv.RefreshBattleCapacity();
        }

        internal void KeepSiegeSoldierBar(SliderBar bar, Label readout)
        {
            azv._siegeSoldierBar = bar;
            azv._siegeSoldierReadout = readout;
        }

        internal void SetLeviesInOneGroup(int v) => azv._settings.LeviesInOneGroup = v;

        /// <summary>
        /// Field and siege levy bars share levyGroupBars, so ShowEngineCapacity rescales both at
        /// once.
        /// </summary>
        internal void KeepLevyGroupBar(SliderBar bar, Label readout) => levyGroupBars.Add(bar);

        internal void SetSiegeLeviesInOneGroup(int v) => azv._settings.SiegeLeviesInOneGroup = v;

        internal void KeepSiegeLevyGroupBar(SliderBar bar, Label readout) => levyGroupBars.Add(bar);

        /// <summary>
        /// The slider holds tenths, so 15 stores a priority of 1.5; archer and cavalry priorities
        /// scale the same way.
        /// </summary>
        internal void SetMenAtArmsPriority(int v) => azv._settings.MenAtArmsPriority = v / 10d;

        internal void SetArcherPriority(int v) => azv._settings.ArcherPriority = v / 10d;

        internal void SetCavalryPriority(int v) => azv._settings.CavalryPriority = v / 10d;

        /// <summary>
        /// The martial shown starts from 10 when the battle AI is RankSpacing and from 20
        /// otherwise, and CommanderTactics.MartialFor combines that base with the multiplier.
        /// </summary>
        internal string TacticsText(int v) => ScreenText.F(
            $"{v}x — plan at martial {CommanderTactics.MartialFor(azv._settings.BattleAi == BattleAiChoice.RankSpacing ? 10 : 20, v)}");

        internal void SetTacticsMultiplier(int v) => azv._settings.CommanderTacticsMultiplier = v;

        /// <summary>
        /// The slider position is cast straight to the enum, so positions must match the enum's
        /// underlying values; SetTroopLevel relies on the same rule.
        /// </summary>
        internal void SetStandInCommanderTactics(int v) =>
            azv._settings.StandInCommanderTactics = (CommanderTactics.StandInCommand)v;

        internal void SetTroopLevel(int v) => azv._settings.TroopLevel = (TroopLevelSource)v;

        internal void SetLevyInfantryPercent(int v) => azv._settings.LevyInfantryPercent = v;

        /// <summary>
        /// levyOrder maps a slider position to a levy strength; the last arm captions every value
        /// not named above it.
        /// </summary>
        internal string LevyStrengthText(int v) => levyOrder[v] switch
        {
            LevyStrength.Peasants => ScreenText.L("as CK3 says — peasants"),
            LevyStrength.RbmFollower => ScreenText.L("follow RBM — armed from 1050 when RBM is on"),
            LevyStrength.ByEra => ScreenText.L("by era — armed from 1050"),
            _ => ScreenText.L("always, 867 included"),
        };

        internal void SetLevyStrength(int v) => azv._settings.LevyStrength = levyOrder[v];

        internal string BattleAiText(int v) => aiOrder[v] switch
        {
            BattleAiStop.Bannerlord => ScreenText.L("Bannerlord AI"),
            BattleAiStop.JalleDex => ScreenText.L("JalleDex AI"),
            _ => ScreenText.L("RBM AI"),
        };

        /// <summary>
        /// aiOrder gives the stop at this position, and BattleAiStops.ChoiceAt turns that stop into
        /// the stored AI choice.
        /// </summary>
        internal void SetBattleAi(int v) => azv._settings.BattleAi = BattleAiStops.ChoiceAt(aiOrder[v]);

        /// <summary>
        /// The bar's grandparent is kept as the AI field, and SwitchesFor is subscribed so each
        /// move of the bar updates the dependent rows.
        /// </summary>
        internal void KeepBattleAiBar(SliderBar bar, Label readout)
        {
            aiField = bar.Parent?.Parent;
            bar.ValueChanged += SwitchesFor;
        }

        /// <summary>
        /// Each dependent row is null until its Keep… method has run, hence the checks; the fall
        /// back and cavalry return rows show for any AI with the new pieces, while rank depth and
        /// hold ranks show only for RankSpacing.
        /// </summary>
        internal void SwitchesFor(int v)
        {
            var a = BattleAiStops.ChoiceAt(aiOrder[v]);
            azv.RefreshJoustAiTraining(a);
            if (fallBack is not null)
            {
                fallBack.Visible = BattleAi.HasTheNewPieces(a);
            }
            if (cavalryReturn is not null)
            {
                cavalryReturn.Visible = BattleAi.HasTheNewPieces(a);
            }
            if (rankDepth is not null)
            {
                rankDepth.Visible = a == BattleAiChoice.RankSpacing;
            }
            if (holdRanks is not null)
            {
                holdRanks.Visible = a == BattleAiChoice.RankSpacing;
            }
            // stopShown is stored before refreshRbmLines runs so RbmLinesVisible reads this stop
            // rather than the previous one.
            stopShown = aiOrder[v];
            refreshRbmLines?.Invoke();
        }

        /// <summary>
        /// The restarts and combat lines show whenever the RBM stop is picked; the frame-rate line
        /// also needs the engine capacity rows shown, so it answers to both SwitchesFor and
        /// ShowEngineCapacity.
        /// </summary>
        internal void RbmLinesVisible()
        {
            var rbm = stopShown == BattleAiStop.Rbm;
            rbmRestarts.Visible = rbm;
            rbmCombat.Visible = rbm;
            rbmFrameRate.Visible = rbm && engineCapacityShown;
        }

        internal bool FallBackOnReinforcements() => azv._settings.FallBackOnReinforcements;

        internal void SetFallBackOnReinforcements(bool value) => azv._settings.FallBackOnReinforcements = value;

        /// <summary>
        /// Each step is five percent, so 4 stores 20.
        /// </summary>
        internal void SetCavalryReturnLoss(int v) => azv._settings.CavalryReturnLossPercent = v * 5;

        /// <summary>
        /// Keeps the bar's grandparent, the whole row, so SwitchesFor can hide it; the rank depth
        /// and extra garrison rows are kept the same way.
        /// </summary>
        internal void KeepCavalryReturnRow(SliderBar bar, Label readout) => cavalryReturn = bar.Parent?.Parent;

        internal void SetRankDepth(int v) => azv._settings.RankDepth = RankDepth.Choices[v];

        internal void KeepRankDepthRow(SliderBar bar, Label readout) => rankDepth = bar.Parent?.Parent;

        internal bool HoldRanksInTheFight() => azv._settings.HoldRanksInTheFight;

        internal void SetHoldRanksInTheFight(bool value) => azv._settings.HoldRanksInTheFight = value;

        internal string EquipmentText(int v) => equipmentStops[v] switch
        {
            DefensiveEquipmentStrength.None => ScreenText.L("Off"),
            DefensiveEquipmentStrength.VeryWeak => ScreenText.L("Very weak"),
            DefensiveEquipmentStrength.Weak => ScreenText.L("Weak"),
            DefensiveEquipmentStrength.Normal => ScreenText.L("Normal"),
            DefensiveEquipmentStrength.Strong => ScreenText.L("Strong"),
            DefensiveEquipmentStrength.VeryStrong => ScreenText.L("Very strong"),
            _ => ScreenText.L("Full"),
        };

        internal void SetDefensiveEquipment(int v) => azv._settings.DefensiveSiegeEquipment = equipmentStops[v];

        internal void SetGarrisonAmount(int v) => azv._settings.GarrisonAmount = v;

        /// <summary>
        /// Subscribes ShowExtraGarrison so the extra garrison row appears and disappears as the
        /// amount slider moves.
        /// </summary>
        internal void FollowGarrisonAmount(SliderBar bar, Label readout) => bar.ValueChanged += ShowExtraGarrison;

        /// <summary>
        /// The extra garrison row shows only for amounts above 1: 1 hides it, 2 shows it.
        /// </summary>
        internal void ShowExtraGarrison(int v)
        {
            if (extraGarrison is not null)
            {
                extraGarrison.Visible = v > 1;
            }
        }

        internal string ExtraGarrisonText(int v) => extraGarrisonOrder[v] switch
        {
            ExtraGarrisonMen.Peasants => ScreenText.L("peasants, any era"),
            ExtraGarrisonMen.PeasantsOrPreviousLevy => ScreenText.L("peasants, then the era before's levy"),
            _ => ScreenText.L("levy and bowmen"),
        };

        internal void SetExtraGarrisonMen(int v) => azv._settings.ExtraGarrisonMen = extraGarrisonOrder[v];

        internal void KeepExtraGarrisonRow(SliderBar bar, Label readout) => extraGarrison = bar.Parent?.Parent;

        internal void SetSiegeLevyInfantryPercent(int v) => azv._settings.SiegeLevyInfantryPercent = v;

        internal bool SallyOut() => azv._settings.DefensiveSiegeSallyOut;

        internal void SetSallyOut(bool value) => azv._settings.DefensiveSiegeSallyOut = value;

        /// <summary>
        /// Prowess sliders scale differently: position 3 stores 15 here, 150 for skill from
        /// prowess, and 30 for health from prowess and for the skill cap.
        /// </summary>
        internal void SetProwessStartingSkill(int v) => azv._settings.ProwessStartingSkill = v * 5;

        internal void SetProwessSkillFromProwess(int v) => azv._settings.ProwessSkillFromProwess = v * 50;

        internal void SetProwessHealthFromProwess(int v) => azv._settings.ProwessHealthFromProwess = v * 10;

        internal void SetProwessSkillCap(int v) => azv._settings.ProwessSkillCap = v * 10;

        internal void SetMountedChampions(int v) => azv._settings.MountedChampions = v;

        internal void KeepMountedChampionsBar(SliderBar bar, Label readout) => azv._mountedChampionsBar = bar;

        internal bool BoutRealWeapons() => azv._settings.BoutRealWeapons;

        internal void SetBoutRealWeapons(bool value) => azv._settings.BoutRealWeapons = value;

        internal bool KingsGuard() => azv._settings.KingsGuard;

        internal void SetKingsGuard(bool value) => azv._settings.KingsGuard = value;

        internal bool KingsGuardFollowsKing() => azv._settings.KingsGuardFollowsKing;

        internal void SetKingsGuardFollowsKing(bool value) => azv._settings.KingsGuardFollowsKing = value;

        internal void SetMountedKingsGuard(int v) => azv._settings.MountedKingsGuard = v;

        internal void KeepMountedKingsGuardBar(SliderBar bar, Label readout) => azv._mountedKingsGuardBar = bar;

        internal bool Bannermen() => azv._settings.Bannermen;

        internal void SetBannermen(bool value) => azv._settings.Bannermen = value;

        /// <summary>
        /// Shows or hides every row collected by the two Keep…PerBannerRow methods together.
        /// </summary>
        internal void ShowPerBanner(bool value)
        {
            foreach (var row in perBanner)
            {
                row.Visible = value;
            }
        }

        /// <summary>
        /// Each step is 50 men, so 4 stores 200; the men-at-arms setting scales the same way.
        /// </summary>
        internal void SetLevyMenPerBanner(int v) => azv._settings.LevyMenPerBanner = v * 50;

        internal void KeepLevyPerBannerRow(SliderBar bar, Label readout) => perBanner.Add(bar.Parent.Parent);

        internal void SetMenAtArmsMenPerBanner(int v) => azv._settings.MenAtArmsMenPerBanner = v * 50;

        internal void KeepMenAtArmsPerBannerRow(SliderBar bar, Label readout) => perBanner.Add(bar.Parent.Parent);

        internal bool SecondaryBanners() => azv._settings.SecondaryBanners;

        internal void SetSecondaryBanners(bool value) => azv._settings.SecondaryBanners = value;

        internal bool KingdomBanners() => azv._settings.KingdomBanners;

        internal void SetKingdomBanners(bool value) => azv._settings.KingdomBanners = value;

        internal bool VassalLevyBanners() => azv._settings.VassalLevyBanners;

        internal void SetVassalLevyBanners(bool value) => azv._settings.VassalLevyBanners = value;

        /// <summary>
        /// Every stop other than Off and Normal is captioned Extra.
        /// </summary>
        internal string ClothText(int v) => clothStops[v] switch
        {
            BannerClothDetailChoice.Off => ScreenText.L("Off"),
            BannerClothDetailChoice.Normal => ScreenText.L("Normal"),
            _ => ScreenText.L("Extra"),
        };

        internal void SetClothDetail(int v) => azv._settings.BannerClothDetail = clothStops[v];

        internal void SetSashimono(int v) => azv._settings.Sashimono = v;

        internal void SetCommanderSpeeches(int v) => azv._settings.CommanderSpeeches = speechModes[v];

        internal bool MedievalSpeeches() => azv._settings.MedievalSpeeches;

        internal void SetMedievalSpeeches(bool value) => azv._settings.MedievalSpeeches = value;

        internal bool Shogun2CommanderSpeeches() => azv._settings.Shogun2CommanderSpeeches;

        internal void SetShogun2CommanderSpeeches(bool value) => azv._settings.Shogun2CommanderSpeeches = value;

        internal bool Shogun2Advisor() => azv._settings.Shogun2Advisor;

        internal void SetShogun2Advisor(bool value) => azv._settings.Shogun2Advisor = value;

        /// <summary>
        /// Volume steps are ten percent, so 7 stores 70; the value is stored before the host is
        /// asked to queue an advisor volume update.
        /// </summary>
        internal void SetShogun2AdvisorVolume(int v)
        {
            azv._settings.Shogun2AdvisorVolumePercent = v * 10;
            azv._host.QueueShogun2AdvisorVolume();
        }

        internal void SetSpeechPositiveMartial(int v) => azv._settings.CommanderSpeechPositiveMartial = v;

        internal void SetSpeechMoralePercent(int v) => azv._settings.CommanderSpeechMoralePercent = v;

        internal void SetSpeechHealthPercent(int v) => azv._settings.CommanderSpeechHealthPercent = v;

        internal bool SpeechSergeants() => azv._settings.CommanderSpeechSergeants;

        internal void SetSpeechSergeants(bool value) => azv._settings.CommanderSpeechSergeants = value;

        internal bool BattleIntros() => azv._settings.BattleIntros;

        internal void SetBattleIntros(bool value) => azv._settings.BattleIntros = value;

        internal bool BattleIntroGameMusic() => azv._settings.BattleIntroGameMusic;

        internal void SetBattleIntroGameMusic(bool value) => azv._settings.BattleIntroGameMusic = value;

        internal bool RandomTimeOfDay() => azv._settings.RandomTimeOfDay;

        internal void SetRandomTimeOfDay(bool value) => azv._settings.RandomTimeOfDay = value;

        internal void ShowNight(bool value)
        {
            if (night is not null)
            {
                night.Visible = value;
            }
        }

        internal bool IncludeNight() => azv._settings.IncludeNight;

        internal void SetIncludeNight(bool value) => azv._settings.IncludeNight = value;

        internal void SetWeatherHarshness(int v) => azv._settings.WeatherHarshness = v;

        internal void SetRainFrequency(int v) => azv._settings.RainFrequency = v;

        internal bool SeasonalGround() => azv._settings.SeasonalGround;

        internal void SetSeasonalGround(bool value) => azv._settings.SeasonalGround = value;

        /// <summary>
        /// Turns a 0–1 chance into percent and returns the index of the nearest stop; the strict
        /// comparison keeps the earlier stop on a tie. With stops 0, 5, 10 and a chance of 0.07,
        /// target 7 picks index 1, since 2 beats 7 and 3 does not beat 2. With one stop or none it
        /// returns 0.
        /// </summary>
        internal int StopFor(double chance)
        {
            var target = chance * 100;
            var closest = 0;
            for (var i = 1; i < stops.Count; i++)
            {
                if (Math.Abs(stops[i] - target) < Math.Abs(stops[closest] - target))
                {
                    closest = i;
                }
            }
            return closest;
        }

        /// <summary>
        /// Hands Reading the stop, a setter that applies it as a fraction to a fate model, and
        /// ChampionFateModel.DeathChance to build the caption; the wound, maim and enemy captions
        /// are built the same way.
        /// </summary>
        internal string DeathText(int v) =>
            azv.Reading(stops[v], f => f.DeathChance = stops[v] / 100d, ChampionFateModel.DeathChance);

        /// <summary>
        /// Stops are percents, so a stop of 25 sets a 0.25 death chance on the window's fate
        /// settings.
        /// </summary>
        internal void SetDeath(int v) => azv.Fate().DeathChance = stops[v] / 100d;

        internal string WoundText(int v) =>
            azv.Reading(stops[v], f => f.WoundChance = stops[v] / 100d, ChampionFateModel.WoundChance);

        internal void SetWound(int v) => azv.Fate().WoundChance = stops[v] / 100d;

        internal string MaimText(int v) =>
            azv.Reading(stops[v], f => f.MaimChance = stops[v] / 100d, ChampionFateModel.MaimChance);

        internal void SetMaim(int v) => azv.Fate().MaimChance = stops[v] / 100d;

        internal string EnemyDeathText(int v) =>
            azv.Reading(stops[v], f => f.DeathChance = stops[v] / 100d, ChampionFateModel.DeathChance);

        internal void SetEnemyDeath(int v) => azv.Fate().EnemyDeathChance = stops[v] / 100d;

        internal string EnemyWoundText(int v) =>
            azv.Reading(stops[v], f => f.WoundChance = stops[v] / 100d, ChampionFateModel.WoundChance);

        internal void SetEnemyWound(int v) => azv.Fate().EnemyWoundChance = stops[v] / 100d;

        internal string EnemyMaimText(int v) =>
            azv.Reading(stops[v], f => f.MaimChance = stops[v] / 100d, ChampionFateModel.MaimChance);

        internal void SetEnemyMaim(int v) => azv.Fate().EnemyMaimChance = stops[v] / 100d;

        internal bool ChampionsCanDie() => azv._settings.ChampionsCanDie;

        internal void SetChampionsCanDie(bool value) => azv._settings.ChampionsCanDie = value;

        internal bool PlayerCanDie() => azv._settings.PlayerCanDie;

        internal void SetPlayerCanDie(bool value) => azv._settings.PlayerCanDie = value;

        internal bool PlayerOnlyDiesWounded() => azv.Fate().PlayerOnlyDiesWounded;

        internal void SetPlayerOnlyDiesWounded(bool value) => azv.Fate().PlayerOnlyDiesWounded = value;

        internal bool ProwessProtects() => azv.Fate().ProwessProtects;

        /// <summary>
        /// The flag is stored first, then the six delegates for the death, wound and maim rows of
        /// both sides are called, so each one sees the new value when it runs.
        /// </summary>
        internal void SetProwessProtects(bool value)
        {
            azv.Fate().ProwessProtects = value;
            death();
            wound();
            maim();
            enemyDeath();
            enemyWound();
            enemyMaim();
        }

        internal bool DecapitationIsCertainDeath() => azv._settings.DecapitationIsCertainDeath;

        internal void SetDecapitationIsCertainDeath(bool value) => azv._settings.DecapitationIsCertainDeath = value;

        /// <summary>
        /// Each step is five, so 6 stores 30.
        /// </summary>
        internal void SetSiegeKeepCaptureChance(int v) => azv._settings.SiegeKeepCaptureChance = v * 5;

        internal bool ConfirmBeforeStaging() => azv._settings.ConfirmBeforeStaging;

        internal void SetConfirmBeforeStaging(bool value) => azv._settings.ConfirmBeforeStaging = value;

        internal bool ConfirmBeforeWriting() => azv._settings.ConfirmBeforeWriting;

        internal void SetConfirmBeforeWriting(bool value) => azv._settings.ConfirmBeforeWriting = value;
    }

    private sealed partial class PageSpacing
    {
        /// <summary>
        /// Each entry pairs a control with two Padding values.
        /// </summary>
        public List<(Control, Padding, Padding)> spaces;
        public MainWindow window;
        public FlowLayoutPanel column;
        public bool settling;
        public Panel page;
    }
}
