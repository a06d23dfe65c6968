/*
 * Guards one fight operation with a cross-process lease in the exchange directory, waits for
 * Bannerlord's result while that lease stays active, then writes the result back into a running
 * CK3 session. The lease id and its directory live in _hostLeaseId and
 * _hostLeaseExchangeDirectory, and every read or change of them happens under _hostLeaseGate.
 * WaitForResult polls every 50 ms. It stops when the lease is cleared, when the request is
 * archived as refused or stale, when Bannerlord closes, or when its deadline passes. WriteBack
 * then checks the battle is running, prepares the write, may ask for confirmation, pauses CK3,
 * commits, archives the result and records the story, traits and captives. Each step that fails
 * reports through EndUnfinished and returns before the later steps.
 */
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Writeback;
using JalleDex.Ck3;
using JalleDex.Ck3.Agent;
using JalleDex.Orchestration;

namespace JalleDex.Host;

#pragma warning disable CA1506
internal sealed partial class TrayHost : ApplicationContext
{
	/// <summary>Accepts a process lease before the battle request is ever staged.</summary>
	private bool TryBeginHostLease(string exchangeDirectory, out string? hostLeaseId, out string problem)
	{
		// The out id is cleared first so that every false return leaves it null; problem is
		// assigned on each path.
		hostLeaseId = null;
		if (string.IsNullOrEmpty(exchangeDirectory))
		{
			problem = "the Bannerlord exchange directory is unavailable";
			return false;
		}

		// The cross-process lease decides whether two tray instances can run the
		// same operation.
		string candidate;
		// The lease is created before the gate is taken. If the gate then shows this process
		// already has an operation, the new lease is released again instead of replacing the
		// recorded one.
		if (!BattleRequestLease.TryCreate(exchangeDirectory, out candidate, out problem))
			return false;

		lock (_hostLeaseGate)
		{
			if (_hostLeaseId is not null)
			{
				// This process already has an operation. Release the lease just
				// created.
				BattleRequestLease.TryRelease(exchangeDirectory, candidate, out _);
				problem = "another Host fight operation already owns the request lease";
				return false;
			}

			// Both fields are set together. The other lease methods treat the lease as active only
			// while the id matches and the directory is not null.
			_hostLeaseId = candidate;
			_hostLeaseExchangeDirectory = exchangeDirectory;
			hostLeaseId = candidate;
			return true;
		}
	}

	/// <summary>
	/// Returns true when no lease is held. If the release fails, both fields are kept so that a
	/// later call can retry it, and false is returned. The optional timeout is passed straight to
	/// BattleRequestLease.TryRelease.
	/// </summary>
	private bool ReleaseHostLease(TimeSpan? timeout = null)
	{
		lock (_hostLeaseGate)
		{
			string? hostLeaseId = _hostLeaseId;
			string? exchangeDirectory = _hostLeaseExchangeDirectory;
			if (hostLeaseId is null || exchangeDirectory is null) return true;
			if (!BattleRequestLease.TryRelease(exchangeDirectory, hostLeaseId, out string problem, timeout))
			{
				HostLog.Debug($"Could not release Host operation lease {hostLeaseId}: {problem}");
				return false;
			}

			_hostLeaseId = null;
			_hostLeaseExchangeDirectory = null;
			return true;
		}
	}

	/// <summary>
	/// Compares ordinally against the recorded id under the gate. The C# lock is re-entrant, so
	/// WaitForResult can call this while it already holds _hostLeaseGate.
	/// </summary>
	private bool IsHostLeaseActive(string hostLeaseId)
	{
		lock (_hostLeaseGate)
			return string.Equals(_hostLeaseId, hostLeaseId, StringComparison.Ordinal)
				&& _hostLeaseExchangeDirectory is not null;
	}

