/*
 * Builds and refreshes several settings sections of the main window: a staged run of the Kings
 * prologue setup chapter for preview windows, the RBM culture packs section, the reset buttons,
 * and the royal weapons and KINGSARMS sections. Each Add method creates controls and, for sections
 * that change later, records them in a view list; the matching Refresh method reads host state and
 * repaints those records, first dropping any whose controls were disposed when a page was rebuilt.
 * In a preview window the RBM and royal weapons actions skip the host, and preview fields stand in
 * for its state. Resets ask for confirmation, check that Bannerlord's files may change, restore
 * settings, then hand a message and colour to SayReset, which ShowResets paints.
 */
using System.Buffers;
using System.Diagnostics;
using System.Drawing.Text;
using System.Runtime.Versioning;
using JalleDex.Ck3;
using Microsoft.Win32;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.RbmCulturePacks;

namespace JalleDex.Host;

[SupportedOSPlatform("windows")]
internal sealed partial class MainWindow : Form, IMessageFilter {
	/// <summary>
	/// Only a preview window may run the demo. It marks setup as not completed and gives every mod
	/// a status with no install found.
	/// </summary>
	internal void PrepareKingsPrologueDemo() {
		if (!_preview) {
			throw new InvalidOperationException(ScreenText.L("The setup demo requires an isolated preview window."));
		}
		_kingsPrologueDemo = true;
		_settings.JalleDexSetupCompleted = false;
		// Nothing installed: the synthetic page shows every action, so the test can measure all of them.
		_previewKingsSetup = new(JalleDexSetup.Mods.Select(mod => new JalleDexSetupModStatus(mod, null)).ToArray());
		BindKingsPrologueDemo();
	}

	/// <summary>Wires the synthetic actions so the chapter really advances: each install becomes
	/// found, the banner action becomes a 4-second task, and the chapter completes for real.</summary>
	void BindKingsPrologueDemo() {
		// A second binding on the same page object would stack handlers, so one click would run
		// each action twice. A rebuilt page has a new Continue button, which fails the identity
		// check and gets its own handlers.
		if (!_kingsPrologueDemo || !_preview || _demoBoundContinue == _kingsSetupContinue) {
			return; // Once per page object: the page is rebuilt on every redraw.
		}
		_demoBoundContinue = _kingsSetupContinue;
		foreach (var mod in JalleDexSetup.Mods) {
			_kingsSetupModActions[mod.Id].Click += (_, _) => {
				// Starts from KingsSetupNow so earlier demo installs stay found, and replaces only
				// the clicked mod's status. The fake install uses the mod's first module id, so
				// ModuleIds must not be empty. Its version is "v" plus MinimumVersion, or v1.0.0
				// when there is none, and its Steam flag follows whether the mod has a Steam page.
				_previewKingsSetup = new(KingsSetupNow().Mods.Select(status => status.Mod.Id == mod.Id
					? new JalleDexSetupModStatus(mod,
						new(ScreenText.L("Demo installation"), mod.ModuleIds[0], mod.MinimumVersion is {} v ? "v" + v : "v1.0.0", mod.SteamPage is not null))
					: status).ToArray());
				Refresh(true);
			};
		}
		_kingsSetupLauncher!.Click += (_, _) => Refresh(true);
		// Records only the start time and clears the ready flag; RefreshKingsPrologueDemo turns
		// the elapsed time into progress on each refresh.
		_kingsSetupGenerateBanners!.Click += (_, _) => {
			_demoBannersStarted = DateTime.UtcNow;
			_previewKingsSetupBannersReady = false;
			Refresh(true);
		};
		_kingsSetupContinue!.Click += (_, _) => CompleteKingsPrologue();
		// The second Reopen sits on a page the demo does not synthesise; only its wiring is real.
		if (_kingsSetupReopen is not null) {
			_kingsSetupReopen.Click += (_, _) => ReopenKingsPrologue();
		}
	}

