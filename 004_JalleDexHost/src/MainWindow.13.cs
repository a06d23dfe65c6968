/*
 * Builds the battle settings page by creating columns with NextColumn or Below, giving each a
 * Section heading and filling it through Add and AddSlider helpers, each bound to a getter and
 * setter on _settings. The rows are collected in the list also held in _battleSettingsRows, and at
 * the end they are either handed to BuildBattleSettingsSpread or laid out by InRows into the
 * returned page. Many fields (cpuRelief, largeBattle, fallBack, holdRanks, night, refreshRbmLines
 * and others) are set here so that change handlers can later toggle visibility or refresh labels.
 * Several are set to null before the controls that read them exist and are assigned further down,
 * so the order of these steps matters. _buildingBattleSettings and _wrap are changed for the
 * length of the build and restored just before the page is returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using DialogResult = System.Windows.Forms.DialogResult;
using Panel = System.Windows.Forms.Panel;
using Size = System.Drawing.Size;

namespace JalleDex.Host
{
	internal sealed partial class MainWindow
	{
		/// <summary>
		/// Returns a fresh page each call, resetting the per-page fields it owns, so a rebuild
		/// starts from the current settings rather than from controls left over from an earlier
		/// page.
		/// </summary>
		private Panel BuildBattleSettings()
		{
			Panel page = Page();
			// Stays true for the whole build and is cleared just before the return, so anything
			// that reads it while these controls are being created sees true.
			_buildingBattleSettings = true;
			// The gap between columns is 24 logical pixels scaled by Px, so it grows with the
			// display scale.
			int gap = (int)Px(24);
			bool twoColumns = ContentWidth >= TwoColumns;
			// When the page is split over two pages, Fit picks the column count and width from
			// BattleSettingsContentWidth, the gap and the scale. Otherwise there are two columns
			// once ContentWidth reaches TwoColumns, each (ContentWidth - gap) / 2 wide, so 1000
			// with a gap of 24 gives two columns of 488; narrower content gets one full-width
			// column.
			var columns = _settings.SplitBattleSettingsOverTwoPages
				? BattleSettingsColumns.Fit(BattleSettingsContentWidth, gap, _scale)
				: new BattleSettingsColumns(twoColumns ? 2 : 1,
					twoColumns ? (ContentWidth - gap) / 2 : ContentWidth);
			// Only a two-column layout counts as spread; the final layout step receives this flag.
			bool spread = columns.Count == 2;
			// Field text wraps at the column's field width while the page is built; the width goes
			// back to ContentWidth at the end.
			_wrap = columns.FieldWidth;

			// Each row keeps a pair value and the controls for its left and right sides; the same
			// list is kept in _battleSettingsRows and passed to the layout step at the end.
			var rows = _battleSettingsRows = new List<(int Pair, List<Control> Left, List<Control> Right)>();
			SpaceNextRow(0f);

			// cpuRelief is a nested block that ends up inside flowCol, while largeBattle is a
			// column of its own; all three engine-capacity parts take their visibility from
			// EngineCapacityEnabled.
			var flowCol = NextColumn();
			cpuRelief = Block();
			largeBattle = NextColumn();
			cpuRelief.Visible = _settings.EngineCapacityEnabled;
			largeBattle.Visible = _settings.EngineCapacityEnabled;
			Section(flowCol, ScreenText.L("LARGE BATTLE ENGINE CAPACITY"), 22);
			// Holds the slot slider and its readout together, so the whole group can be hidden
			// while engine capacity is off.
			engineSlots = new BookFlowLayoutPanel
			{
				FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = PanelFace,
				Margin = Padding.Empty, Visible = _settings.EngineCapacityEnabled
			};
			// These per-page collections and references are cleared on every build.
			// refreshRbmLines stays null until the battle AI warnings exist further down.
			largeBattleRows = new List<Action>();
			levyGroupBars = new List<SliderBar>();
			mostMenBar = null;
			engineCapacityShown = _settings.EngineCapacityEnabled;
			refreshRbmLines = null;
			// The last argument is passed as an extra action for the new value, next to the
			// setter, as the bannermen and time-of-day switches below also do.
			Add(flowCol, ScreenText.L("Engine capacity (restart Bannerlord)"),
				() => _settings.EngineCapacityEnabled,
				value => SetEngineCapacity(value),
				ScreenText.L("Expands capacity for larger battles; restart Bannerlord to apply."),
				ShowEngineCapacity);
			// The starting stop is the saved capacity divided by 2040 with the remainder dropped,
			// then clamped to 1–6. For example 8160 gives stop 4, and 20000 gives 9, which is
			// clamped to 6.
			AddSlider(engineSlots, ScreenText.L("Engine slots for next Bannerlord start — men and horses"), 1, 8,
				Math.Clamp(_settings.EngineAgentCapacity / 2040, 1, 6),
				step => BattleCapacity.SlotLabel(step),
				value =>
				{
					// Each stop stands for 2040 agents, so stop 3 stores 6120.
					int newCapacity = value * 2040;
					// Returns early when the value is unchanged, so OnChanged does not run for a
					// stop that leaves capacity as it was.
					if (_settings.EngineAgentCapacity == newCapacity) return;
					_settings.EngineAgentCapacity = newCapacity;
					OnChanged();
				},
				ScreenText.L("Shared capacity for soldiers and horses at the next start."),
				null, 6);
			// The readout is created with empty text and is added under the slider inside
			// engineSlots; its text has to be set later.
			_battleCapacityReadout = Body("", Faded);
			engineSlots.Controls.Add(_battleCapacityReadout);
			flowCol.Controls.Add(engineSlots);

			Section(cpuRelief, ScreenText.L("LARGE BATTLE CPU PERFORMANCE"), 22);
			Add(cpuRelief, ScreenText.L("CPU relief (restart Bannerlord)"),
				() => _settings.CpuRelief,
				value =>
				{
					_settings.CpuRelief = value;
					// Turning CPU relief on or off also runs ConfirmLaunchMembers, unlike the
					// plain switches, which only store their value.
					ConfirmLaunchMembers();
				},
				ScreenText.L("Reduces supported battle CPU work; needs expanded slots and a restart."));
			var cpuDetails = Block();
			// Copied to an array so that each bar stop indexes one choice; stop 0 is the first
			// entry in SoundChannelChoices.
			soundChannelChoices = BattlePerformanceOptions.SoundChannelChoices.ToArray();
			AddSlider(cpuDetails, ScreenText.L("Sound channels in large battles"), 0, soundChannelChoices.Length - 1,
				SoundChannelStop(),
				stop => SoundChannelLabel(stop),
				value => _settings.SoundChannelLimit =
					BattlePerformanceOptions.ClampedSoundChannelLimit(soundChannelChoices[value]),
				ScreenText.L("Limits simultaneous sounds when lighter graphics are on."),
				(bar, label) => label.Text = SoundChannelLabel(bar.Value));
			cpuRelief.Controls.Add(cpuDetails);
			flowCol.Controls.Add(cpuRelief);

			Section(largeBattle, ScreenText.L("LARGE BATTLE PERFORMANCE"), 22);
			largeBattle.Controls.Add(Body(ScreenText.L("Graphics changes apply during battles of 2,000 soldiers or more, then your settings return."), Faded));
			LargeBattleSwitch(ScreenText.L("Lighter plants and shorter-lived blood marks (restart Bannerlord)"),
				() => _settings.BattleSceneryProfile,
				value => _settings.BattleSceneryProfile = value,
				ScreenText.L("Reduces plants and blood marks; restart Bannerlord to apply."));
			LargeBattleSwitch(ScreenText.L("Use lighter graphics in large battles"),
				() => _settings.LargeBattlePerformanceGraphics,
				value => _settings.LargeBattlePerformanceGraphics = value,
				ScreenText.L("Temporarily lowers graphics for large battles."));
			LargeBattleSwitch(ScreenText.L("Clear loose horses away from you"),
				() => _settings.ClearLooseHorses,
				value => _settings.ClearLooseHorses = value,
				ScreenText.L("Clears riderless horses away from you to reduce battle load."));
			LargeBattleSwitch(ScreenText.L("Reduce distant soldier detail"),
				() => _settings.ReducedDistantSoldierDetail,
				value => _settings.ReducedDistantSoldierDetail = value,
				ScreenText.L("Reduces detail on distant soldiers."));
			// These four values are the only animation intervals the bar offers; the bar's stop
			// indexes this array, and the stored value is clamped by BattlePerformanceOptions.
			animationIntervals = new[] { 100, 200, 350, 500 };
			AddSlider(largeBattle, ScreenText.L("Far-away animation detail"), 0, animationIntervals.Length - 1,
				AnimationIntervalStop(),
				stop => BattlePerformanceOptions.DistantAnimationGapLabel(animationIntervals[stop]),
				value => _settings.DistantAnimationInterval =
					BattlePerformanceOptions.ClampedDistantAnimationInterval(animationIntervals[value]),
				ScreenText.L("Trades distant animation smoothness for lower CPU work."),
				(bar, label) => label.Text = BattlePerformanceOptions.DistantAnimationGapLabel(
					animationIntervals[bar.Value]));
			LargeBattleSwitch(ScreenText.L("Settle distant fallen bodies sooner"),
				() => _settings.QuickerDownedSettling,
				value => _settings.QuickerDownedSettling = value,
				ScreenText.L("Stops distant fallen bodies moving sooner to ease physics work."));
			// The order of this array is the order of the bar's stops, from the game default at
			// stop 0 to keeping bodies for the whole battle.
			corpseChoices = new[]
			{
				CorpseRetentionMode.GameDefault,
				CorpseRetentionMode.ClearAfterReinforcements,
				CorpseRetentionMode.KeepThroughoutBattle
			};
			AddSlider(largeBattle, ScreenText.L("Bodies on the field"), 0, corpseChoices.Length - 1,
				CorpseStop(),
				stop => CorpseLabel(corpseChoices[stop]),
				value => _settings.CorpseRetention = corpseChoices[value],
				ScreenText.L("Chooses how long fallen bodies remain on the field."),
				(bar, label) => label.Text = CorpseLabel(corpseChoices[bar.Value]));
			LargeBattleSwitch(ScreenText.L("Record battle frame rate and timings"),
				() => _settings.RecordFrameRate,
				value => _settings.RecordFrameRate = value,
				ScreenText.L("Records frame rate and timings for comparison and diagnosis."));
			// Unlike the zero spacing used elsewhere, 28 is passed to SpaceNextRow here, before
			// the second column starts.
			SpaceNextRow(28f);
			var columnTwo = NextColumn();
			Section(columnTwo, ScreenText.L("HOW BIG A BATTLE IS"), 22);
			// The ratio is saved as a fraction and shown in whole percent, so 0.75 appears as stop
			// 75; the bar runs from 25 to 200.
			AddSlider(columnTwo, ScreenText.L("Total army size"), 25, 200, (int)Math.Round(_settings.BattleSizeRatio * 100),
				p => BattleSize.Percent(p / 100.0) + "%",
				value => _settings.BattleSizeRatio = value / 100.0,
				ScreenText.L("Scales JalleDex's ratio of the CK3 fight, never more than CK3 says."));
			// The top stop of 10000 is shown as "As in CK3" rather than a number, both when the
			// bar is built and when its label is refreshed.
			AddSlider(columnTwo, ScreenText.L("Most men one side may bring"), 500, 10000,
				_settings.MaxTroopsPerSide,
				v => v >= 10000 ? ScreenText.L("As in CK3") : v.ToString("N0", Culture),
				v => _settings.MaxTroopsPerSide = v,
				ScreenText.L("Caps each side's whole roster, including reinforcements."),
				(bar, label) => label.Text = bar.Value >= 10000 ? ScreenText.L("As in CK3") : bar.Value.ToString("N0", Culture));
			// The capacity limits are read once and kept in a field, so the field and siege bars
			// get their maxima from the same snapshot.
			_battleCapacityLimits = CurrentBattleCapacity;
			AddSlider(columnTwo, ScreenText.L("Soldiers on the field at once"), 200, _battleCapacityLimits.FieldMaximum, _settings.SoldiersOnField,
				v => v.ToString("N0", Culture),
				v => _settings.SoldiersOnField = v,
				ScreenText.L("Combined field-battle limit; the rest wait as reinforcements."),
				(bar, label) => label.Text = bar.Value.ToString("N0", Culture));
			AddSlider(columnTwo, ScreenText.L("Soldiers at a siege at once"), 200, _battleCapacityLimits.SiegeMaximum,
				_settings.SiegeSoldiersOnField,
				v => v.ToString("N0", Culture),
				v => _settings.SiegeSoldiersOnField = v,
				ScreenText.L("Combined siege limit, separate from field battles."),
				(bar, label) => label.Text = bar.Value.ToString("N0", Culture));
			// Runs only after both capacity bars exist, so whatever it refreshes can already see
			// them.
			RefreshBattleCapacity();
			// The largest group offered depends on whether engine capacity is on, and the starting
			// value comes from ForBattle for the same reason. The setter stores any value at or
			// above LevyGroups.Maximum as Maximum itself.
			AddSlider(columnTwo, ScreenText.L("Levies in one group at deployment"), 100,
				LevyGroups.MostPerGroup(_settings.EngineCapacityEnabled),
				LevyGroups.ForBattle(_settings.LeviesInOneGroup, _settings.EngineCapacityEnabled),
				v => AsBaseline(LevyGroups.ReadoutFor(v)),
				v => _settings.LeviesInOneGroup = v >= LevyGroups.Maximum ? LevyGroups.Maximum : v,
				ScreenText.L("Splits deployed levies into even groups no larger than this."),
				(bar, label) => label.Text = AsBaseline(LevyGroups.ReadoutFor(bar.Value)));
			AddSlider(columnTwo, ScreenText.L("Levies in one group at siege deployment"), 100,
				LevyGroups.MostPerGroup(_settings.EngineCapacityEnabled),
				LevyGroups.ForBattle(_settings.SiegeLeviesInOneGroup, _settings.EngineCapacityEnabled),
				v => AsBaseline(LevyGroups.ReadoutFor(v)),
				v => _settings.SiegeLeviesInOneGroup = v >= LevyGroups.Maximum ? LevyGroups.Maximum : v,
				ScreenText.L("Sets the largest levy group deployed for a siege."),
				(bar, label) => label.Text = AsBaseline(LevyGroups.ReadoutFor(bar.Value)));
			// Priorities are saved as fractions and the bar works in tenths, so a saved 1.5 starts
			// at stop 15; the bar's lowest stop is HtLeft and its highest is 60.
			AddSlider(columnTwo, ScreenText.L("Men-at-arms on the field"), HtLeft, 60,
				(int)Math.Round(_settings.MenAtArmsPriority * 10),
				v => BattleSize.Percent(v / 10.0) + "%",
				v => _settings.MenAtArmsPriority = v / 10.0,
				ScreenText.L("Favours heavy infantry and pikemen when reducing the roster."));
			AddSlider(columnTwo, ScreenText.L("Archers on the field"), HtLeft, 60,
				(int)Math.Round(_settings.ArcherPriority * 10),
				v => BattleSize.Percent(v / 10.0) + "%",
				v => _settings.ArcherPriority = v / 10.0,
				ScreenText.L("Favours bowmen and crossbowmen when reducing the roster."));
			AddSlider(columnTwo, ScreenText.L("Cavalry on the field"), HtLeft, 60,
				(int)Math.Round(_settings.CavalryPriority * 10),
				v => BattleSize.Percent(v / 10.0) + "%",
				v => _settings.CavalryPriority = v / 10.0,
				ScreenText.L("Favours mounted troops, including horse archers, in the roster."));
			// The bar runs from 1 up to the largest multiplier CommanderTactics allows, and the
			// value is stored without change.
			AddSlider(columnTwo, ScreenText.L("What a commander's martial is worth"), 1,
				CommanderTactics.MaximumMultiplier,
				_settings.CommanderTacticsMultiplier,
				v => CommanderTactics.LabelFor(v),
				v => _settings.CommanderTacticsMultiplier = v,
				ScreenText.L("Converts Martial to Tactics, unlocking more battle plans."));
			// The bar has two stops, cast straight to and from CommanderTactics.StandInCommand.
			AddSlider(columnTwo, ScreenText.L("An army CK3 gave no commander"), 0, 1,
				(int)_settings.StandInCommanderTactics,
				v => BattlePerformanceOptions.StandInLabelFor((CommanderTactics.StandInCommand)v),
				v => _settings.StandInCommanderTactics = (CommanderTactics.StandInCommand)v,
				ScreenText.L("Chooses how armies without a commander begin their battle."));
			// Stops 0–2 map directly onto TroopLevelSource values.
			AddSlider(columnTwo, ScreenText.L("How good your troops are"), 0, 2,
				(int)_settings.TroopLevel,
				v => ((TroopLevelSource)v).Label(),
				v => _settings.TroopLevel = (TroopLevelSource)v,
				ScreenText.L("Chooses lowest, troop-based or campaign-year troop tiers."));
			// The saved percentage is clamped by LevyMix before it is shown, so an out-of-range
			// saved value still gives the bar a valid starting stop.
			AddSlider(columnTwo, ScreenText.L("Levy infantry and bowmen"), 50, 100,
				LevyMix.Clamp(_settings.LevyInfantryPercent),
				value => $"{value}%",
				value => _settings.LevyInfantryPercent = value,
				ScreenText.L("Gives part of every levy bows in a field battle."));
			// The array's order is the order of the bar's stops. A saved strength that is not in
			// the array makes IndexOf return -1, which Math.Max turns into stop 0, Peasants.
			levyOrder = new[] { LevyStrength.Peasants, LevyStrength.RbmFollower, LevyStrength.ByEra, LevyStrength.Always };
			int levyStop = Math.Max(0, Array.IndexOf(levyOrder, _settings.LevyStrength));
			AddSlider(columnTwo, ScreenText.L("How well armed the levies are"), 0, levyOrder.Length - 1, levyStop,
				stop => levyOrder[stop].Label(),
				stop => _settings.LevyStrength = levyOrder[stop],
				ScreenText.L("Chooses when levies receive better equipment."));
			// The King's arms block is only added outside _shogunsBook; it goes below column two,
			// so the tournaments column placed below column two later sits under it.
			if (!_shogunsBook) AddKingsArms(Below(columnTwo));

			var columnThree = NextColumn();
			Section(columnThree, ScreenText.L("BATTLE AI"), 22);
			// The AI handler reads these references. fallBack and holdRanks are used there without
			// a null check, so they must be assigned further down before the user can move the
			// bar, while cavalryReturn and rankDepth are checked for null.
			fallBack = null;
			cavalryReturn = null;
			rankDepth = null;
			holdRanks = null;
			aiOrder = BattleAiStops.InOrder;
			// stopShown holds the stop the AI bar currently shows, taken from the saved setting at
			// first and updated on each change; the label and the RBM crossing checks both compare
			// against it.
			stopShown = BattleAiStops.Of(_settings.BattleAi);
			aiField = null;
			// A saved choice whose stop is missing from the order makes IndexOf return -1, which
			// Math.Max turns into stop 0.
			AddSlider(columnThree, ScreenText.L("Battle and siege AI"), 0,
				aiOrder.Count - 1,
				Math.Max(0, aiOrder.ToList().IndexOf(stopShown)),
				stop => aiOrder[stop].Label(),
				value =>
				{
					BattleAiStop picked = aiOrder[value];
					// From what the bar was SHOWING — a bar drags through
					// stops without firing, and reading the saved setting
					// then lost a change from an RBM click to its neighbour.
					bool leavingRbm = stopShown == BattleAiStop.Rbm;
					bool enteringRbm = picked == BattleAiStop.Rbm;
					stopShown = picked;
					BattleAiChoice chosen = BattleAiStops.ChoiceAt(picked);
					// Checked on every change rather than once, so the branch below follows the
					// current installation.
					bool editionRbm = BannerlordGamePaths.UnderRbm();
					// Only a change into or out of RBM takes the longer path; moves between the
					// other stops just store the choice.
					if (leavingRbm || enteringRbm)
					{
						if (editionRbm)
						{
							// Under RBM the choice is stored, the restart warning is shown, and at
							// most one clash note is queued: only while runtime patches are
							// counted and none is pending yet. The note is "Battle AI" when
							// leaving RBM and "Bannerlord's RBM" when entering it.
							_settings.BattleAi = chosen;
							rbmRestarts.Visible = true;
							if (runtimePatches.Values.Sum() > 0 && rbmClashPending.Count == 0)
								rbmClashPending.Add(leavingRbm ? "Battle AI" : "Bannerlord's RBM");
							// These flags and timers drive the tracking of startup errors, reset
							// prompts and runtime-patch crashes. Clearing them, along with
							// launching and the battle HUD, makes that tracking start over for the
							// next start.
							startupErrorsReported = false;
							rbmResetQuitPrompted = false;
							rbmResetNextOpenSince = DateTime.MinValue;
							startupErrorStabilizedSince = DateTime.MinValue;
							startupErrorStabilized = false;
							runtimePatchClosedSince = DateTime.MinValue;
							runtimePatchCrashReported = false;
							startupErrorSeenSince = DateTime.MinValue;
							launching = false;
							BattleHud.Reset();
						}
						else
						{
							// Outside RBM, picking RBM also switches the engine to CK3. The choice
							// is kept in previousBattleAi as well as in the settings before
							// ConfirmLaunchMembers runs.
							if (enteringRbm) _settings.Engine = BattleEngine.Ck3;
							previousBattleAi = chosen;
							_settings.BattleAi = chosen;
							ConfirmLaunchMembers();
						}
						// RefreshEngine is called only after a crossing and only when the engine
						// control exists.
						if (engine != null) RefreshEngine();
					}
					else
					{
						_settings.BattleAi = chosen;
					}
					// Called without a null check, which relies on refreshRbmLines being assigned
					// once the warning lines below are built, before any change can fire.
					refreshRbmLines();
					// Fall back and cavalry return show only for choices with the new pieces,
					// while rank depth and hold ranks show only under RBM.
					fallBack.Visible = BattleAi.HasTheNewPieces(_settings.BattleAi);
					if (cavalryReturn != null) cavalryReturn.Visible = BattleAi.HasTheNewPieces(_settings.BattleAi);
					if (rankDepth != null) rankDepth.Visible = _settings.BattleAi == BattleAiChoice.Rbm;
					holdRanks.Visible = _settings.BattleAi == BattleAiChoice.Rbm;
				},
				ScreenText.L("Chooses whose AI controls field battles and sieges."),
				(bar, label) =>
				{
					var stop = aiOrder[bar.Value];
					// While the bar is on a stop other than the one last applied, the label gets
					// the RBM badge in front of the stop's name, which marks that the stop is not
					// yet in effect.
					label.Text = stop == stopShown ? stop.Label() : RbmBadge() + stop.Label();
				});
			// The warnings go into aiField when one has been set, and into the AI column
			// otherwise.
			rbmRestarts = BattleAiWarning(aiField ?? columnThree,
				ScreenText.L("Swapping to or from RBM restarts Bannerlord at the next fight."), Faded);
			rbmCombat = BattleAiWarning(aiField ?? columnThree,
				ScreenText.L("Under RBM AI, JalleDex AI's spear rules and horse charges stay off. Friendly fire, cut-through, head cuts and the battle sounds still apply."),
				Bad);
			rbmFrameRate = BattleAiWarning(aiField ?? columnThree,
				ScreenText.L("RBM's AI and combat rules cost frame rate in large battles."), Bad);
			// Assigned once the three warning lines exist and then run once, so their first
			// visibility matches the saved choice before any change fires.
			refreshRbmLines = RefreshRbmLines;
			refreshRbmLines();
			fallBack = Add(columnThree, ScreenText.L("Fall back on reinforcements"),
				() => _settings.FallBackOnReinforcements,
				value => _settings.FallBackOnReinforcements = value,
				ScreenText.L("Lets a losing army leave its fight and form up on its reinforcements."));
			// fallBack was null while the AI bar was built, so its first visibility is set here
			// from the same rule the handler uses.
			fallBack.Visible = BattleAi.HasTheNewPieces(_settings.BattleAi);
			// The bar runs from stop 6 to 20, and each stop is 5 percent, so 30 to 100 percent.
			// The saved percentage is clamped and then divided by 5 with the remainder dropped, so
			// 37 starts at stop 7 if the clamp leaves it unchanged.
			AddSlider(columnThree, ScreenText.L("Cavalry return behind the line at"),
				6,
				20,
				CavalryReturn.Clamp(_settings.CavalryReturnLossPercent) / 5,
				stop => CavalryReturn.LabelFor(stop * 5),
				stop => _settings.CavalryReturnLossPercent = stop * 5,
				ScreenText.L("A cavalry unit this far down leaves the fight; you can still order it in."),
				(bar, label) => label.Text = CavalryReturn.LabelFor(bar.Value * 5));
			if (cavalryReturn != null) cavalryReturn.Visible = BattleAi.HasTheNewPieces(_settings.BattleAi);
			// RankDepth.IndexOf gives the starting stop from the saved depth, and each stop reads
			// and writes RankDepth.Choices at the same index.
			AddSlider(columnThree, ScreenText.L("Rank depth"), 0, RankDepth.Choices.Length - 1,
				RankDepth.IndexOf(_settings.RankDepth),
				stop => RankDepth.Label(RankDepth.Choices[stop]),
				stop => _settings.RankDepth = RankDepth.Choices[stop],
				ScreenText.L("The deepest a block of the line fights; off lets every man go for the fight."),
				(bar, label) => label.Text = RankDepth.Label(RankDepth.Choices[bar.Value]));
			if (rankDepth != null) rankDepth.Visible = _settings.BattleAi == BattleAiChoice.Rbm;
			// Assigned here so the AI handler can toggle it; its first visibility is set from the
			// saved choice just after.
			holdRanks = Add(columnThree, ScreenText.L("Hold ranks in the fight"),
				() => _settings.HoldRanksInTheFight,
				value => _settings.HoldRanksInTheFight = value,
				ScreenText.L("The men behind a block's front keep their places; off, every man goes for the fight once the lines meet."));
			holdRanks.Visible = _settings.BattleAi == BattleAiChoice.Rbm;

			var columnFour = NextColumn();
			Section(columnFour, ScreenText.L("SIEGES"), 22);
			// The order of this array is the order of the bar's stops. A saved strength that is
			// not listed starts the bar at stop 0, None.
			equipmentStops = new[]
			{
				DefensiveEquipmentStrength.None,
				DefensiveEquipmentStrength.VeryWeak,
				DefensiveEquipmentStrength.Weak,
				DefensiveEquipmentStrength.Normal,
				DefensiveEquipmentStrength.Strong,
				DefensiveEquipmentStrength.VeryStrong,
				DefensiveEquipmentStrength.Full
			};
			AddSlider(columnFour, ScreenText.L("Defensive Siege Equipment Strength"), 0,
				equipmentStops.Length - 1,
				Math.Max(0, Array.IndexOf(equipmentStops, _settings.DefensiveSiegeEquipment)),
				stop => equipmentStops[stop].Label(),
				stop => _settings.DefensiveSiegeEquipment = equipmentStops[stop],
				ScreenText.L("Sets the engines on a castle's walls, by its fort level and the year."));
			// Cleared before the garrison bars and then checked for null, so its visibility is
			// only set when something has assigned it.
			extraGarrison = null;
			// The bar offers 1 to 4 times the garrison, and the saved amount is clamped by
			// GarrisonSize first.
			AddSlider(columnFour, ScreenText.L("Defensive garrison amount"), 1, 4,
				GarrisonSize.Clamp(_settings.GarrisonAmount),
				value => GarrisonSize.Label(value),
				value => _settings.GarrisonAmount = value,
				ScreenText.L("Fields every garrison this many times over; CK3's loses the same share of its men."),
				(bar, label) => label.Text = GarrisonSize.Label(bar.Value));
			// The three kinds of extra men in the order of the bar's stops; a saved value that is
			// not listed starts the bar at stop 0.
			extraGarrisonOrder = new[] { ExtraGarrisonMen.Peasants, ExtraGarrisonMen.PeasantsOrPreviousLevy, ExtraGarrisonMen.LevyAndBowmen };
			AddSlider(columnFour, ScreenText.L("Extra garrison men"), 0, extraGarrisonOrder.Length - 1,
				Math.Max(0, Array.IndexOf(extraGarrisonOrder, _settings.ExtraGarrisonMen)),
				stop => extraGarrisonOrder[stop].Label(),
				stop => _settings.ExtraGarrisonMen = extraGarrisonOrder[stop],
				ScreenText.L("Chooses who the extra men on the walls are."),
				(bar, label) => label.Text = extraGarrisonOrder[bar.Value].Label());
			// Extra garrison men only matter once the garrison is more than one times its size.
			if (extraGarrison != null) extraGarrison.Visible = _settings.GarrisonAmount > 1;
			AddSlider(columnFour, ScreenText.L("Levy infantry and bowmen"), 50, 100,
				LevyMix.Clamp(_settings.SiegeLevyInfantryPercent),
				value => $"{value}%",
				value => _settings.SiegeLevyInfantryPercent = value,
				ScreenText.L("Gives part of every levy bows in a siege, on both sides."));
			Add(columnFour, ScreenText.L("Defensive Siege sallies out into field battle"),
				() => _settings.DefensiveSiegeSallyOut,
				value => _settings.DefensiveSiegeSallyOut = value,
				ScreenText.L("A siege held against you is fought in the field, on the holding's own ground."));
			var columnFive = NextColumn();
			BuildPlayerDamageSlider(columnFive);

			var columnSix = NextColumn();
			Section(columnSix, ScreenText.L("PROWESS"), 22);
			// The bar works in steps of 5 skill, so its stops 0–40 cover 0–200; a saved 37 starts
			// at stop 7.
			AddSlider(columnSix, ScreenText.L("Starting skill"), 0, 40, _settings.ProwessStartingSkill / 5,
				v => (v * 5).ToString(Culture),
				v => _settings.ProwessStartingSkill = v * 5,
				ScreenText.L("Named characters' melee skill before the prowess bonus."));
			// Each stop stores 50 units and is shown as stop / 20 in percent, so stop 20 stores
			// 1000 and reads 100%.
			AddSlider(columnSix, ScreenText.L("Skill from prowess"), 0, 40, _settings.ProwessSkillFromProwess / 50,
				v => BattleSize.Percent(v / 20.0),
				v => _settings.ProwessSkillFromProwess = v * 50,
				ScreenText.L("Scales the combat skill named characters gain from prowess."));
			// Each stop stores HtLeft units, and the saved value is divided by HtLeft with the
			// remainder dropped to find the starting stop; the label is shown as stop / 20 in
			// percent.
			AddSlider(columnSix, ScreenText.L("Health from prowess"), 0, 40, _settings.ProwessHealthFromProwess / HtLeft,
				v => BattleSize.Percent(v / 20.0),
				v => _settings.ProwessHealthFromProwess = v * HtLeft,
				ScreenText.L("Scales the health named characters gain from prowess."));
			AddSlider(columnSix, ScreenText.L("Skill cap"), HtLeft, 50, _settings.ProwessSkillCap / HtLeft,
				v => (v * HtLeft).ToString(Culture),
				v => _settings.ProwessSkillCap = v * HtLeft,
				ScreenText.L("Limits named characters' combat skill from prowess."));
			// Stop 51 is shown as "All" rather than a prowess number, both at build time and on
			// refresh.
			AddSlider(columnSix, ScreenText.L("Mounted Champions"), 0, 51, _settings.MountedChampions,
				v => v >= 51 ? ScreenText.L("All") : v.ToString(Culture),
				v => _settings.MountedChampions = v,
				ScreenText.L("Commanders and champions below this prowess fight on foot."),
				(bar, label) => label.Text = bar.Value >= 51 ? ScreenText.L("All") : bar.Value.ToString(Culture));

			// Outside _shogunsBook the late cultures switch goes under column five. Inside it the
			// Shokuho ground always does, and the Sengoku cultures switch is added only once the
			// Shogunate edition has been chosen.
			if (!_shogunsBook) AddLateCulturesSwitch(Below(columnFive));
			if (_shogunsBook)
			{
				AddShokuhoGround(Below(columnFive));
				if (_settings.ShogunateEditionChosen) AddSengokuCulturesSwitch(Below(columnFive));
			}

			// The tournaments section is stacked under column two, after anything already placed
			// below it.
			var columnSeven = Below(columnTwo);
			Section(columnSeven, ScreenText.L("TOURNAMENTS"), 22);
			Add(columnSeven, ScreenText.L("Bouts are fought with real weapons"),
				() => _settings.BoutRealWeapons,
				value => _settings.BoutRealWeapons = value,
				ScreenText.L("Uses real weapons instead of sparring ones; armour stays the same."));
			BuildJoustAiTraining(columnSeven);

			// Starts a new row group before the Kingsguard column.
			SpaceNextRow(0f);
			var columnEight = _shogunsBook ? NextColumn() : NextColumn();
			Section(columnEight, ScreenText.L("KINGSGUARD"), 22);
			Add(columnEight, ScreenText.L("Kings & Emperors field a Royal Guard"),
				() => _settings.KingsGuard,
				value => _settings.KingsGuard = value,
				ScreenText.L("Gives rulers a guard sized by their court's grandeur."));
			Add(columnEight, ScreenText.L("Your Royal Guard follows you as your bodyguard"),
				() => _settings.KingsGuardFollowsKing,
				value => _settings.KingsGuardFollowsKing = value,
				ScreenText.L("Keeps your guard following you as a personal bodyguard."));
			// The value is stored as the stop itself and shown as stop / 10 in percent, so stop 5
			// reads 50%.
			AddSlider(columnEight, ScreenText.L("Mounted KingsGuard"), 1, HtRight, _settings.MountedKingsGuard,
				v => BattleSize.Percent(v / 10.0),
				v => _settings.MountedKingsGuard = v,
				ScreenText.L("Court grandeur a guard needs to ride in field battles."),
				(bar, label) => label.Text = BattleSize.Percent(bar.Value / 10.0));
			// The layout of the later columns differs between the two books. Here the banners
			// column is a new column in _shogunsBook and is placed under the Kingsguard column
			// otherwise.
			var columnNine = _shogunsBook ? NextColumn() : Below(columnEight);
			Section(columnNine, ScreenText.L("KINGSBANNERS"), 22);
			var banners = new BookFlowLayoutPanel
			{
				FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = PanelFace, Margin = Padding.Empty
			};
			// Collects the controls that only matter while bannermen are on; they are hidden when
			// the saved Bannermen setting is off.
			perBanner = new List<Control>();
			// Besides storing the setting, the extra action passes the new value to
			// BattlefieldDressing.SetBannermen.
			Add(banners, ScreenText.L("A bannerman in every regiment"),
				() => _settings.Bannermen,
				value => _settings.Bannermen = value,
				ScreenText.L("One of each regiment's own soldiers carries its banner."),
				value => BattlefieldDressing.SetBannermen(value));
			// Both men-per-banner bars work in steps of 50 men, from stop 2 up to HtLeft. Their
			// setters hand the result to BattlefieldDressing rather than writing _settings here,
			// and the starting stop is the saved value divided by 50.
			AddSlider(banners, ScreenText.L("Banners per men: Levy"), 2, HtLeft,
				_settings.LevyMenPerBanner / 50,
				value => (value * 50).ToString(Culture),
				value => BattlefieldDressing.SetLevyMenPerBanner(value * 50),
				ScreenText.L("One banner for every this many men of a levy."),
				(bar, label) => label.Text = (bar.Value * 50).ToString(Culture));
			AddSlider(banners, ScreenText.L("Banners per men: Men at Arms"), 2, HtLeft,
				_settings.MenAtArmsMenPerBanner / 50,
				value => (value * 50).ToString(Culture),
				value => BattlefieldDressing.SetMenAtArmsMenPerBanner(value * 50),
				ScreenText.L("One banner for every this many men-at-arms."),
				(bar, label) => label.Text = (bar.Value * 50).ToString(Culture));
			perBanner.Add(Add(banners, ScreenText.L("Secondary banners"),
				() => _settings.SecondaryBanners,
				value => _settings.SecondaryBanners = value,
				ScreenText.L("A plain flag in the realm's colour either side of each regiment banner.")));
			foreach (Control banner in perBanner) banner.Visible = _settings.Bannermen;
			columnNine.Controls.Add(banners);
			Add(columnNine, ScreenText.L("Kingdom banners"),
				() => _settings.KingdomBanners,
				value => _settings.KingdomBanners = value,
				ScreenText.L("Shows each kingdom's main standard on the battlefield."));
			Add(columnNine, ScreenText.L("Vassal realm levy banners"),
				() => _settings.VassalLevyBanners,
				value => _settings.VassalLevyBanners = value,
				ScreenText.L("Vassal levies carry their own realm's banners."));
			// The order of this array is the order of the bar's stops; a saved detail level that
			// is not listed starts the bar at stop 0, Off.
			clothStops = new[] { BannerClothDetailChoice.Off, BannerClothDetailChoice.Extended, BannerClothDetailChoice.Max };
			AddSlider(columnNine, ScreenText.L("Extra cloth detail"), 0, clothStops.Length - 1,
				Math.Max(0, Array.IndexOf(clothStops, _settings.BannerClothDetail)),
				stop => clothStops[stop].Label(),
				stop => _settings.BannerClothDetail = clothStops[stop],
				ScreenText.L("Sets how far away banners stay moving cloth before turning stiff."));
			// The Sashimono bar appears only when _shogunsBook is set and the Shogunate edition
			// has been chosen; its value is a share from 0 to 100, shown in percent.
			if (_shogunsBook && _settings.ShogunateEditionChosen)
				AddSlider(columnNine, ScreenText.L("Sashimono"), 0, 100, _settings.Sashimono,
					value => BattleSize.Percent(value / 100.0),
					value => _settings.Sashimono = value,
					ScreenText.L("Share of Sengoku troops who carry a small banner on their back."));

			// The speeches column is a new column outside _shogunsBook, and is stacked under the
			// Kingsguard column inside it.
			var columnTen = _shogunsBook ? Below(columnEight) : NextColumn();
			Section(columnTen, ScreenText.L("COMMANDER SPEECHES"), 22);
			// Speech modes are saved as these strings. An unknown saved string gives stop 0
			// through Math.Max, and the label switch also shows anything unmatched as off.
			speechModes = new[] { "off", "subtitles", "on" };
			int speechStop = Math.Max(0, Array.IndexOf(speechModes, _settings.CommanderSpeeches));
			AddSlider(columnTen, ScreenText.L("Speech after deployment"), 0, speechModes.Length - 1, speechStop,
				stop => speechModes[stop] switch { "subtitles" => ScreenText.L("subtitles"), "on" => ScreenText.L("on"), _ => ScreenText.L("off") },
				stop => _settings.CommanderSpeeches = speechModes[stop],
				ScreenText.L("Chooses speech subtitles, voice, or silence after deployment."));
			_medievalSpeechesRow = Add(columnTen, ScreenText.L("Medieval II: Total War — Kingdoms speeches"),
				() => _settings.MedievalSpeeches,
				value => _settings.MedievalSpeeches = value,
				ScreenText.L("Uses imported Kingdoms speeches for the cultures below."));
			columnTen.Controls.Add(
				Body(ScreenText.L("Anglo, Germanic, Norse, Frankish, Italian, Iberian and Byzantine in full."), Faded));
			if (_shogunsBook)
			{
				Add(columnTen, ScreenText.L("Shogun 2 commander speeches"),
					() => _settings.Shogun2CommanderSpeeches,
					value => _settings.Shogun2CommanderSpeeches = value,
					ScreenText.L("Uses the imported Shogun 2 speeches in ShōgunsBlade battles."));
				Add(columnTen, ScreenText.L("Shogun 2 battle advisor"),
					() => _settings.Shogun2Advisor,
					value => _settings.Shogun2Advisor = value,
					ScreenText.L("Uses the imported Shogun 2 advisor during ShōgunsBlade battles."));
				// Each stop stores HtLeft units of volume and is shown as stop × 5 in percent,
				// except stop 30, which is shown as "Original".
				AddSlider(columnTen, ScreenText.L("Shogun 2 advisor volume"), 0, HtLeft,
					_settings.Shogun2AdvisorVolumePercent / HtLeft,
					value => value == 30 ? ScreenText.L("Original") : $"{value * 5}%",
					value => _settings.Shogun2AdvisorVolumePercent = value * HtLeft,
					ScreenText.L("Makes the imported advisor louder; Original plays it as recorded."));
			}
			AddSlider(columnTen, ScreenText.L("Minimum Martial for a positive speech"), 0, 100,
				_settings.CommanderSpeechPositiveMartial,
				v => v.ToString(Culture),
				v => _settings.CommanderSpeechPositiveMartial = v,
				ScreenText.L("Sets the Martial threshold for a positive speech."));
			AddSlider(columnTen, ScreenText.L("Speech morale impact"), 0, 200,
				_settings.CommanderSpeechMoralePercent,
				v => BattleSize.Percent(v / 100.0),
				v => _settings.CommanderSpeechMoralePercent = v,
				ScreenText.L("Scales the speech's morale effect; zero switches it off."));
			AddSlider(columnTen, ScreenText.L("Speech health impact"), 0, 200,
				_settings.CommanderSpeechHealthPercent,
				v => BattleSize.Percent(v / 100.0),
				v => _settings.CommanderSpeechHealthPercent = v,
				ScreenText.L("Scales the speech's health effect; zero switches it off."));
			Add(columnTen, ScreenText.L("Sergeants take command after a positive speech"),
				() => _settings.CommanderSpeechSergeants,
				value => _settings.CommanderSpeechSergeants = value,
				ScreenText.L("Hands your groups to sergeants after a positive speech."));

			// Each book stacks the intros, time and cost columns under different columns, so their
			// order on the page differs between the books.
			var columnEleven = _shogunsBook ? Below(columnNine) : Below(columnTen);
			Section(columnEleven, ScreenText.L("BATTLE INTROS"), 22);
			Add(columnEleven, ScreenText.L("Enable Battle Intros"),
				() => _settings.BattleIntros,
				value => _settings.BattleIntros = value,
				ScreenText.L("Shows the armies, battle name and date before deployment."));
			Add(columnEleven, ScreenText.L("Bannerlord Music on Intros"),
				() => _settings.BattleIntroGameMusic,
				value => _settings.BattleIntroGameMusic = value,
				ScreenText.L("Plays Bannerlord's cultural battle music during the intro."));

			var columnTwelve = _shogunsBook ? Below(columnEleven) : Below(columnNine);
			Section(columnTwelve, ScreenText.L("TIME AND WEATHER"), 22);
			var time = new BookFlowLayoutPanel
			{
				FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = PanelFace, Margin = Padding.Empty
			};
			// Cleared before the random-time switch is built, because that switch's extra action
			// sets night's visibility. The action only runs on a change, after night has been
			// assigned just below, and it also calls Persist.
			night = null;
			Add(time, ScreenText.L("Random time of day"),
				() => _settings.RandomTimeOfDay,
				value => _settings.RandomTimeOfDay = value,
				ScreenText.L("Varies the battle's starting time of day."),
				value => { night.Visible = value; Persist(); });
			night = Add(time, ScreenText.L("Include night"),
				() => _settings.IncludeNight,
				value => _settings.IncludeNight = value,
				ScreenText.L("Allows night battles when random time is enabled."));
			// The night switch starts visible only when random time of day is already on.
			night.Visible = _settings.RandomTimeOfDay;
			columnTwelve.Controls.Add(time);
			AddSlider(columnTwelve, ScreenText.L("Weather harshness"), 0, 200, _settings.WeatherHarshness,
				value => BattleSize.Percent(value / 100.0),
				value => _settings.WeatherHarshness = value,
				ScreenText.L("Adjusts how severe the battle's weather can be."));
			AddSlider(columnTwelve, ScreenText.L("Rain frequency in the seasons"), 0, 100, _settings.RainFrequency,
				value => $"{value}%",
				value => _settings.RainFrequency = value,
				ScreenText.L("Adjusts how often seasonal weather produces rain."));
			Add(columnTwelve, ScreenText.L("Seasonal ground"),
				() => _settings.SeasonalGround,
				value => _settings.SeasonalGround = value,
				ScreenText.L("Lets the ground follow CK3's seasonal conditions."));
			var columnThirteen = _shogunsBook ? Below(columnTen) : Below(columnEleven);
			Section(columnThirteen, ScreenText.L("WHAT A BATTLE COSTS YOUR PEOPLE"), 22);
			// All six fate bars index this one list of chance percents. StopOf turns a saved
			// chance into a stop, and each setter stores the listed percent divided by 100, so a
			// stop listing 25 stores 0.25.
			stops = ChampionFateModel.ChancePercents;
			death = AddSlider(columnThirteen,
				ScreenText.L("How likely a champion who goes down is to die"), 0, stops.Count - 1, StopOf(Fate().DeathChance),
				stop => $"{WholePercent(stops[stop])}%",
				stop => _settings.ChampionDeathChance = stops[stop] / 100.0,
				ScreenText.L("Chance a downed character on your side dies; includes allies."));
			wound = AddSlider(columnThirteen,
				ScreenText.L("How likely a wound is"), 0, stops.Count - 1, StopOf(Fate().WoundChance),
				stop => $"{WholePercent(stops[stop])}%",
				stop => _settings.ChampionWoundChance = stops[stop] / 100.0,
				ScreenText.L("Chance a downed survivor on your side gains or worsens a wound."));
			maim = AddSlider(columnThirteen,
				ScreenText.L("How likely a maiming is"), 0, stops.Count - 1, StopOf(Fate().MaimChance),
				stop => $"{WholePercent(stops[stop])}%",
				stop => _settings.ChampionMaimChance = stops[stop] / 100.0,
				ScreenText.L("Chance a downed survivor on your side suffers a maiming."));
			var enemyFate = Below(columnThirteen);
			Section(enemyFate, ScreenText.L("AND WHAT IT COSTS THE ENEMY"), 22);
			// Unset enemy settings inherit Fate exactly.
			enemyDeath = AddSlider(enemyFate,
				ScreenText.L("How likely a champion who goes down is to die"), 0, stops.Count - 1,
				StopOf(Fate().EnemyDeathChance ?? Fate().DeathChance),
				stop => $"{WholePercent(stops[stop])}%",
				stop => _settings.EnemyChampionDeathChance = stops[stop] / 100.0,
				ScreenText.L("Chance a downed character on the enemy side dies."));
			enemyWound = AddSlider(enemyFate,
				ScreenText.L("How likely a wound is"), 0, stops.Count - 1,
				StopOf(Fate().EnemyWoundChance ?? Fate().WoundChance),
				stop => $"{WholePercent(stops[stop])}%",
				stop => _settings.EnemyChampionWoundChance = stops[stop] / 100.0,
				ScreenText.L("Chance a downed enemy survivor gains or worsens a wound."));
			enemyMaim = AddSlider(enemyFate,
				ScreenText.L("How likely a maiming is"), 0, stops.Count - 1,
				StopOf(Fate().EnemyMaimChance ?? Fate().MaimChance),
				stop => $"{WholePercent(stops[stop])}%",
				stop => _settings.EnemyChampionMaimChance = stops[stop] / 100.0,
				ScreenText.L("Chance a downed enemy survivor suffers a maiming."));

			// Starts the last row group, with the death, prisoners and before-and-after sections.
			SpaceNextRow(0f);
			var columnFourteen = NextColumn();
			Section(columnFourteen, ScreenText.L("DEATH IN BATTLE"), 22);
			Add(columnFourteen, ScreenText.L("Your champions and commanders can die"),
				() => _settings.ChampionsCanDie,
				value => _settings.ChampionsCanDie = value,
				ScreenText.L("Off prevents death, wounds and maiming for non-player characters."));
			Add(columnFourteen, ScreenText.L("You can die"),
				() => _settings.PlayerCanDie,
				value => _settings.PlayerCanDie = value,
				ScreenText.L("Off prevents death, wounds and maiming for your character."));
			Add(columnFourteen, ScreenText.L("You only die once wounded (CK3 Rules)"),
				() => _settings.WoundBeforeDeath,
				value => _settings.WoundBeforeDeath = value,
				ScreenText.L("Your character must become wounded before death is possible."));
			Add(columnFourteen, ScreenText.L("Prowess makes a champion harder to kill"),
				() => _settings.ProwessLowersDeathChance,
				value => _settings.ProwessLowersDeathChance = value,
				ScreenText.L("Prowess reduces death, wound and maiming chances."));
			Add(columnFourteen, ScreenText.L("Decapitation = Death"),
				() => _settings.DecapitationIsCertainDeath,
				value => _settings.DecapitationIsCertainDeath = value,
				ScreenText.L("Makes qualifying head cuts fatal when harm is enabled; needs Dismemberment (Plus)."));
			var prisoners = NextColumn();
			Section(prisoners, ScreenText.L("PRISONERS"), 22);
			// The bar works in steps of 5 percent, so stops 0–20 cover 0–100; the saved chance is
			// clamped by KeepCapture and divided by 5 for the starting stop.
			AddSlider(prisoners, ScreenText.L("Siege Keep % chance to take/taken champions prisoner"), 0, 20,
				KeepCapture.Clamp(_settings.SiegeKeepCaptureChance) / 5,
				value => (value * 5).ToString(Culture),
				value => _settings.SiegeKeepCaptureChance = value * 5,
				ScreenText.L("Chance a character knocked out in a lost keep fight is captured."));
			var columnFifteen = Below(prisoners);
			Section(columnFifteen, ScreenText.L("BEFORE AND AFTER A BATTLE"), 22);
			Add(columnFifteen, ScreenText.L("Show what CK3 gave me, before the battle"),
				() => _settings.ConfirmBeforeStaging,
				value => _settings.ConfirmBeforeStaging = value,
				ScreenText.L("Shows CK3's battle details before staging them in Bannerlord."));
			Add(columnFifteen, ScreenText.L("Show what I will write back, after the battle"),
				() => _settings.ConfirmBeforeWriting,
				value => _settings.ConfirmBeforeWriting = value,
				ScreenText.L("Shows the result before writing it back to CK3."));

			// With the split setting the collected rows go to BuildBattleSettingsSpread together
			// with the page, the spread flag and the gap. Otherwise InRows lays them out and its
			// result becomes the page's only child added here.
			if (_settings.SplitBattleSettingsOverTwoPages)
				BuildBattleSettingsSpread(page, rows, spread, gap);
			else
				page.Controls.Add(InRows(rows, spread, gap));
			// Both are restored only after the layout step, so the spread or row layout still sees
			// the build flag and the column wrap width; later pages wrap at the full content width
			// again.
			_buildingBattleSettings = false;
			_wrap = ContentWidth;
			return page;
		}
	}
}