	/// <summary>
	/// Has three outcomes. It returns cancelled true when the recorded lease is no longer this one.
	/// It returns false with cancelled false when the release itself fails, so the caller may
	/// retry. It returns true, with the fields cleared, once the release succeeds.
	/// </summary>
	private bool TryCompleteHostLease(
		string expectedHostLeaseId,
		out bool cancelled,
		out string problem)
	{
		lock (_hostLeaseGate)
		{
			if (!string.Equals(_hostLeaseId, expectedHostLeaseId, StringComparison.Ordinal) ||
			    _hostLeaseExchangeDirectory is null)
			{
				cancelled = true;
				problem = "the Host operation was cancelled before its result could be accepted";
				return false;
			}

			// Release the lease before Host accepts and deletes the result. If the
			// release fails, the same task keeps waiting and retries; its result file
			// is not discarded by accident.
			if (!BattleRequestLease.TryRelease(
				_hostLeaseExchangeDirectory, expectedHostLeaseId, out problem))
			{
				cancelled = false;
				return false;
			}

			_hostLeaseId = null;
			_hostLeaseExchangeDirectory = null;
			cancelled = false;
			problem = string.Empty;
			return true;
		}
	}

	/// <summary>
	/// Waits for Bannerlord's result for this battle while the operation lease is held.
	/// </summary>
	private JalleDex.Core.Contract.BattleResult? WaitForResult(
		string battleId, string hostLeaseId, out string why,
		bool retainHostLease = false)
	{
		JalleDex.Core.Contract.BattleResult? result = null;
		string? problem = null;
		// The deadline is never shorter than 60 seconds: a ResultWaitSeconds of 30 gives 60
		// seconds, and 300 gives 300.
		DateTime stopAt;
		{
			DateTime started = DateTime.UtcNow;
			stopAt = started.AddSeconds(Math.Max(60, _settings.ResultWaitSeconds));
		}
		string resultPath = ApplyService.DefaultResultPath;
		// If the request path has no directory part, this is null and the refused or stale archive
		// check is skipped.
		string? requestDirectory = Path.GetDirectoryName(StageService.DefaultRequestPath);
		bool sawOther = false;
		why = "Bannerlord did not report the battle in time.";

		// The picture and hang watchers are disposed by the using declarations whenever the method
		// returns, on every exit path.
		using var pictures =
			BattlePicture.Watch(
				ApplyService.ExchangeDirectory,
				battleId,
				() => _watcher.State.BannerlordUp.Handle);
		using var hang = HangCatcher.Watch(
			battleId, () => _watcher.State.BannerlordUp, () => BannerlordHeld);
		// Whether Bannerlord was observed up at least once during this wait: "has
		// gone" is never concluded from a Bannerlord that has not been seen.
		bool bannerlordSeen = false;
		while (DateTime.UtcNow < stopAt)
		{
			// Releasing the operation stops this wait.
			if (!IsHostLeaseActive(hostLeaseId))
			{
				HostLog.Debug($"The Host operation lease for {battleId} was cancelled; no longer waiting for Bannerlord.");
				why = "The battle was called off before Bannerlord reported it.";
				return null;
			}

			// A refused or quarantined request is archived; either makes it final that
			// Bannerlord will never apply this battle.
			if (requestDirectory is not null)
			{
				// Refused and stale requests are both looked for under the request directory at
				// their canonical archive paths for this battle id.
				if (File.Exists(BattleRequestFiles.CanonicalArchivePath(requestDirectory, "refused", battleId))
				    || File.Exists(BattleRequestFiles.CanonicalArchivePath(requestDirectory, "stale", battleId)))
				{
					HostLog.Debug($"Bannerlord refused or quarantined {battleId}; no longer waiting for a result.");
					why = "Bannerlord could not load the battle.";
					return null;
				}
			}

			bool up = _watcher.State.BannerlordUp.Running;
			bannerlordSeen = bannerlordSeen || up;
			if (bannerlordSeen && !up)
			{
				HostLog.Debug("Bannerlord has closed without reporting a battle.");
				why = "Bannerlord closed before the battle was finished.";
				return null;
			}

			// A result for another battle is said about once and otherwise ignored.
			if (File.Exists(resultPath) && ContractJson.TryRead<JalleDex.Core.Contract.BattleResult>(resultPath, ref result, ref problem)
			    && result is not null)
			{
				if (result.BattleId == battleId)
				{
					_returnCover?.Show();
					_returnCover?.CoverIfRequested();
					// The persistent Host keeps this accepted operation cancellable
					// while its write-back runs; the one-shot caller releases it here.
					bool accepted;
					bool cancelled;
					string lockProblem;
					// With retainHostLease the lease is only checked, under the gate, and kept for
					// the caller to release after write-back. Without it, the lease is released
					// here before the result is accepted.
					if (retainHostLease)
					{
						lock (_hostLeaseGate)
						{
							accepted = IsHostLeaseActive(hostLeaseId);
							cancelled = !accepted;
							lockProblem = accepted
								? string.Empty
								: "the Host operation was cancelled before its result could be accepted";
						}
					}
					else accepted = TryCompleteHostLease(hostLeaseId, out cancelled, out lockProblem);

					if (!accepted)
					{
						if (cancelled)
						{
							HostLog.Debug($"Discarding the result for {battleId}: {lockProblem}.");
							why = "The battle was called off before its result could be taken.";
							return null;
						}

						HostLog.Debug($"Could not yet accept the result for {battleId}: {lockProblem}. Retrying.");
						// The result file is left in place and the loop carries on. Retrying
						// continues every 50 ms until the release succeeds, the lease is cancelled
						// or the deadline passes.
						Thread.Sleep(50);
						continue;
					}

					HostLog.Debug($"Bannerlord reported {result.BattleId}: {result.Outcome}.");
					return result;
				}

				if (!sawOther)
					HostLog.Debug($"A result for {result.BattleId} is sitting in the exchange "
						+ $"folder and we are waiting for {battleId}. Ignoring it.");
			}

			sawOther = true;
			Thread.Sleep(50);
		}

		return null;
	}