	void RefreshKingsPrologueDemo() {
		if (!_kingsPrologueDemo || _demoBannersStarted is not { } started) {
			return;
		}
		// Progress is elapsed seconds over four, clamped to 0..1. After 1 second it is 0.25, shown
		// as "25%". From 4 seconds on it is 1: the bar is hidden, banners are ready, and the start
		// is cleared, so later refreshes return at once.
		var progress = Math.Clamp((DateTime.UtcNow - started).TotalSeconds / 4, 0, 1);
		_previewKingsSetupBannerProgress = progress < 1 ? progress : null;
		_previewKingsSetupBannersReady = progress >= 1;
		_previewKingsSetupBannerStatus = progress < 1
			? ScreenText.F($"Realm banners — {progress:P0}: preparing the demo pack…")
			: ScreenText.L("Realm banners — demo pack ready.");
		if (progress >= 1) {
			_demoBannersStarted = null;
		}
	}

	void AddRbmCulturePacks(Control column, bool shoguns) {
		// Views from earlier builds of the page are pruned before this build's view is added.
		_rbmPacksViews.RemoveAll(view => view.Status.IsDisposed);
		Section(column, ScreenText.L("RBM CULTURE PACKS"), 22);
		column.Controls.Add(Body(
			shoguns
				? ScreenText.L("Armour at RBM's scale for ShōgunsBlade and JalleDex's packs, used while RBM's combat rules are on. JalleDex makes them for the RBM in Bannerlord's Modules folder.")
				: ScreenText.L("Armour at RBM's scale for JalleDex's packs, the late culture packs and ShōgunsBlade, used while RBM's combat rules are on. JalleDex makes them for the RBM in Bannerlord's Modules folder."),
			Faded));
		// Left blank here; RefreshRbmCulturePacks writes the state text into it.
		var status = Body(string.Empty, Faded);
		column.Controls.Add(status);
		var install = KingsSetupAction(ScreenText.L("Install RBM from the download…"), (_, _) => ChooseRbmDownload());
		install.Margin = new(0, (int)Px(6), 0, (int)Px(4));
		column.Controls.Add(install);
		var prepare = KingsSetupAction(ScreenText.L("Prepare RBM culture packs"), (_, _) => {
			if (!_preview) {
				_host.PrepareRbmCulturePacksFromWindow();
			}
		});
		prepare.Margin = new(0, (int)Px(6), 0, (int)Px(4));
		column.Controls.Add(prepare);
		_rbmPacksViews.Add(new(status, install, prepare));
	}

	void ChooseRbmDownload() {
		// Returns while packs are being prepared, so a new install cannot start over a running
		// preparation.
		if (_preview || _host.PreparingRbmCulturePacks) {
			return;
		}
		using var dialog = new OpenFileDialog {
			Title = ScreenText.L("Choose the RBM file you downloaded from its public releases"),
			Filter = "Downloaded archives (*.zip;*.rar;*.7z)|*.zip;*.rar;*.7z",
			CheckFileExists = true,
			Multiselect = false,
			RestoreDirectory = true
		};
		if (dialog.ShowDialog(this) == DialogResult.OK) {
			_host.InstallRbmFromWindow(dialog.FileName);
		}
	}

