/*
 * Builds and refreshes the window's sections for optional builds: royal weapons, Sengoku culture
 * packs and shaders, plus the Shogun 2 speech import. It also turns and reopens the prologue's
 * chapters. The Add methods put labels, bars and buttons into a column and keep them in view lists
 * or fields. The Refresh methods later read the host's and the settings' state and repaint those
 * views, returning early when the matching tab or prologue chapter is not open. While _preview is
 * set, host queries are replaced with fixed values and buttons do nothing. Prologue turns go
 * through ShowTab, and only while _motion is Still.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.KingsArms;
using JalleDex.Orchestration.ShogunsBlade;
using JalleDex.Orchestration.Shogun2Speeches;
using JalleDex.Core.Localization;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
	/// <summary>
	/// The KINGSARMS switch and its box are refreshed whenever BATTLE SETTINGS is open, in either
	/// book. The status rows below are refreshed only on the JalleDex book's prologue, at chapter
	/// 1.
	/// </summary>
	private void RefreshRoyalWeapons(bool bannerlordRunning)
	{
		// The switch and the arsenal's addresses belong to BATTLE SETTINGS.
		if (OnTab("BATTLE SETTINGS"))
		{
			// The pattern match skips a switch that was never created or is already disposed. The
			// switch is then given the current setting.
			if (this._kingsArmsEnabled is { IsDisposed: false } toggle)
			{
				toggle.Reflect(this._settings.RoyalWeaponsEnabled);
			}

			if (this._kingsArmsThresholds is { IsDisposed: false } box)
			{
				// The thresholds box is shown only while royal weapons are enabled in the
				// settings.
				box.Visible = this._settings.RoyalWeaponsEnabled;
			}
		}

		// The switch above is refreshed in either book, but the status rows exist only on the
		// JalleDex book with its prologue open, so the rest stops here.
		if (this._shogunsBook || !this._prologue)
		{
			return;
		}

		// Chapter 1 is the optional-mods chapter (see PrologueChapterTitle), the only one holding
		// these rows.
		if (!this.OnPrologueChapter(1))
		{
			return;
		}

		// The optional chapter, for the JalleDex book; first, in it.
		if (this._royalWeaponsViews.Count == 0)
		{
			return;
		}

		// In preview, building is false and built is Missing, so every row reads "not built" in
		// the Faded tone.
		bool building = !this._preview && this._host.BuildingRoyalWeapons;
		KingsArmsBuilt built = this._preview ? KingsArmsBuilt.Missing : this._host.RoyalWeaponsBuilt;
		// True while a battle or any other long operation is running. It only disables the Build
		// button below and leaves the status text as it is.
		bool readyForBook = !this._preview && (this._host.BattleOperationActive
			|| this._host.Starting(InstalledGame.Bannerlord)
			|| this._host.GeneratingRealmBanners || this._host.BuildingShogunsBlade
			|| this._host.BuildingShogunateEdition || this._host.PreparingCulturePacks
			|| this._host.PreparingVlandianLances || this._host.PreparingRbmCulturePacks);

		// Disposed views are skipped here, but unlike the Sengoku and shader lists they are not
		// pruned from the list.
		foreach (RoyalWeaponsView view in this._royalWeaponsViews.Where(view => !view.Status.IsDisposed))
		{
			bool failed = !this._preview && this._host.RoyalWeaponsBuildFailed;
			// After a failure or during a build, the host's own status text wins. Otherwise Ready
			// splits on the setting, Stale asks for a rebuild, and any other value, Missing
			// included, reads "not built".
			string line = building || failed ? this._host.RoyalWeaponsBuildStatus
				: built switch
				{
					KingsArmsBuilt.Ready => this._settings.RoyalWeaponsEnabled
						? ScreenText.L("Royal weapons — built and enabled. Start Bannerlord from JalleDex to load them.")
						: ScreenText.L("Royal weapons — built, switched off under KINGSARMS on BATTLE SETTINGS."),
					KingsArmsBuilt.Stale => ScreenText.L("Royal weapons — rebuild for this JalleDex version. Ordinary weapons are still available."),
					_ => ScreenText.L("Royal weapons — not built. Kings and emperors currently keep their ordinary weapons.")
				};

			// Tone priority is failed, then building, then Ready. For example, Stale and not
			// building gives Faded.
			Say(view.Status, line, failed ? Bad : building ? Waiting : built == KingsArmsBuilt.Ready ? Good : Faded);

			view.Bar.Visible = building;
			if (building)
			{
				view.Bar.Set(this._host.RoyalWeaponsProgress);
			}

			// The label follows the same order: building first, then a running Bannerlord, then
			// the idle prompt.
			view.Build.Text = building ? ScreenText.L("Building royal weapons…")
				: bannerlordRunning ? ScreenText.L("Close Bannerlord to build royal weapons")
				: ScreenText.L("Build from the downloaded pack…");
			// In preview, building and readyForBook are both false, so the button is enabled
			// unless bannerlordRunning. Outside preview, Bannerlord must also have been located.
			view.Build.Enabled = !building && !bannerlordRunning && !readyForBook
				&& (this._preview || this._host.Located(InstalledGame.Bannerlord) is not null);
		}
	}

	/// <summary>
	/// The index the ribbon marks: the book's tab outside the prologue, the chapter inside it.
	/// </summary>
	private int Leaf
	{
		get
		{
			if (!this._prologue)
			{
				return this._tab;
			}

			// The prologue's own ribbon, set beside the book's: its chapter.
			return this._prologueChapter;
		}
	}

	/// <summary>
	/// The prologue has four chapters, 0 to 3, matching the cases of PrologueChapterTitle and
	/// PrologueChapterTab, where 3 falls to the default.
	/// </summary>
	private int LeafCount => this._prologue
		? 4
		: Tabs.Length;

	/// <summary>
	/// The prologue's own page, with its numeral — for the ribbon that tells
	/// which chapter is being read. Each book numbers its own prologue.
	/// </summary>
	private static string PrologueChapterPage(bool shoguns, int chapter)
	{
		// The chapter indexes Numerals directly, so it must lie within that array's range.
		return (shoguns ? ProloguePage : KingsProloguePage) + " " + Numerals[chapter];
	}

	/// <summary>Whether the prologue is open at <paramref name="chapter"/>.</summary>
	private bool OnPrologueChapter(int chapter)
	{
		return this._prologue && this._prologueChapter == chapter;
	}

	/// <summary>
	/// A prologue chapter's own title, on its page and on its pages of the
	/// ribbon: which door the chapter behind opens, told and shown in one.
	/// </summary>
	private string PrologueChapterTitle(int chapter)
	{
		// Chapter 3, or any other number, takes the book's own name.
		return chapter switch
		{
			0 => T("prologue.chapter.setup"),
			1 => T("prologue.chapter.optional_mods"),
			2 => T("prologue.chapter.armoury"),
			_ => this.BookName
		};
	}

	/// <summary>The page's own, what its pages say beneath its number on the ribbon.</summary>
	private string PrologueChapterTab(int chapter)
	{
		// Same mapping as PrologueChapterTitle. The default upper-cases with the invariant
		// culture, so the result does not depend on the current culture.
		return chapter switch
		{
			0 => T("prologue.navigation.setup"),
			1 => T("prologue.navigation.optional_mods"),
			2 => T("prologue.navigation.armoury"),
			_ => this.BookName.ToUpperInvariant()
		};
	}

	/// <summary>
	/// Wraps a finished column in a fresh page panel, ready to be one chapter of the prologue.
	/// </summary>
	private Panel PrologueChapterOf(Control column)
	{
		Panel page = this.Page();
		page.Controls.Add(column);
		return page;
	}

	private void AddPrologueTurn(Control column, int next)
	{
		// The label carries the next chapter's numeral and its title. The click handler captures
		// next, so each button always turns to the chapter it was built for.
		ActionButton button = this.KingsSetupAction(
			T("prologue.continue", ("number", Numerals[next]), ("chapter", this.PrologueChapterTitle(next))),
			(_, _) => this.TurnPrologueTo(next));
		// Px scales the margins for the display. The cast to int truncates any fraction.
		button.Margin = new Padding(0, (int)Px(14f), 0, (int)Px(8f));

		column.Controls.Add(button);
	}

	// Turns the open prologue to a chapter, as the ribbon's page does, under
	// the cover of the leaf.
	private void TurnPrologueTo(int chapter)
	{
		// Clicks outside the prologue or during a turn's motion are ignored, so one turn cannot
		// start on top of another.
		if (!this._prologue || this._motion != Motion.Still)
		{
			return;
		}

		// The second argument is true here, while both reopen methods pass false.
		this.ShowTab(chapter, true, false);
	}

	/// <summary>
	/// JalleDex reopens its own prologue, at its first chapter. Only on
	/// the JalleDex book, and only between turns.
	/// </summary>
	private void ReopenKingsPrologue()
	{
		// Only the JalleDex book reopens this way. It leaves _prologueStays untouched.
		if (this._shogunsBook || this._motion != Motion.Still)
		{
			return;
		}

		this._prologue = true;
		this._prologueChapter = 0;
		// The footer is hidden while the prologue is shown. The null check covers a footer not
		// built yet.
		if (this._footer != null)
		{
			this._footer.Visible = false;
		}

		this.ShowTab(0, false, false);
	}

	/// <summary>
	/// ShōgunsBlade reopens its own prologue. It stays open: a door open,
	/// where Next turns away. Only on ShōgunsBlade's book.
	/// </summary>
	private void ReopenShogunsPrologue()
	{
		if (!this._shogunsBook || this._motion != Motion.Still)
		{
			return;
		}

		this._prologue = true;
		// Only the ShōgunsBlade reopen sets this. The JalleDex reopen leaves it as it was.
		this._prologueStays = true;
		this._prologueChapter = 0;
		if (this._footer != null)
		{
			this._footer.Visible = false;
		}

		this.ShowTab(0, false, false);
	}

	private void AddShogun2Speeches(Control column)
	{
		Section(column, ScreenText.L("SHOGUN 2 SPEECHES"), 22f);

		// Left empty here. RefreshShogun2Speeches fills it with whether the game was found.
		Label gamePicked = Body(string.Empty, Faded);
		column.Controls.Add(gamePicked);
		Shogun2SpeechRow commanderRow = this.AddShogun2SpeechRow(column, Shogun2PackKind.Preparation, ScreenText.L("Commander speeches"), ScreenText.L("Import commander speeches…"));
		Shogun2SpeechRow advisorRow = this.AddShogun2SpeechRow(column, Shogun2PackKind.Battle, ScreenText.L("Battle advisor"), ScreenText.L("Import battle advisor…"));
		// Only one view is held, so calling this again replaces the earlier rows as far as
		// refreshing goes.
		this._shogun2SpeechView = new Shogun2SpeechView(gamePicked, commanderRow, advisorRow);
	}

	private void ImportShogun2Speeches(Shogun2PackKind kind)
	{
		// Preview and a blocked import both return without any dialog.
		if (this._preview || this._host.Shogun2ImportBlocked)
		{
			return;
		}

		Shogun2Install? installed = this._host.Shogun2Now();
		// An unprovable install is what the browse is for, not a brick.
		if (installed is not null && installed.Missing(kind) is null)
		{
			// A found install that can supply this kind imports directly, passing null as the
			// folder.
			this._host.ImportShogun2SpeechesFromWindow(kind, null);
			return;
		}

		string saved = this._settings.Shogun2Source;
		// The dialog opens at the saved Shogun 2 source only if that folder still exists. It is
		// disposed when the method ends.
		using var dialog = new FolderBrowserDialog
		{
			Description = ScreenText.L("Choose the Shogun 2 folder containing shogun2.exe."),
			ShowNewFolderButton = false,
			SelectedPath = Directory.Exists(saved) ? saved : string.Empty
		};

		// Cancelling the dialog starts no import.
		if (dialog.ShowDialog(this) == DialogResult.OK)
		{
			this._host.ImportShogun2SpeechesFromWindow(kind, dialog.SelectedPath);
		}
	}

	private void RefreshShogun2Speeches()
	{
		// Null until AddShogun2Speeches has run, so there is nothing to repaint.
		Shogun2SpeechView? view = this._shogun2SpeechView;
		if (view is null)
		{
			return;
		}

		// In preview the install is null, yet every message below treats preview as found.
		Shogun2Install? installed = this._preview ? null : this._host.Shogun2Now();
		string? language = Shogun2LanguageName(installed?.Language);
		// Not found (outside preview) asks for the folder. Otherwise it says found, adding the
		// language's display name when one is known.
		Say(view.Game, installed is null && !this._preview
				? ScreenText.L("Shogun 2 was not found. Choose its installation folder.")
				: string.IsNullOrWhiteSpace(language)
				? ScreenText.L("Shogun 2 found.")
				: ScreenText.F($"Shogun 2 found ({language})."),
			installed is not null || this._preview ? Good : Faded);

		TrayHost.Shogun2ImportState? importing = this._preview ? null : this._host.Shogun2Import;
		bool blocked = !this._preview && this._host.Shogun2ImportBlocked;
		foreach (Shogun2SpeechRow row in new[] { view.Commander, view.Advisor })
		{
			Shogun2ImportedPack? imported = this._preview ? null : this._host.Shogun2SpeechPackNow(row.Kind);
			string? gameMissing = installed?.Missing(row.Kind);
			// The host's import state applies to a row only when its Kind matches. Busy means
			// Active; failed means inactive with a non-null Error.
			bool busy = (importing?.Kind == row.Kind ? importing : null) is { Active: true };
			string? failed = (importing?.Kind == row.Kind ? importing : null) is { Active: false, Error: { } error } ? error : null;
			// A row with no matching import shows a fraction of 0.
			double fraction = (importing?.Kind == row.Kind ? importing : null)?.Fraction ?? 0;
			// First match wins: busy, failed, imported, game unreadable, ready. For example, an
			// imported pack whose game is now missing still shows its count.
			string detail = busy
				? ScreenText.F($"Reading words and voices… {fraction:P0}")
				: failed is not null
					? ScreenText.F($"Shogun 2 import failed ({failed}).")
					: imported is not null
						? ImportedShogun2Count(imported)
					: gameMissing is not null
						? ScreenText.F($"Shogun 2 cannot be read ({gameMissing}).")
						: installed is not null || this._preview ? ScreenText.L("Ready to import.") : string.Empty;

			// The status hides when detail is empty, which happens only when no install was found
			// outside preview.
			Show(row.Status, detail.Length is not 0);
			// Bad needs a failure, or a missing game with nothing imported. An imported pack with
			// a missing game still reads Good.
			Say(row.Status, detail,
				busy ? Waiting
					: failed is not null || (gameMissing is not null && imported is null)
						? Bad
						: imported is not null ? Good : Faded);
			row.Progress.Visible = busy;
			if (busy)
			{
				row.Progress.Set(fraction);
			}

			// Only the host's block disables the button. A running import does not, on its own.
			row.Import.Enabled = !blocked;
		}
	}

	/// <summary>
	/// For example, Count 1234 with language "czech" and SharedAudioCount 10 gives "Imported 1,234
	/// lines (Čeština captions, 10 shared recordings)." N0 grouping follows the current culture.
	/// </summary>
	private static string ImportedShogun2Count(Shogun2ImportedPack pack)
	{
		string? language = Shogun2LanguageName(pack.Language);
		return language is null
			? ScreenText.F($"Imported {pack.Count:N0} lines.")
			: pack.SharedAudioCount > 0 && !string.Equals(pack.Language, "english", StringComparison.OrdinalIgnoreCase)
				? ScreenText.F($"Imported {pack.Count:N0} lines ({language} captions, {pack.SharedAudioCount:N0} shared recordings).")
			: ScreenText.F($"Imported {pack.Count:N0} lines ({language}).");
	}

	/// <summary>
	/// Null or empty gives null. Czech and Italian have fixed names. Other ids are matched
	/// case-insensitively against JalleDexLanguages.All, and an unknown id such as "german" is
	/// returned as it stands.
	/// </summary>
	private static string? Shogun2LanguageName(string? language) => language switch
	{
		null or "" => null,
		"czech" => "Čeština",
		"italian" => "Italiano",
		_ => JalleDex.Core.Localization.JalleDexLanguages.All
				.FirstOrDefault(known => string.Equals(known.Id, language, StringComparison.OrdinalIgnoreCase))
				?.NativeName ?? language
	};

	private static string SengokuPacksName => ScreenText.L("Sengoku culture packs");

	// True while ShōgunsBlade is filling these packs in.
	private bool BuildingShogunateEdition => !this._preview && this._host.BuildingShogunateEdition;

	private void AddSengokuCulturePacks(Control column)
	{
		// Views from an earlier build of this page are pruned first, so the list holds only live
		// controls.
		this._shogunateEditionViews.RemoveAll(view => view.Line.IsDisposed);

		Section(column, ScreenText.L("SENGOKU CULTURE PACKS"), 22f);
		column.Controls.Add(Body(ScreenText.L("Shogunate's armies from 1180: ShōgunsBlade's own troops to 1492, then the Sengoku armies and Shokuho's matchlocks, by region. Prepare with Bannerlord closed, once ShōgunsBlade is built."), Faded));

		// Hidden until a refresh has a disk-space line to show.
		Label space = Body(string.Empty, Faded);
		space.Visible = false;
		column.Controls.Add(space);

		Label line = Body(string.Empty, Faded);
		column.Controls.Add(line);

		PulseBar bar = new(this._scale, this._wrap) { Margin = new Padding(0, (int)Px(6f), 0, (int)Px(2f)), Visible = false };
		column.Controls.Add(bar);

		// The basic button passes false to the host; the full button below passes true. In
		// preview, neither does anything.
		ActionButton build = this.KingsSetupAction(ScreenText.L("Prepare Sengoku culture packs"), (_, _) =>
		{
			if (!this._preview)
			{
				this._host.BuildShogunateEditionFromWindow(false);
			}
		});
		build.Margin = new Padding(0, (int)Px(6f), 0, (int)Px(4f));
		column.Controls.Add(build);

		ActionButton buildFull = this.KingsSetupAction(ScreenText.L("Prepare full Sengoku culture packs"), (_, _) =>
		{
			if (!this._preview)
			{
				this._host.BuildShogunateEditionFromWindow(true);
			}
		});
		buildFull.Margin = new Padding(0, (int)Px(2f), 0, (int)Px(4f));
		column.Controls.Add(buildFull);

		this._shogunateEditionViews.Add(new ShogunateEditionView(space, line, bar, build, buildFull));
	}

	private void AddSengokuCulturesSwitch(Control column)
	{
		Section(column, ScreenText.L("SENGOKU CULTURE PACKS"), 22f);
		// The switch reads and writes ShogunateEditionEnabled through the getter and setter given
		// here.
		this.Add(column, ScreenText.L("Use Sengoku culture packs"),
			() => this._settings.ShogunateEditionEnabled,
			value => this._settings.ShogunateEditionEnabled = value,
			ScreenText.L("Fields Shogunate's armies from the prepared packs when CK3 runs Shogunate."));
	}

	private void RefreshShogunateEdition(TrayHost.ShogunsBladeStanding shogunsBlade, bool bannerlordRunning)
	{
		// Disposed views are pruned, and nothing is painted unless some view remains and chapter 2
		// is open.
		this._shogunateEditionViews.RemoveAll(view => view.Line.IsDisposed);
		if (this._shogunateEditionViews.Count == 0)
		{
			return;
		}

		if (!this.OnPrologueChapter(2))
		{
			return;
		}

		// In preview, a fixed standing marked Missing is made, carrying the ShogunsBlade state,
		// Shokuho and source passed in.
		var standing = this._preview
			? new TrayHost.ShogunateEditionStanding(true, ShogunateEditionBuilt.Missing, shogunsBlade.Built, shogunsBlade.Shokuho, shogunsBlade.MadeFrom)
			: this._host.ShogunateEditionNow(shogunsBlade);

		bool building = this.BuildingShogunateEdition;
		string buildNote = this._preview ? string.Empty : this._host.ShogunateEditionBuildStatus;
		bool failed = !this._preview && this._host.ShogunateEditionBuildFailed;

		string line;
		Color tone;
		var stampedAtIt = standing.DreamsOfLegends;
		string? changedAt = standing.DreamsOfLegendsChecked;
		// Requires the current build to have been made explicitly without Dreams of Legends, so a
		// null flag does not count, and both the stamped version and the checked version to be
		// known.
		var withoutTheLayer = standing.Built == ShogunateEditionBuilt.Current
			&& standing.BuiltWithDreamsOfLegends is false
			&& stampedAtIt is not null
			&& changedAt is not null;

		// First matching branch wins. Build progress and failure come before any check of
		// prerequisites, and prerequisites come before the built state.
		if (building)
		{
			line = buildNote;
			tone = Waiting;
		}
		else if (failed)
		{
			line = buildNote;
			tone = Bad;
		}
		else if (!standing.BannerlordFound)
		{
			line = ScreenText.L("Bannerlord — not found. The packs are made in its Modules folder.");
			tone = Bad;
		}
		else if (standing.Shokuho is null)
		{
			line = ScreenText.L("Shokuho — not installed. The packs are forged from it.");
			tone = Bad;
		}
		else if (!standing.ShokuhoMatches)
		{
			line = ScreenText.F($"Shokuho — {standing.Shokuho.Version} is installed; the packs are forged from {standing.MadeFrom}.");
			tone = Bad;
		}
		else if (standing.ShogunsBlade != ShogunsBladeBuilt.Ready)
		{
			line = ScreenText.F($"Build {ShogunsBladeName} first.");
			tone = Faded;
		}
		else if (standing.Built == ShogunateEditionBuilt.Stale)
		{
			line = ScreenText.L("Out of date: prepare them again to use them.");
			tone = Waiting;
		}
		else if (withoutTheLayer && stampedAtIt!.Version == changedAt)
		{
			line = ScreenText.L("Built without Dreams of Legends: prepare them again to take its armour.");
			tone = Waiting;
		}
		else if (withoutTheLayer && this.ShadersPrepared)
		{
			// Complete and honest: the merge leaves DoL out until THIS build
			// has checked it, and the book says that instead of reading
			// "ready" here and a prompt against this same build elsewhere.
			line = ScreenText.F($"Ready. Dreams of Legends {stampedAtIt!.Version} is left out until a JalleDex update checks it; this one checked {changedAt}.");
			tone = Good;
		}
		else if (standing.Built == ShogunateEditionBuilt.Current && !this.ShadersPrepared)
		{
			// Built, but the graphics ShōgunsBlade needs have not been BUILT
			// from Bannerlord's shader files: a ShōgunsBlade battle will otherwise
			// compile them while loading, with the whole game frozen.
			line = ScreenText.L("Built. Prepare their shaders below before a battle uses them.");
			tone = Waiting;
		}
		else if (standing.Built == ShogunateEditionBuilt.Current)
		{
			line = standing.BuiltFull == true
				? this._settings.ShogunateEditionEnabled
					? ScreenText.L("Full packs ready and enabled. Start Bannerlord through JalleDex.")
					: ScreenText.L("Full packs ready. Enable in Battle Settings.")
				: this._settings.ShogunateEditionEnabled
					? ScreenText.L("Ready and enabled. Start Bannerlord through JalleDex.")
					: ScreenText.L("Ready. Enable in Battle Settings.");
			tone = Good;
		}
		else
		{
			line = ScreenText.L("Not prepared yet.");
			tone = Faded;
		}

		// BuiltFull must be exactly true, so a null value counts as not full.
		bool whole = standing.Built != ShogunateEditionBuilt.Missing && standing.BuiltFull == true;
		// Only the prerequisites decide this. The built state does not, so a stale or current
		// build may still be prepared again.
		bool ready = standing.BannerlordFound
			&& standing.ShokuhoMatches
			&& standing.ShogunsBlade == ShogunsBladeBuilt.Ready;

		(string idle, bool ready) basic;
		if (building)
		{
			basic = (ScreenText.L("Preparing Sengoku culture packs…"), false);
		}
		else
		{
			// "again" appears only when a basic build exists. After a full build, the basic button
			// reads plainly.
			basic = this.EditionBuildButton(
				standing.Built != ShogunateEditionBuilt.Missing && !whole ? ScreenText.L("Prepare Sengoku culture packs again") : ScreenText.L("Prepare Sengoku culture packs"),
				ready,
				bannerlordRunning);
		}

		// The full button's label never shows a waiting message, but its Enabled state below
		// shares basic.ready.
		string fullIdle = whole ? ScreenText.L("Prepare full Sengoku culture packs again") : ScreenText.L("Prepare full Sengoku culture packs");

		(long used, long total)? space = this._preview ? null : this._host.ShogunateEditionSpace(standing);
		// Preview or a null answer leaves spaceText empty, which hides the space label.
		string? spaceLine = space is (var have, var need) ? SpaceSaid(have, need) : null;
		string spaceText = spaceLine is null ? string.Empty : SengokuPacksName + " — " + spaceLine;

		// The host's progress is read only while building. Otherwise the bar is hidden anyway.
		double work = building ? this._host.ShogunateEditionProgress : 0;
		foreach (ShogunateEditionView view in this._shogunateEditionViews)
		{
			Say(view.Space, spaceText, Faded);
			Show(view.Space, spaceText.Length > 0);
			Say(view.Line, line, tone);
			Show(view.Bar, building);
			if (building)
			{
				view.Bar.Set(work);
			}

			// Text is assigned only when it differs from what is shown.
			if (view.Build.Text != basic.idle)
			{
				view.Build.Text = basic.idle;
			}

			view.Build.Enabled = basic.ready;
			if (view.BuildFull.Text != fullIdle)
			{
				view.BuildFull.Text = fullIdle;
			}
			view.BuildFull.Enabled = basic.ready;
		}

		// The shader section is refreshed as well, told whether the packs are current.
		this.RefreshShaderPreparation(standing.Built == ShogunateEditionBuilt.Current);
	}

	/// <summary>The culture packs' button: its label, and whether it may be
	/// pressed, or why it waits while another operation runs.</summary>
	private (string idle, bool ready) EditionBuildButton(string idle, bool ready, bool bannerlordRunning)
	{
		// Preview returns the given label and readiness unchanged.
		if (this._preview)
		{
			return (idle, ready);
		}

		// Checks run in a fixed order, and the first running operation names the label and
		// disables the button. A running Bannerlord is checked last.
		if (this._host.BuildingShogunsBlade)
		{
			return (ScreenText.F($"Waiting for {ShogunsBladeName}…"), false);
		}

		if (this._host.BuildingLateCultures)
		{
			return (ScreenText.L("Waiting for late culture packs…"), false);
		}

		if (this._host.BuildingCultureFlavour)
		{
			return (ScreenText.L("Preparing Culture Pack Flavour…"), false);
		}

		if (this._host.PreparingRbmCulturePacks)
		{
			return (ScreenText.L("Waiting for RBM culture packs…"), false);
		}

		if (this._host.PreparingVlandianLances)
		{
			return (ScreenText.L("Waiting for tournament lances…"), false);
		}

		if (this._host.BuildingRoyalWeapons)
		{
			return (ScreenText.L("Waiting for royal weapons…"), false);
		}

		if (this._host.GeneratingRealmBanners)
		{
			return (ScreenText.L("Waiting for realm banners…"), false);
		}

		if (this._host.Starting(InstalledGame.Bannerlord))
		{
			return (ScreenText.L("Waiting for Bannerlord to start…"), false);
		}

		if (this._host.BattleOperationActive)
		{
			return (ScreenText.L("Finish the current battle first"), false);
		}

		if (this._host.PreparingShaders)
		{
			return (ScreenText.L("Waiting for the shaders…"), false);
		}

		if (bannerlordRunning)
		{
			return (ScreenText.L("Close Bannerlord to prepare Sengoku culture packs"), false);
		}

		return (idle, ready);
	}

	/// <summary>Whether the graphics the Sengoku troops need were built from
	/// Bannerlord's own shader files.</summary>
	private bool ShadersPrepared => !this._preview && this._host.ShogunateEditionShadersPreparedShown();

	private void AddShaderPreparation(Control column)
	{
		// Views left from an earlier build of this page are pruned before the new ones are added.
		this._shaderPreparationViews.RemoveAll(view => view.Line.IsDisposed);

		Section(column, ScreenText.L("SHADERS"), 22f);
		column.Controls.Add(Body(ScreenText.L("Builds the graphics the Sengoku and ShōgunsBlade troops' armour and horses need, once, here, from Bannerlord's own shader files, so no battle has to build them while it loads. Bannerlord is not opened."), Faded));

		Label line = Body(string.Empty, Faded);
		column.Controls.Add(line);

		PulseBar bar = new(this._scale, this._wrap) { Margin = new Padding(0, (int)Px(6f), 0, (int)Px(2f)), Visible = false };
		column.Controls.Add(bar);

		ActionButton build = this.KingsSetupAction(ScreenText.L("Prepare shaders"),
			(_, _) =>
			{
				if (!this._preview)
				{
					this._host.PrepareShadersFromWindow();
				}
			});
		build.Margin = new Padding(0, (int)Px(6f), 0, (int)Px(4f));
		column.Controls.Add(build);

		// Kept so a shader refresh can repaint this line, bar and button.
		this._shaderPreparationViews.Add(new ShaderPreparationView(line, bar, build));
	}
}
