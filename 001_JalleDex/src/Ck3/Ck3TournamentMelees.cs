/*
 * Locates the single pending melee pivotal event addressed to the local player, checks that its
 * activity is the one on screen, then follows process memory from the module base to that live
 * activity, its current planned phase and that phase's guest-subset map. The two teams, captains
 * and qualifiers are cross-checked, each entrant's variable store is read, and the activity, phase
 * list, pending-event sequence value and subset map are re-read and compared before a snapshot is
 * returned. FindEvent and OnScreen gate Read, SameMelee compares two snapshots, and Decide turns a
 * snapshot plus a posting capability into a button state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3
{
    /// <summary>
    /// Reads the pivotal event of your tournament melee and projects the live activity's
    /// current-phase guest subsets onto the two fighting teams, their captains and the qualified
    /// guests.  A team list is refused when the event, the subset map or the activity changes
    /// while it is read.
    /// </summary>
    public static class Ck3TournamentMelees
    {
        /// <summary>
        /// Event key that FindEvent, OnScreen and SameMelee all require.
        /// </summary>
        public const string PivotalEvent = "contest_events.0610";
        /// <summary>
        /// Read compares the resolved name of the current phase's id against this string.
        /// </summary>
        public const string Phase = "tournament_phase_melee";

        /// <summary>
        /// Upper bound for the two teams combined and for every subset's two element counts in
        /// Subsets.
        /// </summary>
        public const int MostEntrants = 64;
        /// <summary>
        /// Bounds both the planned-phase count and its capacity read from the activity.
        /// </summary>
        public const int MostPhases = 32;
        /// <summary>
        /// Largest bucket count Subsets will read, so the table read is at most 4096 × 64 = 262144
        /// bytes.
        /// </summary>
        public const int MostSubsetBuckets = 4096;

        /// <summary>
        /// Finds the one melee pivotal event, or the exact reason that one could not be named.
        /// Ambiguous or incompletely read events are refused.
        /// </summary>
        public static Ck3PendingEvent FindEvent(Ck3PendingEventsReading reading, out string why)
        {
            if (reading == null) throw new ArgumentNullException(nameof(reading));
            // Default reason, left in place when no matching event is pending (zero matches).
            why = "CK3 has no melee pivotal event for you";
            if (reading.Status != Ck3PendingEventsStatus.Ok) { why = reading.Why; return null; }
            // Only events flagged for the local player with the melee key count; any other pending
            // event is ignored.
            var result = reading.Events.Where(e => e.ForYou && e.Key == PivotalEvent).ToArray();
            // Zero matches keeps the default reason, while two or more get their own reason; both
            // return null.
            if (result.Length != 1) { if (result.Length > 1) why = "more than one melee pivotal event is pending for you"; return null; }
            var pending = result[0];
            if (!string.IsNullOrWhiteSpace(pending.Problem)) { why = "the melee event was not read completely: " + pending.Problem; return null; }
            // Scopes may be null, leaving these arrays null, which the check below treats as
            // refusal.
            var contestants = pending.Scopes?.Where(s => s.Name == "pivotal_contestant").ToArray();
            var activities = pending.Scopes?.Where(s => s.Name == "activity").ToArray();
            // Every identity must agree on the local player: recipient, root data, root handle and
            // the single contestant scope, plus exactly one activity scope whose data is not -1. A
            // LocalPlayer of null or -1 fails at once, which later lets Read use
            // LocalPlayer!.Value without a null check.
            if (reading.LocalPlayer is int local && local != -1 &&
                pending.Recipient == local && pending.Type == Ck3EventBoxType.Character &&
                pending.RootType == pending.ScopeTypes.Character && pending.RootData is long rootData &&
                Fits32(rootData) && (int)rootData == local && pending.Root?.Handle == local &&
                pending.WindowName == "widget_activity_locale_fullscreen_event" &&
                contestants != null && contestants.Length == 1 && contestants[0].Type == pending.ScopeTypes.Character &&
                Fits32(contestants[0].Data) && (int)contestants[0].Data == local && contestants[0].Character?.Handle == local &&
                activities != null && activities.Length == 1 && activities[0].Type == pending.ScopeTypes.Activity &&
                Fits32(activities[0].Data) && (int)activities[0].Data != -1)
            {
                // Empty reason marks success to callers.
                why = string.Empty;
                return pending;
            }
            why = "the melee event does not identify you as its competing character and one valid activity";
            return null;
        }

        /// <summary>
        /// Accepts any value that fits 32 bits as either signed or unsigned; the later (int) cast
        /// keeps the low 32 bits, so 4294967295 becomes -1 and is caught by the != -1 tests.
        /// </summary>
        private static bool Fits32(long value) => value >= int.MinValue && value <= uint.MaxValue;

        /// <summary>
        /// Whether the melee event is still well formed and its activity is the one being shown.
        /// </summary>
        public static bool OnScreen(Ck3PendingEvent pending, Ck3ActivityViewReading view)
        {
            if (pending == null) throw new ArgumentNullException(nameof(pending));
            if (view == null) throw new ArgumentNullException(nameof(view));
            // Repeats FindEvent's structural checks but against the event's own Recipient instead
            // of the local player, so a stored event can be rechecked without a fresh events
            // reading.
            var activity = pending.Scopes?.Where(s => s.Name == "activity").ToArray();
            var contestants = pending.Scopes?.Where(s => s.Name == "pivotal_contestant").ToArray();
            // The final clause asks the activity view whether this activity and event instance are
            // showing; any non-null reason makes the event count as off screen.
            return pending.Key == PivotalEvent && pending.ForYou && pending.Type == Ck3EventBoxType.Character &&
                string.IsNullOrWhiteSpace(pending.Problem) &&
                pending.WindowName == "widget_activity_locale_fullscreen_event" &&
                pending.RootType == pending.ScopeTypes.Character && pending.Root?.Handle == pending.Recipient &&
                pending.RootData is long rootData && Fits32(rootData) && (int)rootData == pending.Recipient &&
                contestants != null && contestants.Length == 1 && contestants[0].Type == pending.ScopeTypes.Character &&
                Fits32(contestants[0].Data) && (int)contestants[0].Data == pending.Recipient &&
                activity != null && activity.Length == 1 && activity[0].Type == pending.ScopeTypes.Activity &&
                Fits32(activity[0].Data) && (int)activity[0].Data != -1 &&
                Ck3ActivityView.WhyNotShowing(view, (int)activity[0].Data, pending.Instance) == null;
        }

        /// <summary>
        /// Reads and proves one current-phase guest assignment and every team member into a
        /// complete event snapshot.
        /// </summary>
        public static Ck3TournamentMeleeReading Read(
            ICk3Memory memory, Ck3Layout layout, Ck3DuelRoute duel, Ck3PendingEventsReading events,
            Ck3ActivityViewReading view, Func<int, long?> character, Func<int, string> nameOf = null)
        {
            if (memory == null) throw new ArgumentNullException(nameof(memory));
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            if (duel == null) throw new ArgumentNullException(nameof(duel));
            if (character == null) throw new ArgumentNullException(nameof(character));
            // A null events reading throws here, inside FindEvent.
            var pending = FindEvent(events, out var why);
            if (pending == null) return new Ck3TournamentMeleeReading(null, why, null, false);
            // Single cannot throw here because FindEvent already proved exactly one activity scope
            // exists.
            int activity = (int)pending.Scopes.Single(s => s.Name == "activity").Data;
            bool onScreen = OnScreen(pending, view);
            // Every refusal after this point carries the found event and the on-screen flag, so
            // callers can still tell which event failed.
            Ck3TournamentMeleeReading Refuse(string reason) => new Ck3TournamentMeleeReading(null, reason, pending, onScreen);
            // A null view throws inside OnScreen before this line is reached.
            if (!onScreen) return Refuse(Ck3ActivityView.WhyNotShowing(view, activity, pending.Instance) ?? "the melee is not on the tournament grounds");
            // Refuses whenever the layout's build and table identifiers differ, or no melee route
            // exists for those tables.
            if (layout.Build != layout.Tables || Ck3MeleeNativeRoute.For(layout.Tables) is not Ck3MeleeNativeRoute route)
                return Refuse("no independently attested melee roster route is known for CK3 " + layout.Build);

            // All global offsets below are relative to the module base.
            var module = memory.ModuleBase.ToInt64();
            // An odd value is treated as a write in progress; the even value is kept and compared
            // again at the end to detect changes during the read.
            if (memory.ReadInt32(module + duel.PendingLock) is not int seqlock || (seqlock & 1) != 0)
                return Refuse("CK3 was changing its pending events");
            // The name table turns interned ids into strings for phase ids, subset names,
            // variables and flag values.
            var names = Ck3Duel.NameTable.Read(memory, duel, module, out why, out var transientTable);
            if (names == null) return Refuse(why);
            // The low 24 bits of the activity reference index the activity database; for example
            // 0x01000005 gives index 5.
            int activityIndex = activity & 0xFFFFFF;
            // Resolves the activity through database → indirection array (16-byte slots, pointer
            // at +8) → object, then requires the expected vtable, the same reference at +8 and the
            // route's tag check, so a reused slot is refused.
            if (memory.ReadInt64(module + route.ActivityDatabase) is not long database || !Ck3Duel.Plausible(database) ||
                memory.ReadInt32(database + 44) is not int databaseLimit || databaseLimit < 0 || databaseLimit > 0x1000000 ||
                activityIndex >= databaseLimit ||
                memory.ReadInt64(database + 32) is not long indirection || !Ck3Duel.Plausible(indirection) ||
                memory.ReadInt64(indirection + (long)activityIndex * 16 + 8) is not long activityPointer || !Ck3Duel.Plausible(activityPointer) ||
                memory.ReadInt64(activityPointer) is not long activityVtable || activityVtable != module + route.ActivityVtable ||
                memory.ReadInt32(activityPointer + 8) is not int liveActivity || liveActivity != activity || !route.Tagged(memory, activityPointer))
                return Refuse("the event's activity reference would not resolve to that exact live CActivity");
            // These 28 bytes are kept whole so the same span can be re-read and compared after the
            // entrants are read.
            var activityLead = memory.Read(activityPointer + 968, 28);
            if (activityLead == null) return Refuse("the activity's planned phases would not read");
            // As laid out here: phase array pointer at 0, capacity at 8, count at 12 and current
            // index at 24.
            long phases = BitConverter.ToInt64(activityLead, 0);
            int phaseCapacity = BitConverter.ToInt32(activityLead, 8), phaseCount = BitConverter.ToInt32(activityLead, 12);
            int phaseIndex = BitConverter.ToInt32(activityLead, 24);
            // For example, count 3 with capacity 4 accepts indexes 0 to 2; a capacity below the
            // count or above 32 is refused.
            if (!Ck3Duel.Plausible(phases) || phaseCount < 1 || phaseCount > MostPhases || phaseCapacity < phaseCount ||
                phaseCapacity > MostPhases || phaseIndex < 0 || phaseIndex >= phaseCount)
                return Refuse("the activity's current phase is outside its bounded planned-phase list");
            // Phase slots are 56 bytes apart; the slot address itself is passed to Subsets.
            long phase = phases + (long)phaseIndex * 56;
            // The slot must point to an object with the route's phase vtable whose id names the
            // melee phase.
            if (memory.ReadInt64(phase) is not long phasePointer || !Ck3Duel.Plausible(phasePointer) ||
                memory.ReadInt64(phasePointer) is not long phaseVtable || phaseVtable != module + route.PhaseVtable ||
                memory.ReadInt32(phasePointer + 8) is not int phaseId || names.Of(phaseId) != Phase)
                return Refuse("the activity's current phase is not CK3's melee phase");
            // Subsets returns null on any unreadable, malformed or changing map, with its own
            // reason in why.
            if (Subsets(memory, phase, out why) is not Dictionary<string, int[]> subsets) return Refuse(why);
            // Only the five required subsets are demanded here; winner and second_place are
            // optional.
            if (!subsets.TryGetValue("team_alpha", out var alpha) || !subsets.TryGetValue("team_beta", out var beta) ||
                !subsets.TryGetValue("team_alpha_captain", out var alphaCaptain) ||
                !subsets.TryGetValue("team_beta_captain", out var betaCaptain) || !subsets.TryGetValue("qualified", out var qualified))
                return Refuse("the current melee phase does not contain both real teams, their captains and its qualifiers");
            // Example that passes: alpha {1,2} captained by 1, beta {3} captained by 3, qualified
            // {1,2,3}, with the local player among 1 to 3. Teams must be non-empty, disjoint, at
            // most 64 together, and must equal qualified as a set.
            if (alpha.Length == 0 || beta.Length == 0 || alpha.Length + beta.Length > MostEntrants ||
                alphaCaptain.Length != 1 || betaCaptain.Length != 1 ||
                !alpha.Contains(alphaCaptain[0]) || !beta.Contains(betaCaptain[0]) ||
                alpha.Intersect(beta).Any() || !alpha.Concat(beta).Contains(events.LocalPlayer!.Value) ||
                alpha.Concat(beta).Except(qualified).Any() || qualified.Except(alpha.Concat(beta)).Any())
                return Refuse("the melee's team membership, captain or qualification is inconsistent");
            // A non-empty winner or second_place subset means the melee is decided, so the teams
            // are no longer reported.
            if ((subsets.TryGetValue("winner", out var winner) && winner.Length > 0) || (subsets.TryGetValue("second_place", out var second) && second.Length > 0))
                return Refuse("CK3 already has a result for this melee");
            // The holder state is needed by Ck3Duel.Store to find each entrant's variable store.
            if (!Ck3DatabaseGlobals.For(layout.Tables, out _).TryGetValue("CCoatOfArmsScriptDatabase", out var restrictionHolderGlobal) ||
                memory.ReadInt64(module + restrictionHolderGlobal) is not long restrictionHolder || !Ck3Duel.Plausible(restrictionHolder) ||
                memory.ReadInt64(restrictionHolder + layout.CoatOfArmsGameState) is not long restrictionHolderState || !Ck3Duel.Plausible(restrictionHolderState))
                return Refuse("the campaign's character variable holder would not read");
            // Add below cannot hit a duplicate handle, because Subsets rejects repeated values
            // within a subset and the teams were proved disjoint.
            var people = new Dictionary<int, Ck3EventCharacter>();
            foreach (int handle in alpha.Concat(beta))
            {
                // Each handle must map to a plausible character pointer whose stored id equals the
                // handle, with a non-zero variable store whose variables decode; the first failure
                // refuses the whole reading.
                if (handle == -1 || character(handle) is not long pointer || !Ck3Duel.Plausible(pointer) ||
                    memory.ReadInt32(pointer + layout.CharacterId) is not int live || live != handle ||
                    Ck3Duel.Store(memory, layout, duel, restrictionHolderState, pointer, handle) is not long store || store == 0 ||
                    Ck3Duel.Variables(memory, duel, store, names) is not Dictionary<string, (int flag, int type, long value)> variables)
                    return Refuse($"melee entrant {handle} is not a readable live character with a variable store");
                // An eligible entrant holds value-typed contest_aptitude and progress_to_victory
                // and has neither the resigned nor the disqualified flag.
                if (!variables.TryGetValue("contest_aptitude", out var aptitude) || aptitude.type != duel.TypeValue ||
                    !variables.TryGetValue("progress_to_victory", out var progress) || progress.type != duel.TypeValue ||
                    variables.ContainsKey("resigned_contest_flag") || variables.ContainsKey("disqualified_contest_flag"))
                    return Refuse($"melee entrant {handle} is no longer an eligible contestant");
                // Flag-typed variables also get their value's name resolved; other types carry
                // null there.
                var rows = variables.Select(v => new Ck3EventVariable(v.Key, v.Value.flag, v.Value.type, v.Value.value,
                    v.Value.type == duel.TypeFlag ? names.Of((int)v.Value.value) : null)).ToArray();
                // nameOf is optional; without it the character's name is null.
                people.Add(handle, new Ck3EventCharacter(handle, nameOf?.Invoke(handle), true, rows));
            }
            // Re-reads the activity reference, the same 28 phase bytes and the sequence value; any
            // difference refuses, since the entrants may have been read from a changed melee.
            if (memory.ReadInt32(activityPointer + 8) is not int afterActivity || afterActivity != activity ||
                memory.Read(activityPointer + 968, activityLead.Length) is not byte[] activityAfter || !activityLead.SequenceEqual(activityAfter) ||
                memory.ReadInt32(module + duel.PendingLock) is not int afterSeq || afterSeq != seqlock)
                return Refuse("CK3's melee changed while its teams were being read");
            // Both subset maps must hold the same keys with element-wise equal arrays, so order
            // within a subset counts here.
            var afterSubsets = Subsets(memory, phase, out why);
            if (afterSubsets == null || subsets.Count != afterSubsets.Count || subsets.Any(p => !afterSubsets.TryGetValue(p.Key, out var a) || !p.Value.SequenceEqual(a)))
                return Refuse("CK3's melee changed while its teams were being read");
            // The province scope is optional and its absence does not refuse the reading.
            var province = pending.Scopes.Where(s => s.Name == "province" && s.Type == duel.TypeProvince).ToArray();
            // Exactly one province scope with data in 0 to int.MaxValue gives the venue; otherwise
            // the venue is null.
            int? provinceId = province.Length == 1 && province[0].Data >= 0 && province[0].Data <= int.MaxValue ? (int)province[0].Data : null;
            // Every lookup in people succeeds because the local player and both captains were
            // proved to be team members.
            var melee = new Ck3TournamentMelee(pending, activity, phaseIndex, people[events.LocalPlayer!.Value],
                new Ck3MeleeTeam("team_alpha", people[alphaCaptain[0]], alpha.Select(h => people[h]).ToArray()),
                new Ck3MeleeTeam("team_beta", people[betaCaptain[0]], beta.Select(h => people[h]).ToArray()),
                provinceId);
            return new Ck3TournamentMeleeReading(melee, string.Empty, pending, true);
        }

        /// <summary>
        /// Reads the 32-byte map header at phase + 16, then the whole bucket table, decodes the
        /// seven known subset names and re-reads header and table to prove nothing changed. Returns
        /// null with a reason on any failure.
        /// </summary>
        private static Dictionary<string, int[]> Subsets(ICk3Memory memory, long phase, out string why)
        {
            why = "the current phase's guest-subset map would not read";
            if (memory.Read(phase + 16, 32) is not byte[] map) return null;
            // Header fields as read: bucket array at 8, mask at 20, extra bucket count in byte 24.
            long pairs = BitConverter.ToInt64(map, 8);
            int mask = BitConverter.ToInt32(map, 20);
            int used = map[24];
            // Example: mask 15 and byte 24 equal to 2 give 18 buckets of 64 bytes.
            long capacity = (long)mask + 1 + used;
            // The mask must be one less than a power of two: 15 passes because 16 & 15 is 0, while
            // 14 fails because 15 & 14 is 14.
            if (mask < 0 || ((long)mask + 1 & mask) != 0 || capacity < 1 || capacity > MostSubsetBuckets || !Ck3Duel.Plausible(pairs) ||
                memory.Read(pairs, checked((int)capacity * 64)) is not byte[] table)
                return null;
            // Ordinal comparison keeps name matching exact.
            var result = new Dictionary<string, int[]>(StringComparer.Ordinal);
            for (int i = 0; i < capacity; i++)
            {
                int e = i * 64;
                // A zero byte at +4 marks an empty bucket, which is skipped.
                if (table[e + 4] == 0) continue;
                long stringPointer = pairs + e;
                // A value of 255 at +4 leaves the name null, which refuses the whole map.
                string name = table[e + 4] != 255 ? Ck3String.Read(memory, stringPointer + 8) : null;
                // A missing, empty, over-long or repeated name makes the map untrustworthy rather
                // than merely skipped.
                if (name == null || name.Length < 1 || name.Length > 128 || result.ContainsKey(name)) return null;
                // Names outside the seven subsets are skipped after validation, so they neither
                // appear in the result nor are bounds-checked.
                if (name is not ("team_alpha" or "team_beta" or "team_alpha_captain" or "team_beta_captain" or "qualified" or "winner" or "second_place")) continue;
                // Each bucket's list, as read: element pointer at +40, then two 32-bit counts at
                // +48 and +52; countLimit sets how many elements are taken.
                long entries = BitConverter.ToInt64(table, e + 40);
                int count = BitConverter.ToInt32(table, e + 48), countLimit = BitConverter.ToInt32(table, e + 52);
                // Both counts are bounded by 64, the +48 count may not be below the +52 count, and
                // a pointer is only required when elements are read.
                if (countLimit < 0 || countLimit > MostEntrants || count < countLimit || count > MostEntrants ||
                    (countLimit > 0 && !Ck3Duel.Plausible(entries))) return null;
                // A countLimit of zero yields an empty array without reading memory.
                var values = new int[countLimit];
                if (countLimit > 0)
                {
                    if (memory.Read(entries, countLimit * 4) is not byte[] raw) return null;
                    for (int v = 0; v < countLimit; v++) values[v] = BitConverter.ToInt32(raw, v * 4);
                    // Values of -1 and repeated handles refuse the map, which keeps later team
                    // checks and dictionary keys unique.
                    if (values.Contains(-1) || values.Distinct().Count() != countLimit) return null;
                }
                result.Add(name, values);
            }
            // The header and the table are both re-read byte for byte; a difference gets its own
            // reason.
            if (memory.Read(phase + 16, map.Length) is not byte[] mapAfter || !map.SequenceEqual(mapAfter) ||
                memory.Read(pairs, table.Length) is not byte[] tableAfter || !table.SequenceEqual(tableAfter))
            {
                why = "CK3 changed its guest-subset map while it was read";
                return null;
            }
            why = string.Empty;
            return result;
        }

        /// <summary>Two readings are the same melee when event, phase, venue, you and both rosters match.</summary>
        public static bool SameMelee(Ck3TournamentMelee one, Ck3TournamentMelee other) =>
            one.Event.Key == PivotalEvent && other.Event.Key == PivotalEvent && one.Activity == other.Activity &&
            one.PhaseIndex == other.PhaseIndex && one.Venue == other.Venue && one.Event.Record == other.Event.Record &&
            one.Event.Instance == other.Event.Instance && one.You.Handle == other.You.Handle &&
            SameTeam(one.Alpha, other.Alpha) && SameTeam(one.Beta, other.Beta);

        /// <summary>
        /// Member order is ignored by sorting handles, but team key and captain must match exactly.
        /// </summary>
        private static bool SameTeam(Ck3MeleeTeam one, Ck3MeleeTeam other) =>
            one.Key == other.Key && one.Captain.Handle == other.Captain.Handle &&
            one.Members.Select(m => m.Handle).OrderBy(h => h).SequenceEqual(other.Members.Select(m => m.Handle).OrderBy(h => h));

        /// <summary>
        /// Hidden unless the melee's event is still well formed and on screen; then Enabled only
        /// when a post is possible, otherwise Unverified with a reason.
        /// </summary>
        public static DuelButtonState Decide(Ck3TournamentMelee melee, Ck3ActivityViewReading view, bool canPost, out string why)
        {
            why = null;
            // Null inputs hide the button instead of throwing, unlike OnScreen itself.
            if (melee == null || view == null || !OnScreen(melee.Event, view)) return DuelButtonState.Hidden;
            if (canPost) return DuelButtonState.Enabled;
            why = "The exact melee's native team-result return is unavailable";
            return DuelButtonState.Unverified;
        }
    }
}