	void RefreshRbmCulturePacks(bool bannerlordRunning) {
		// Only on the page that shows these actions; a redraw elsewhere must not enable one of them.
		if (!OnPrologueChapter(3)) {
			return;
		}
		// Returning when no view is left also skips asking the host for RBM state.
		_rbmPacksViews.RemoveAll(view => view.Status.IsDisposed);
		if (_rbmPacksViews.Count == 0) {
			return;
		}
		// In a preview the host's flags count as false, and _previewRbmCulturePacks replaces the
		// host's RBM state.
		var preparing = !_preview && _host.PreparingRbmCulturePacks;
		var failed = !_preview && _host.RbmCulturePacksFailed;
		var rbm = _preview ? _previewRbmCulturePacks : _host.RbmCulturePacksNow();
		// Any other Bannerlord job on the host greys both buttons, though the status text still
		// describes RBM.
		var busy = !_preview && (_host.BattleOperationActive || _host.Starting(InstalledGame.Bannerlord) ||
			_host.GeneratingRealmBanners || _host.BuildingShogunsBlade || _host.BuildingShogunateEdition ||
			_host.BuildingRoyalWeapons || _host.PreparingVlandianLances || _host.PreparingCulturePacks || _host.PreparingShaders);
		// While preparing, or after a failure, the host's own message is shown, in Bad after a
		// failure and Waiting otherwise. Otherwise the text follows the RBM state: null means no
		// Bannerlord folder is known, and Stale lists the changed module folders by display name.
		var (said, colour) = (preparing || failed) ? (_host.RbmCulturePacksMessage, failed ? Bad : Waiting) : (rbm?.State switch {
			null => (ScreenText.L("Choose Bannerlord's folder first."), Faded),
			RbmCulturePacksState.NotInstalled => (ScreenText.L("RBM is not installed. Download it from its public releases, then install it here with Bannerlord closed."), Faded),
			RbmCulturePacksState.Ready => (ScreenText.F($"RBM {rbm.RbmVersion} is installed, and its culture packs are ready. They are used whenever RBM's combat rules are on."), Good),
			RbmCulturePacksState.Stale => (ScreenText.F($"RBM {rbm.RbmVersion} is installed. {string.Join(", ", rbm.Changed.Select(BannerlordModuleFolder.DisplayName))} changed since its culture packs were made: JalleDex makes them again when it next starts Bannerlord."), Waiting),
			_ => (ScreenText.F($"RBM {rbm.RbmVersion} is installed. JalleDex makes its culture packs when it next starts Bannerlord."), Faded)
		});
		var done = rbm?.State is RbmCulturePacksState.Ready or RbmCulturePacksState.Stale;
		foreach (var view in _rbmPacksViews) {
			Say(view.Status, said, colour);
			view.Prepare.Text = preparing
				? ScreenText.L("Preparing RBM culture packs…")
				: bannerlordRunning
					? ScreenText.L("Close Bannerlord to prepare RBM culture packs")
					: done
						? ScreenText.L("Prepare RBM culture packs again")
						: ScreenText.L("Prepare RBM culture packs");
			// Prepare needs RBM installed, while Install only needs a known Bannerlord folder.
			// With NotInstalled, Install is offered and Prepare is greyed.
			view.Prepare.Enabled = !preparing && !bannerlordRunning && !busy && rbm is not null && rbm.State != RbmCulturePacksState.NotInstalled;
			view.Install.Enabled = !preparing && !bannerlordRunning && !busy && rbm is not null;
		}
	}

	/// <summary>
	/// For each state it fakes the RBM status, repaints, checks the button, scrolls to it and saves
	/// under a name such as "name-rbm-stale". The refresh only repaints on prologue chapter 3;
	/// elsewhere the views keep their old state.
	/// </summary>
	void SaveRbmCulturePacksStates(Control page, string name, Action<Control> scrollTo,
		Action<string?> save, params RbmCulturePacksState[] states) {
		// This is a preview of the design and pictures: the page is real, the files already made
		// are not touched, and the previewed state is rolled back afterwards.
		var saved = _previewRbmCulturePacks;
		foreach (var state in states) {
			_previewRbmCulturePacks = new(state, state == RbmCulturePacksState.NotInstalled ? null : "v4.8.2",
				[], state == RbmCulturePacksState.Stale ? new[] { "JalleDexLateCultures", "ShogunsBlade" } : []);
			RefreshRbmCulturePacks(false);
			var view = _rbmPacksViews.LastOrDefault(v => IsOnPage(page, v.Prepare))
				?? throw new InvalidOperationException(name + ": this page has no RBM CULTURE PACKS.");
			// Prepare must be greyed exactly when the state is NotInstalled; any other pairing
			// stops the run with the state named.
			if (view.Prepare.Enabled == (state == RbmCulturePacksState.NotInstalled)) {
				throw new InvalidOperationException($"{name}: Prepare RBM culture packs is {(view.Prepare.Enabled ? "offered" : "greyed")} with {state}.");
			}
			scrollTo(view.Prepare);
			save(name + "-rbm-" + state.ToString().ToLowerInvariant());
		}
		// Restores the earlier preview state and repaints, so the page is left as it was found.
		_previewRbmCulturePacks = saved;
		RefreshRbmCulturePacks(false);
	}