	/// <summary>
	/// Asks CK3 once more whether the battle is really running, at the moment of the
	/// write, and refuses if it still reads pending.
	/// </summary>
	private bool WaitForTheBattleToBeReal(Ck3Session session)
	{
		// Returns true when the battle is running, and also when no pending combat id comes back.
		// It refuses only when a pending id is reported and the battle is not running.
		if (ApplyService.IsBattleRunning(session, ApplyService.DefaultResultPath, out int? started)
		    || started is not int pending)
			return true;

		HostLog.Debug(
			$"REFUSING: combat {pending} still reads pending at the write-back, which " +
			"should be impossible — the button only offers a battle CK3 has started. " +
			"Writing into a pending combat is discarded when CK3 begins it (recon-26), " +
			$"so nothing is written. The result is kept at {ApplyService.DefaultResultPath} " +
			"and can still be applied with `cb apply --write`.");
		// The refusal returns the player to CK3 and writes nothing; the result file stays where it
		// is.
		GoToCk3();
		return false;
	}

	private void WriteBack(
		Ck3Session session, BattleResult result, Ck3DataTables tables,
		BattleStory? story, bool siege = false,
		bool defended = false, Ck3WarSides? war = null)
	{
		// madeIt picks the story text key suffix and the fallback word used in every message
		// below.
		string madeIt = siege ? "siege" : "battle";
		StoryTextLiteral madeItPhrase = StoryText.Authored($"engagement.{madeIt}", madeIt);
		// A field battle must really be running before anything is written.
		if (!siege && !WaitForTheBattleToBeReal(session))
		{
			EndUnfinished(story,
				StoryText.Literal(
					"unfinished.not_started",
					"CK3 had not started your battle, so nothing was written: anything written into a battle CK3 has not begun is undone the moment it does. Nothing in your campaign has changed."));
			return;
		}

		// The user's death settings override the default write-back options for this one
		// preparation.
		ApplyOutcome outcome = ApplyService.Prepare(
			session, ApplyService.DefaultResultPath,
			options: WritebackOptions.Default with
				{ PlayerCanDie = _settings.PlayerCanDie, ChampionsCanDie = _settings.ChampionsCanDie },
			tables: tables);

		foreach (var issue in outcome.Issues)
			HostLog.Debug($"  {issue}");
		// Each fate is logged with why it does or does not get an after-action row. A siege never
		// gets one. Otherwise, a fate without a row is explained as the player, a non-knight
		// commander, or a knight with no CK3 handle.
		foreach (var fate in outcome.Fates)
		{
			HostLog.Debug($"  {fate.Line}");
			HostLog.Debug(siege
				? "    no after-action row: a siege has no after-action report"
				: !fate.HasLedgerRow
					? $"    no after-action row: {(fate.IsPlayer
						? "the played character has none"
						: !HeroRoles.HasKnightRole(fate.Role)
							? "a commander has none"
							: "no CK3 handle was read for them")}"
					: fate.Outcome == CharacterOutcome.Killed
						? "    their after-action row will be written, dead column included"
						: "    their after-action row takes kills; nothing goes in its dead column");
		}

		// On a refusal ArchiveResult is never reached, so the result stays at DefaultResultPath
		// and can still be applied later.
		if (outcome.Refusal is not null)
		{
			GoToCk3();
			HostLog.Debug($"The result is kept at {ApplyService.DefaultResultPath}.");
			EndUnfinished(story, result.Outcome is BattleOutcome.Abandoned
				? StoryText.Interpolated(
					"unfinished.left", $"You left the {madeItPhrase} before it was decided, so nothing changes in CK3.")
				: StoryText.Interpolated(
					"unfinished.refused",
					$"The {madeItPhrase} was fought, but its result could not be put back into CK3 ({outcome.Refusal!.TrimEnd('.')}). Nothing in your campaign has changed."));
			return;
		}

		// The preview dialog is shown only when ConfirmBeforeWriting is on. Declining stops before
		// CK3 is paused or written.
		if (_settings.ConfirmBeforeWriting && !ConfirmWrite(session, outcome))
		{
			GoToCk3();
			EndUnfinished(story,
				StoryText.Literal(
					"unfinished.declined",
					"You chose not to put the result into CK3, so nothing changes there."));
			return;
		}

		Ck3FateEffects? effects = null;
		// The resolved effect keys are used only against the run of CK3 they were
		// resolved in.
		if (_effectKeys is not null)
		{
			// Keys are dropped unless they come from the same CK3 instance as this session,
			// including when either instance is unknown. Both fields are cleared, so later battles
			// do not try them again.
			if (_effectKeysFrom is null || session.Memory.Instance is null
			    || !string.Equals(_effectKeysFrom, session.Memory.Instance, StringComparison.Ordinal))
			{
				HostLog.Debug("  the champion effects were read from a different run of CK3, so they are not used. The fates are recorded only.");
				_effectKeys = null;
				_effectKeysFrom = null;
			}
		}

		Ck3EffectKeys? keys = _effectKeys;
		if (keys is not null)
		{
			string problem;
			Ck3FateAddresses? fateAddresses =
				Ck3FateAddresses.For(session.Layout, out problem);
			// effects stays null if the fate addresses cannot be found for this layout or the
			// combine fails. problem then holds the reason from whichever step failed.
			effects = fateAddresses is not null
				? Ck3EffectResolver.Combine(
					keys, session.Memory, fateAddresses,
					CharacterAddresses(session, outcome), out problem)
				: null;
			if (effects is null) HostLog.Debug($"  champion effects unavailable: {problem}");
		}
		else HostLog.Debug("  champion effects were never resolved for this battle.");

		var sent = new List<string>();
		var sentAt = new List<StoryTextAtLine>();
		if (effects is null)
		{
			HostLog.Debug("  the casualties still apply; the fates are recorded only.");
			// The player is told about the missing effects only when some champion was wounded or
			// killed. sentAt records the line's index in sent for its narration.
			if (outcome.Fates.Any(f =>
				    f.Outcome is CharacterOutcome.Wounded or CharacterOutcome.Killed))
			{
				StoryText noted = StoryText.Literal(
					"after.effects_unavailable",
					"Your army's losses are in CK3, but the champions' wounds and deaths could not be put there this time.");
				sentAt.Add(new StoryTextAtLine(sent.Count, noted));
				sent.Add(noted.English);
			}
		}

		// CK3 must be paused before Commit. If pausing fails, nothing is committed and the result
		// file is kept.
		if (!FreezeCk3())
		{
			GoToCk3();
			HostLog.Debug($"The result is kept at {ApplyService.DefaultResultPath}.");
			EndUnfinished(story, StoryText.Interpolated(
				"unfinished.pause_failed",
				$"The {madeItPhrase} was fought, but CK3 could not be paused to take the result, so nothing was written."));
			return;
		}

		ApplyCommitOutcome written = ApplyService.Commit(session, outcome, fateEffects: effects);
		// The backup notice goes in front of every other line of the after-battle text.
		if (written.Backup is { Backed: true } backup)
		{
			HostLog.Debug($"  {SaveBackup.Describe(backup)}");
			sent.Insert(0, "Your saves were backed up first.");
		}

		foreach (string note in written.Notes ?? Array.Empty<string>())
			HostLog.Debug($"  {note}");
		foreach (var applied in written.Fates)
			HostLog.Debug($"  {applied.Line}");

		// A part-written commit gets its own message telling the player not to save and to reload.
		// A clean failure reports that nothing could be written.
		if (!written.Applied)
		{
			GoToCk3();
			EndUnfinished(story,
				written.PartWritten
					? StoryText.Interpolated(
						"unfinished.part_written",
						$"THE {StoryText.Authored($"engagement.{madeIt}_upper", madeIt.ToUpperInvariant())} IS ONLY PART-WRITTEN. {written.Failure} Do not save; reload.")
					: StoryText.Interpolated(
						"unfinished.write_failed",
						$"The {madeItPhrase} was fought, but nothing could be written to CK3: {written.Failure}"));
			return;
		}

		StoryText? siegeNote = null;
		string after;
		if (siege)
		{
			// The walls are recorded as fallen only when the commit concluded the siege and
			// Prepare produced a conclusion naming the siege.
			if (written.SiegeConcluded && outcome.Conclusion is { } sieged)
				_battles.WallsFell(session, sieged.Siege.Handle, session.Reader.CurrentDate().Hours);

			after = BattleStory.SiegeEnding(
				defended, written.SiegeConcluded,
				SiegeConclusion.Applies(outcome.Memory.WinningSideIndex), written.GarrisonLeft);
			HostLog.Debug(
				$"Applied: {written.RegimentsWritten} regiment(s), " +
				$"{outcome.Memory.MenLost:N0} men lost by the besieger. " +
				(written.SiegeConcluded
					? "The siege's progress is at CK3's maximum: the holding falls on its next daily tick, through CK3's own siege-completed path. "
					: "The siege carries on as CK3 has it. ") +
				(written.GarrisonLeft is { } walls
					? $"The garrison was written down to {walls:N0}. "
					: "The garrison's men were not written. ") +
				$"We fought it as a win for side {outcome.Memory.WinningSideIndex + 1}.");
		}
		else
		{
			siegeNote = StoryText.Literal(
				"after.field.continues",
				"CK3 finishes the battle from here: give it a moment and it ends the way one of its own battles does, with its own pursuit and retreat.");
			after = siegeNote.English;
			HostLog.Debug(
				$"Applied: {written.RegimentsWritten} regiment(s), " +
				$"{outcome.Memory.MenLost:N0} men. NOT concluded — the losing side has " +
				"nobody left standing and CK3 ends it from here, with its own pursuit and retreat. " +
				$"We fought it as a win for side {outcome.Memory.WinningSideIndex + 1}.");
			// _fought is set only for field battles, and cleared when Prepare produced no battle.
			_fought = outcome.Battle is { } battle ? JalleDex.Ck3.FoughtBattle.Of(battle) : null;
		}

		// The result is archived only after a successful commit, so any earlier return leaves it
		// where Bannerlord wrote it.
		ArchiveResult(result);
		GoToCk3();
		var siegeAftermath = siege
			? new StorySiegeAftermath(
				sent.Count, defended,
				written.SiegeConcluded,
				SiegeConclusion.Applies(outcome.Memory.WinningSideIndex),
				written.GarrisonLeft)
			: null;
		// after is always the last entry of sent, so the siege note's narration index is
		// sent.Count - 1.
		sent.Add(after);
		if (siegeNote is not null)
			sentAt.Add(new StoryTextAtLine(sent.Count - 1, siegeNote));
		// The siege aftermath text wins over the field note, and the field note over the plain
		// English line.
		string sentText = siegeAftermath?.InLanguage(ScreenText.Language)
			?? siegeNote?.InLanguage(ScreenText.Language)
			?? after;

		// A field battle CK3 counts in its war is counted only once the sides and the
		// place are known.
		WarToCount? warToCount =
			!siege
			&& war is { Ck3CountsTheBattle: true, Ledger: { } ledger }
			&& outcome.Battle is { Sides: { Count: 2 } sides }
			&& sides[0].Identity?.Handle is int firstSide
			&& sides[1].Identity?.Handle is int secondSide
			&& story?.Province is int province
				? new WarToCount(war, ledger.Battles.Count, firstSide, secondSide, province)
				: null;

		// A story is written only when there was one and Prepare produced a plan. When the war
		// will count this battle, its credit starts as waiting on CK3 until CountInTheWar runs.
		BattleStory? writtenStory = null;
		if (story is not null && outcome.Plan is { } plan)
		{
			writtenStory = story.Fought(result, plan, sent, null, siegeAftermath)
				.WithAfterwardsNarration(sentAt);
			if (warToCount is not null && writtenStory.War is { } storyWar)
				writtenStory = writtenStory with { War = storyWar with { Battle = StoryWarCredit.WaitingOnCk3 } };
			FinishStory(writtenStory);
			Tell(sentText);
		}
		else Report(sentText, after);

		// For a siege with assault credits or a recorded assault result, the saved story's war
		// credit is rebuilt from them and saved again.
		AssaultRecorded? assault = ApplyService.RecordAssault(session, written, line => HostLog.Debug(line));
		BattleStory? savedStory = writtenStory;
		if (siege && writtenStory?.War is { } siegeWar
		    && (written.AssaultCredits.Count > 0 || assault?.Result is not null))
		{
			savedStory = writtenStory with
			{
				War = siegeWar with { Battle = WarCount.OfAssault(siegeWar, written.AssaultCredits, assault?.Result) }
			};
			SaveStory(savedStory);
		}

		// The battle is counted in the war only when both the story's war and a complete
		// WarToCount exist.
		if (writtenStory?.War is not null && warToCount is not null)
			CountInTheWar(writtenStory, warToCount);

		// Traits and captives are applied after the commit. Their presentation callbacks are
		// collected into lists and then turned into friendly log lines in the screen language.
		var traits = ApplyPendingTraits(session, written);
		var captureCallbacks = new List<ApplyPresentationCallback>();
		CapturePresentationRun capture = ApplyService.TakeCaptivesWithPresentation(
			session, written,
			message => HostLog.Debug(message),
			line => captureCallbacks.Add(new ApplyPresentationCallback(line)));
		var captivesTaken = capture.Captives;
		foreach (string traitLine in ApplyPresentation.ForCallbacks(
			traits.Events, traits.Callbacks, ScreenText.Language, true))
			HostLog.Friendly(traitLine.Trim());
		foreach (string captureLine in ApplyPresentation.ForCallbacks(
			capture.Events, captureCallbacks, ScreenText.Language, false))
			HostLog.Friendly(captureLine.Trim());

		// The story is saved once more only when named captives were taken. It is rebuilt from the
		// same lines and keeps the war credit of savedStory.
		if (savedStory is not null && story is not null && outcome.Plan is { } capturePlan)
		{
			// A named captive is a battle fact, so the story is saved again with them.
			IReadOnlyDictionary<int, StoryCaptive>? captives = StoryCaptive.Of(
				captivesTaken, savedStory.Player?.Handle);
			if (captives is { Count: > 0 })
				SaveStory(story.Fought(
					result, capturePlan,
					sent, captives, siegeAftermath)
				.WithAfterwardsNarration(sentAt)
				with { War = savedStory.War });
		}
	}

	/// <summary>
	/// Without a story, the message is only reported. With one, the story is finished as
	/// unfinished, and a seven-second warning balloon is shown on the UI thread.
	/// </summary>
	private void EndUnfinished(BattleStory? story, StoryText why)
	{
		string presented = why.InLanguage(ScreenText.Language);
		if (story is null)
		{
			Report(presented, why.English);
			return;
		}

		FinishStory(story.UnfinishedNarrated(why, null));
		OnUi(() => _tray.ShowBalloonTip(7000, "JalleDex", presented, ToolTipIcon.Warning));
	}

	/// <summary>
	/// Collects the trait callbacks into a list during the call and returns them read-only,
	/// alongside the events.
	/// </summary>
	private static (IReadOnlyList<ApplyPresentationEvent> Events, IReadOnlyList<ApplyPresentationCallback> Callbacks) ApplyPendingTraits(
		Ck3Session session, ApplyCommitOutcome commit)
	{
		var callbacks = new List<ApplyPresentationCallback>();
		IReadOnlyList<ApplyPresentationEvent> events = ApplyService.ApplyPendingTraitsWithPresentation(
			session, commit,
			message => HostLog.Debug(message),
			line => callbacks.Add(new ApplyPresentationCallback(line)));
		return (events, callbacks.AsReadOnly());
	}

	/// <summary>
	/// The preview is told whether the effect keys belong to this CK3 run, using the same test
	/// WriteBack applies before using them.
	/// </summary>
	private bool ConfirmWrite(Ck3Session session, ApplyOutcome outcome) =>
		Confirm(BattlePreview.OfWriteBack(
			outcome,
			_effectKeys is not null && _effectKeysFrom is not null && session.Memory.Instance is not null
				&& string.Equals(_effectKeysFrom, session.Memory.Instance, StringComparison.Ordinal),
			ScreenText.Language));

	/// <summary>
	/// Moves the result into the applied folder under its battle id, overwriting any earlier file
	/// there. IO and access errors are only logged, in which case the result stays in the exchange
	/// folder.
	/// </summary>
	private static void ArchiveResult(BattleResult result)
	{
		try
		{
			string applied = Path.Combine(ApplyService.ExchangeDirectory, "applied");
			Directory.CreateDirectory(applied);
			File.Move(
				ApplyService.DefaultResultPath,
				Path.Combine(applied, "battle-result-" + result.BattleId + ".json"),
				true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			HostLog.Debug($"archiving the result after applying it: {ex}");
		}
	}

	/// <summary>
	/// problem is empty when TryOpen reports no failure; the session may be null on failure.
	/// </summary>
	private static Ck3Session? OpenSession(out string problem)
	{
		Ck3SessionProblem? failure = Ck3Session.TryOpen(out Ck3Session? session);
		problem = failure?.Message ?? string.Empty;
		return session;
	}

	/// <summary>
	/// Shows the preview modally on the UI thread and blocks until it closes. It is owned by the
	/// return cover window when one exists, and only OK counts as agreement.
	/// </summary>
	private bool Confirm(BattlePreview preview)
	{
		bool agreed = false;
		OnUiWait(() =>
		{
			using var form = new BattlePreviewForm(preview);
			IWin32Window? owner = _returnCover?.Window as IWin32Window;
			agreed = (owner is not null ? form.ShowDialog(owner) : form.ShowDialog()) == DialogResult.OK;
		});
		return agreed;
	}

	/// <summary>
	/// A siege takes precedence over a battle. The result is null when the siege cannot be read for
	/// staging or when neither a siege nor a battle is given.
	/// </summary>
	private static BattlePreview? PreviewBeforeTheFight(
		Ck3Session session, Ck3DataTables tables, LiveBattle? battle, int side,
		LiveSiege? siege, int? siegeOnScreen)
	{
		if (siege is not null)
		{
			SiegeToStage? staged = StageService.ReadSiegeToStage(session, siege, siegeOnScreen, out _);
			if (staged is null) return null;
			return BattlePreview.OfSiege(
				staged, tables.Styler,
				StageService.Place(tables.Titles, staged.Walls),
				ScreenText.Language);
		}

		if (battle is not null)
			return BattlePreview.OfBattle(battle, side, tables.Styler, ScreenText.Language);
		return null;
	}
}
#pragma warning restore CA1506