	void AddResets(Control column) {
		Section(column, ScreenText.L("RESET"), 22);
		var buttons = new BookFlowLayoutPanel {
			FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = PanelFace, Margin = new(0, (int)Px(4), 0, 0)
		};
		// Each reset button is capped at the wrap width so long labels wrap inside the column.
		ActionButton Reset(string text, Action onClick) {
			var button = Action(text, (_, _) => onClick());
			button.MaximumSize = new(_wrap, 0);
			button.Margin = new(0, (int)Px(3), 0, (int)Px(3));
			buttons.Controls.Add(button);
			return button;
		}
		Reset(ScreenText.L("Restore default battle settings"), RestoreBattleSettings);
		Reset(ScreenText.L("Restore default JalleDex combat settings"), RestoreCombatSettings);
		Reset(ScreenText.L("Reset all settings to default"), ResetAllSettings);
		// Kept so ShowResets can relabel and disable it while packs are being removed.
		_removeCulturePacks = Reset(ScreenText.L("Remove all culture packs"), RemoveCulturePacks);
		column.Controls.Add(buttons);
		_resetLine = Body(string.Empty);
		column.Controls.Add(_resetLine);
		// The last reset message lives in fields, so a rebuilt page shows it again at once.
		ShowResets();
	}

	void ShowResets() {
		// The fields may still point at controls of an older page, so disposed ones are left
		// alone.
		if (_removeCulturePacks is not null && !_removeCulturePacks.IsDisposed) {
			var removing = !_preview && _host.RemovingCulturePacks;
			var text = removing ? ScreenText.L("Removing culture packs...") : ScreenText.L("Remove all culture packs");
			if (_removeCulturePacks.Text != text) {
				_removeCulturePacks.Text = text;
			}
			_removeCulturePacks.Enabled = !removing;
		}
		if (_resetLine is not null && !_resetLine.IsDisposed) {
			Say(_resetLine, _resetSaid, _resetColour);
		}
	}

	void SayReset(string said, bool done) {
		_resetSaid = said;
		_resetColour = done ? Good : Bad;
		ShowResets();
	}

	/// <summary>
	/// The default button is No, so pressing Enter does not confirm a reset.
	/// </summary>
	bool Confirmed(string question) =>
		MessageBox.Show(this, question, "JalleDex", MessageBoxButtons.YesNo,
			MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

	// The Modules folder cannot change while Bannerlord or JalleDex holds it; a reset must never
	// silently change nothing.
	void SayCloseBannerlordFirst() =>
		SayReset(ScreenText.L("Close Bannerlord, and wait for JalleDex to finish what it is doing, first."), false);

	void RestoreBattleSettings() {
		if (!Confirmed(ScreenText.L("Restore every battle setting to its default?"))) {
			return;
		}
		// ResetSettings reports its own failure, so a false result just ends here.
		if (!ResetSettings(HostSettings.BattleSettingNames)) {
			return;
		}
		var restored = ScreenText.L("Battle settings restored to default.", out var battle);
		HostLog.Localized(restored, battle);
		SayReset(restored, true);
	}

	void RestoreCombatSettings() {
		if (!Confirmed(ScreenText.L("Restore JalleDex's combat settings in Bannerlord to their defaults?"))) {
			return;
		}
		// Combat settings live in Bannerlord's files, unlike the battle settings restored above.
		if (!_host.CanChangeBannerlordsFiles()) {
			SayCloseBannerlordFirst();
			return;
		}
		var (said, done) = _host.RestoreCombatSettingsFromWindow();
		SayReset(said, done);
	}

	// Every setting back at once, the battle settings included, as if JalleDex were not
	// installed where it matters. The games' locations and the JalleDex Prologues stay as they
	// are: those record where you installed things and what you have read, not how you play.
	void ResetAllSettings() {
		if (!Confirmed(ScreenText.L("Reset every setting to its default, JalleDex's combat settings in Bannerlord too? Where the games are and the Prologues stay as they are."))) {
			return;
		}
		if (!_host.CanChangeBannerlordsFiles()) {
			SayCloseBannerlordFirst();
			return;
		}
		// Battle settings plus app options. On a tester build DebugLog is left out, so its value
		// is kept.
		var names = HostSettings.BattleSettingNames.Concat(HostSettings.AppOptionNames).Where(name =>
			name != nameof(HostSettings.DebugLog) || !HostVersion.IsTesterBuild(TrayHost.AppVersion)).ToArray();
		if (!ResetSettings(names)) {
			return;
		}
		var (said, restored) = _host.RestoreCombatSettingsFromWindow();
		// If the app settings were reset but the combat settings were not, both outcomes are shown
		// together in Bad.
		if (restored) {
			var everything = ScreenText.L("Every setting reset to default.", out var done);
			HostLog.Localized(everything, done);
			SayReset(everything, true);
			return;
		}
		var appSettings = ScreenText.L("JalleDex app settings reset to default.", out var appOnly);
		HostLog.Localized(appSettings, appOnly);
		SayReset(appSettings + " " + said, false);
	}

	void RemoveCulturePacks() {
		if (!Confirmed(ScreenText.L("Remove every culture pack JalleDex prepared from Bannerlord's Modules folder? Their Prologues can prepare them again."))) {
			return;
		}
		if (!_host.CanChangeBannerlordsFiles(true)) {
			SayCloseBannerlordFirst();
			return;
		}
		// Cleared so an older result is not shown while removal runs.
		_resetSaid = string.Empty;
		// The callback may arrive after the window has closed, hence the disposal check before
		// painting.
		_host.RemoveCulturePacksFromWindow((said, done) => {
			if (!IsDisposed) {
				SayReset(said, done);
			}
		});
		ShowResets();
	}

	// Writes the names back to their defaults, old file kept, and brings everything that renders
	// from them along.
	bool ResetSettings(IReadOnlyCollection<string> names) {
		// Snapshots taken before the restore, so the steps below can tell which of these values
		// changed.
		var holdingBannerlord = _settings.HoldBannerlordWhileInCk3;
		var splitting = _settings.SplitBattleSettingsOverTwoPages;
		if (!_settings.TryRestoreToNewInstall(names, out var kept, out var whyNot)) {
			var notReset = ScreenText.L("Settings could not be reset. The previous settings are still active.", out var failed);
			HostLog.Localized(notReset, failed);
			HostLog.Debug("RESET: the host settings could not be backed up or saved: " + whyNot);
			SayReset(notReset, false);
			return false;
		}
		if (kept is not null) {
			HostLog.Debug("RESET: the settings as they were are kept as " + kept + ".");
		}
		_host.QueueShogun2AdvisorVolume();
		// The app-wide effects below are applied only when StartWithWindows is among the names
		// reset.
		if (names.Contains(nameof(HostSettings.StartWithWindows))) {
			// The Run key is the setting.
			StartWithWindows.Set(_settings.StartWithWindows);
			// DebugLog can be left out of a full reset, so it is applied only when it was reset.
			if (names.Contains(nameof(HostSettings.DebugLog))) {
				_host.SetDebugLog(_settings.DebugLog);
			}
			_host.SetIntroCameraDebug(_settings.IntroCameraDebug);
			if (!_settings.OpeningMusic) {
				_music.Stop();
			}
			if (_settings.HoldBannerlordWhileInCk3 != holdingBannerlord) {
				_host.RefreshBannerlordHoldSetting();
			}
			_host.RefreshButton(false);
			ResolveWindowLanguage();
			InvalidateChrome();
		}
		// A change to the split layout forgets the cached battle settings page so it is rebuilt
		// with the new layout.
		if (_settings.SplitBattleSettingsOverTwoPages != splitting) {
			ForgetLeaf(Array.IndexOf(Tabs, "BATTLE SETTINGS"));
		}
		// Stopping before starting restarts the timer's interval from now.
		_resettle.Stop();
		_resettle.Start();
		return true;
	}

	void AddRoyalWeapons(Control column) {
		_royalWeaponsViews.RemoveAll(view => view.Status.IsDisposed);
		Section(column, ScreenText.L("ROYAL WEAPONS"), 22);
		column.Controls.Add(Body(ScreenText.L("Kings and Emperors only: Enabled under KINGSARMS in Battle Settings."), Faded));
		column.Controls.Add(KingsSetupAction(ScreenText.L("Download the official weapon pack"), (_, _) => {
			if (!_preview) {
				_host.OpenRoyalWeaponsDownloadFromWindow();
			}
		}));
		var status = Body(string.Empty, Faded);
		column.Controls.Add(status);
		// Hidden until a refresh shows progress; the status, bar and build button are kept
		// together as one view.
		var progress = new PulseBar(_scale, _wrap) { Visible = false };
		column.Controls.Add(progress);
		var build = KingsSetupAction(ScreenText.L("Build from the downloaded pack…"), (_, _) => ChooseRoyalWeaponsDownload());
		column.Controls.Add(build);
		_royalWeaponsViews.Add(new(status, progress, build));
	}

	void AddKingsArms(Control column) {
		Section(column, ScreenText.L("KINGSARMS"), 22);
		// The threshold sliders are shown only while royal weapons are enabled; the toggle below
		// flips this panel's visibility along with the setting.
		var thresholds = new BookFlowLayoutPanel {
			FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = PanelFace, Margin = Padding.Empty,
			Visible = _settings.RoyalWeaponsEnabled
		};
		_kingsArmsEnabled = Add(column, ScreenText.L("Use royal weapons when ready"),
			() => _settings.RoyalWeaponsEnabled,
			value => {
				_settings.RoyalWeaponsEnabled = value;
				thresholds.Visible = value;
			}, ScreenText.L("Equips eligible kings and emperors with prepared royal weapons."));
		AddSlider(thresholds, ScreenText.L("Court grandeur for royal weapons"), 7,
			RoyalWeaponThresholds.Default.EliteCourt, _settings.RoyalWeaponThresholds().EliteCourt,
			v => ScreenText.F($"level {v} royal · {v + 1} finest"), v => _settings.RoyalWeaponEliteCourt = v,
			ScreenText.L("Court grandeur needed for royal weapons and their finest variants."));
		// The label shows both levels: a prowess of 12 reads "12 royal · 22 finest".
		AddSlider(thresholds, ScreenText.L("Prowess for royal weapons"), 25,
			RoyalWeaponThresholds.Default.EliteProwess, _settings.RoyalWeaponThresholds().EliteProwess,
			v => ScreenText.F($"{v} royal · {v + 10} finest"), v => _settings.RoyalWeaponEliteProwess = v,
			ScreenText.L("Prowess needed for royal weapons and their finest variants."));
		column.Controls.Add(thresholds);
		_kingsArmsThresholds = thresholds;
	}

	void ChooseRoyalWeaponsDownload() {
		if (_preview || _host.BuildingRoyalWeapons) {
			return;
		}
		var source = _settings.RoyalWeaponsSource;
		// The dialog opens where the last pack was picked: the folder of a saved file, a saved
		// folder itself, or no preset folder.
		using var dialog = new OpenFileDialog {
			Title = ScreenText.F($"Choose the official weapon pack you downloaded: {"Bannerlord_Creative_Competition_2_3D_Art_Contest.rar"}"),
			Filter = "Downloaded archives (*.zip;*.rar;*.7z)|*.zip;*.rar;*.7z",
			CheckFileExists = true,
			Multiselect = false,
			RestoreDirectory = true,
			InitialDirectory = File.Exists(source) ? Path.GetDirectoryName(source)
				: Directory.Exists(source) ? source : string.Empty
		};
		if (dialog.ShowDialog(this) == DialogResult.OK) {
			// Saved before the build starts, so the next dialog opens beside this pack.
			_settings.RoyalWeaponsSource = dialog.FileName;
			_settings.Save();
			_host.BuildRoyalWeaponsFromWindow(dialog.FileName);
		}
	}
}
