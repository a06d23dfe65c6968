/*
 * Recognises a pending CK3 Full Tilt joust event aimed at the local player, then reads game memory
 * to confirm the live tournament activity, its current jousting phase and the bracket round both
 * riders share. FindEvent and OnScreen check the event's scopes. Read walks from the activity
 * database to the current phase's subset table, where Subsets and Collect snapshot the qualified,
 * semi_finalist, finalist and winner lists. Read ends by re-reading the pending-events lock, the
 * activity, the phase list and the subsets, and fails if anything moved. HasIdentity and Decide
 * later re-check a stored bout against its event to choose the duel button state.
 */
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

public static class Ck3TournamentJousts
{
    public const string PivotalEvent = "contest_events.0860";
    public const string Phase = "tournament_phase_joust";
    /// <summary>
    /// Caps on counts read from memory; any value above them makes the structure count as
    /// unreadable instead of being used.
    /// </summary>
    const int MostPhases = 32;
    const int MostEntrants = 64;
    const int MostSubsetBuckets = 4096;

    /// <summary>
    /// True when the 64-bit value fits a signed or unsigned 32-bit range, so its low 32 bits can be
    /// taken as a handle with an unchecked cast; for example 4294967295 becomes -1.
    /// </summary>
    static bool Packed(long value) => value is >= int.MinValue and <= uint.MaxValue;

    /// <summary>
    /// Succeeds only when exactly one Full Tilt event for you is pending and its root, single
    /// pivotal contestant, single activity and single opponent all agree with the local player; on
    /// success why is empty, otherwise it explains the null.
    /// </summary>
    public static Ck3PendingEvent? FindEvent(Ck3PendingEventsReading events, Ck3DuelRoute route, out string why)
    {
        why = "CK3 has no Joust: Full Tilt event for you";
        // A failed pending-events read passes its own reason through.
        if (events.Status != Ck3PendingEventsStatus.Good) { why = events.Why; return null; }
        var matches = events.Events.Where(e => e.ForYou && e.Key == PivotalEvent).ToArray();
        // Zero matches keep the default reason, while two or more get a specific one.
        if (matches.Length != 1) { if (matches.Length > 1) why = "more than one Full Tilt is pending for you"; return null; }
        var pending = matches[0];
        var contestants = pending.Scopes?.Where(s => s.Name == "pivotal_contestant").ToArray();
        var activities = pending.Scopes?.Where(s => s.Name == "activity").ToArray();
        var versus = pending.Scopes?.Where(s => s.Name == "versus_contestant").ToArray();
        // Each scope must appear exactly once, have the expected type and fit in 32 bits; the
        // opponent's decoded handle must match its character and differ from the local player.
        if (events.LocalPlayer is { } local && PackedHandle.IsPresent(local) && pending.Recipient == local
            && pending.Type == 2 && pending.RootType == route.TypeCharacter && pending.RootData is { } root
            && Packed(root) && unchecked((int)root) == local && pending.Root?.Handle == local
            && string.IsNullOrWhiteSpace(pending.Problem) && pending.WindowName == "widget_activity_locale_fullscreen_event"
            && contestants is { Length: 1 } && contestants[0].Type == route.TypeCharacter && Packed(contestants[0].Data)
            && unchecked((int)contestants[0].Data) == local && contestants[0].Character?.Handle == local
            && activities is { Length: 1 } && activities[0].Type == pending.ScopeTypes.Activity && Packed(activities[0].Data)
            && PackedHandle.IsPresent(unchecked((int)activities[0].Data))
            && versus is { Length: 1 } && versus[0].Type == route.TypeCharacter && Packed(versus[0].Data)
            && PackedHandle.IsPresent(unchecked((int)versus[0].Data))
            && versus[0].Character?.Handle == unchecked((int)versus[0].Data) && versus[0].Character?.Handle != local)
        { why = string.Empty; return pending; }
        why = "the joust event does not identify you as its rider, one opponent and one activity"; return null;
    }

    /// <summary>
    /// Repeats FindEvent's shape checks with the event's own scope types and recipient instead of
    /// the route and local player, then asks the activity view whether that activity and event
    /// instance are showing.
    /// </summary>
    public static bool OnScreen(Ck3PendingEvent pending, Ck3ActivityViewReading view)
    {
        var activities = pending.Scopes?.Where(s => s.Name == "activity").ToArray();
        var contestants = pending.Scopes?.Where(s => s.Name == "pivotal_contestant").ToArray();
        if (pending.Key != PivotalEvent || !pending.ForYou || pending.Type != 2
            || !string.IsNullOrWhiteSpace(pending.Problem) || pending.WindowName != "widget_activity_locale_fullscreen_event"
            || pending.RootType != pending.ScopeTypes.Character || pending.Root?.Handle != pending.Recipient
            || pending.RootData is not { } root || !Packed(root) || unchecked((int)root) != pending.Recipient
            || contestants is not { Length: 1 } || contestants[0].Type != pending.ScopeTypes.Character
            || !Packed(contestants[0].Data) || unchecked((int)contestants[0].Data) != pending.Recipient
            || contestants[0].Character?.Handle != pending.Recipient || activities is not { Length: 1 }
            || activities[0] is not { } activity || activity.Type != pending.ScopeTypes.Activity
            || !Packed(activity.Data) || !PackedHandle.IsPresent(unchecked((int)activity.Data)))
        { return false; }
        return Ck3ActivityView.WhyNotShowing(view, unchecked((int)activity.Data), pending.Instance) is null;
    }

    /// <summary>
    /// Re-verifies a stored joust bout: its identity fields must be in range, and its event must
    /// still name the same activity, rider, opponent and venue province that the identity and bout
    /// record.
    /// </summary>
    public static bool HasIdentity(Ck3TournamentBout bout)
    {
        // Round must lie between 0 and 2, the three stages Read can assign, and Venue must be
        // positive; any failed check returns false.
        if (bout.Kind != Ck3TournamentBoutKind.Joust || bout.Identity is not { } id || id.PhaseDefinition <= 0 || id.PhaseIndex < 0 || id.Round is < 0 or > 2
            || id.Venue is not > 0 || !PackedHandle.IsPresent(id.Activity) || bout.You.Handle != bout.Event.Recipient
            || bout.Event.Key != PivotalEvent || !bout.Event.ForYou || bout.Event.Type != 2
            || bout.Event.RootType != bout.Event.ScopeTypes.Character || bout.Event.Root?.Handle != bout.You.Handle
            || bout.Event.RootData is not { } root || !Packed(root) || unchecked((int)root) != bout.You.Handle
            || bout.Event.WindowName != "widget_activity_locale_fullscreen_event" || !string.IsNullOrWhiteSpace(bout.Event.Problem)
            || bout.Opponent.Handle == bout.You.Handle || !PackedHandle.IsPresent(bout.Opponent.Handle))
        { return false; }
        var pairScopes = bout.Event.Scopes?.Where(s => s.Name == "activity").ToArray();
        var riders = bout.Event.Scopes?.Where(s => s.Name == "pivotal_contestant").ToArray();
        var opponents = bout.Event.Scopes?.Where(s => s.Name == "versus_contestant").ToArray();
        var provinces = bout.Event.Scopes?.Where(s => s.Name == "province").ToArray();
        var types = bout.Event.ScopeTypes;
        return pairScopes is { Length: 1 } && pairScopes[0].Type == types.Activity && Packed(pairScopes[0].Data)
            && unchecked((int)pairScopes[0].Data) == id.Activity && riders is { Length: 1 }
            && riders[0].Type == types.Character && Packed(riders[0].Data)
            && unchecked((int)riders[0].Data) == bout.You.Handle && riders[0].Character?.Handle == bout.You.Handle
            && opponents is { Length: 1 } && opponents[0].Type == types.Character && Packed(opponents[0].Data)
            && unchecked((int)opponents[0].Data) == bout.Opponent.Handle
            && opponents[0].Character?.Handle == bout.Opponent.Handle
            && provinces is { Length: 1 } && provinces[0].Type == types.Province
            && provinces[0].Data == id.Venue;
    }

    /// <summary>
    /// Hidden takes precedence over Gated: a bout that fails identity or is off screen shows no
    /// button, and only a visible bout reports a gating reason.
    /// </summary>
    public static DuelButtonState Decide(Ck3TournamentBout? bout, Ck3ActivityViewReading view, bool canPost, out string? why)
    {
        why = null;
        if (bout is null || !HasIdentity(bout) || !OnScreen(bout.Event, view)) { return DuelButtonState.Hidden; }
        // Rider readability is checked before the agent, so an unreadable rider is the reason
        // reported even when the agent is also absent.
        if (bout.You.Readable is not true || bout.Opponent.Readable is not true)
        { why = "CK3 cannot safely accept a variable command for both jousters"; return DuelButtonState.Gated; }
        if (!canPost) { why = "JalleDex's agent is not running in CK3, so the bout's result could not go back to it"; return DuelButtonState.Gated; }
        return DuelButtonState.Enabled;
    }

    /// <summary>
    /// Runs its checks in a fixed order: event, on-screen state, rider pair, memory route, live
    /// activity, current phase, bracket subsets, pairing variables and venue, then a second read of
    /// everything to catch changes. Each failure returns a reason and no bout.
    /// </summary>
    public static Ck3TournamentJoustReading Read(ICk3Memory memory, Ck3Layout layout, Ck3DuelRoute route,
        Ck3PendingEventsReading events, Ck3ActivityViewReading view)
    {
        string why;
        var pending = FindEvent(events, route, out why);
        // Without a qualifying event, the reading carries no event and no view and is marked off
        // screen.
        if (pending is null) { return new(null, why, null, false, null); }
        // Single cannot throw here because FindEvent has already required exactly one activity
        // scope.
        int wire = unchecked((int)pending.Scopes!.Single(s => s.Name == "activity").Data);
        bool onScreen = OnScreen(pending, view);
        if (!onScreen) { return Fail(Ck3ActivityView.WhyNotShowing(view, wire, pending.Instance) ?? "the joust is not on the tournament grounds"); }
        // Narrowed to this one event, so Ck3TournamentBouts.Find sees no other pending event.
        var events2 = events with { Events = [pending] };
        var pair = Ck3TournamentBouts.Find(events2, route, out why);
        if (pair is null) { return Fail(why); }
        // The native route is only looked up when layout.Build equals layout.Tables.
        var native = layout.Build != layout.Tables ? null : Ck3MeleeNativeRoute.For(layout.Tables);
        if (native is null) { return Fail($"no independently attested joust phase route is known for CK3 {layout.Build}"); }
        long module = memory.ModuleBase.ToInt64();
        // An odd lock value means CK3 is mid-update; the even value is kept as lock0 and must be
        // unchanged at the end, like a sequence counter.
        if (memory.ReadInt32(module + route.PendingLock) is not { } lock0 || (lock0 & 1) != 0) { return Fail("CK3 was changing its pending events"); }
        var names = Ck3Duel.NameTable.Read(memory, route, module, out why, out bool _); if (names is null) { return Fail(why); }
        // The low 24 bits of the packed activity reference index the activity array; for wire
        // 0x01000005 the index is 5. The array count is capped at 16777216, one more than the
        // largest 24-bit index.
        int bits = wire & 0xFFFFFF;
        // Each array entry is 16 bytes with the pointer 8 bytes in, and the object it points to
        // must carry the activity vtable, the same packed reference and the native tag.
        if (memory.ReadInt64(module + native.ActivityDatabase) is not { } database || !Ck3Duel.Plausible(database)
            || memory.ReadInt32(database + 44) is not { } mostActivities || mostActivities is < 0 or > 16777216
            || bits >= mostActivities || memory.ReadInt64(database + 32) is not { } activities || !Ck3Duel.Plausible(activities)
            || memory.ReadInt64(activities + (long)bits * 16 + 8) is not { } activity || !Ck3Duel.Plausible(activity)
            || memory.ReadInt64(activity) != module + native.ActivityVtable || memory.ReadInt32(activity + 8) != wire || !native.Tagged(memory, activity))
        { return Fail("the joust's packed activity reference no longer resolves to the exact live activity"); }
        // A single 0x1C-byte read yields the phase list pointer, its capacity, its count and the
        // current index together, so all four come from one moment.
        if (memory.Read(activity + 968, 0x1C) is not { } placed) { return Fail("the joust's planned phases would not read"); }
        long phases = BitConverter.ToInt64(placed, 0);
        int mostPhases = BitConverter.ToInt32(placed, 8);
        int phaseCount = BitConverter.ToInt32(placed, 12);
        int phaseIndex = BitConverter.ToInt32(placed, 24);
        // The current index must fall inside a list of 1 to 32 planned phases whose capacity is at
        // least its count.
        if (!Ck3Duel.Plausible(phases)
            || phaseCount is < 1 or > MostPhases || mostPhases < phaseCount || mostPhases > MostPhases
            || phaseIndex is < 0 || phaseIndex >= phaseCount)
        { return Fail("the joust's current phase is outside its planned-phase list"); }
        // Planned phases are 56 bytes apart, so index 2 sits 112 bytes past the list start; the
        // entry's first field points to the phase interval.
        long phaseAddress = phases + (long)phaseIndex * 56;
        // The interval's vtable and name-table key must identify the jousting phase, not another
        // tournament phase.
        if (memory.ReadInt64(phaseAddress) is not { } interval || !Ck3Duel.Plausible(interval)
            || memory.ReadInt64(interval) != module + native.PhaseVtable || memory.ReadInt32(interval + 8) is not { } phaseKey
            || names.Of(phaseKey) != Phase)
        { return Fail("the tournament's current phase is not jousting"); }
        Dictionary<string, int[]>? subsets = Subsets(memory, phaseAddress);
        // A missing qualified list fails, and so does a non-empty winner list, because that means
        // the bracket is already decided.
        if (subsets is null || !subsets.ContainsKey("qualified") || subsets.TryGetValue("winner", out int[]? winners) && winners.Length > 0)
        { return Fail("the joust's current field or unresolved bracket cannot be established"); }
        // Stage is the furthest list that holds both riders; both in qualified and semi_finalist
        // gives 1. Skipping that many names then requires that neither rider appears in any later
        // list: stage 1 checks only finalist, and stage 2 checks nothing.
        int stage = Has("finalist") ? 2 : Has("semi_finalist") ? 1 : Has("qualified") ? 0 : -1;
        if (stage < 0 || new[] { "semi_finalist", "finalist" }.Skip(stage).Any(HasEither))
        { return Fail("the two jousters' bracket membership is inconsistent"); }
        string name = stage == 2 ? "finalist" : stage == 1 ? "semi_finalist" : "qualified";
        // Each rider must carry exactly one character variable named for the stage that points at
        // the other rider, e.g. contest_semi_finalist_match_joust at stage 1.
        if (!Reciprocal(pair.You, pair.Opponent.Handle) || !Reciprocal(pair.Opponent, pair.You.Handle))
        { return Fail("the joust's two riders are not reciprocally paired for this exact bracket round"); }
        // The venue derived from the rider pair must be positive and equal the data of the event's
        // single province scope.
        int? venue = Ck3TournamentBouts.Venue(pair, route);
        var provinces = (pending.Scopes ?? []).Where(s => s.Name == "province").ToArray();
        if (venue is not > 0 || provinces is not [{ } province] || province.Type != route.TypeProvince || province.Data != venue.Value)
        { return Fail("the joust event does not identify one valid tournament venue"); }
        // In the second pass, the lock, the activity reference, the phase bytes, the interval
        // pointer and every subset list must read identically, or the reading fails.
        if (memory.ReadInt32(module + route.PendingLock) != lock0 || memory.ReadInt32(activity + 8) != wire
            || memory.Read(activity + 968, placed.Length) is not { } placed2 || !placed.SequenceEqual(placed2)
            || memory.ReadInt64(phaseAddress) != interval
            || Subsets(memory, phaseAddress) is not { } subsets2 || subsets.Count != subsets2.Count || subsets.Any(p => !subsets2.TryGetValue(p.Key, out var after) || !p.Value.SequenceEqual(after)))
        { return Fail("CK3 changed the joust's activity, phase or bracket while it was read"); }
        // The bout is relabelled as a joust and stamped with the activity reference, phase index,
        // interval pointer, stage and venue.
        return new(pair with { Kind = Ck3TournamentBoutKind.Joust, Identity = new(wire, phaseIndex, interval, stage, venue) }, string.Empty, pending, true, view);

        // These local helpers read subsets, pair and name, which are all assigned above before any
        // call reaches them.
        bool Has(string name2) => subsets.TryGetValue(name2, out int[]? ids) && ids.Contains(pair.You.Handle) && ids.Contains(pair.Opponent.Handle);
        bool HasEither(string name2) => subsets.TryGetValue(name2, out int[]? ids) && (ids.Contains(pair.You.Handle) || ids.Contains(pair.Opponent.Handle));
        // Failures after FindEvent still report the event, the on-screen flag and the view.
        Ck3TournamentJoustReading Fail(string reason) => new(null, reason, pending, onScreen, view);
        bool Reciprocal(Ck3EventCharacter person, int other)
        {
            var variables = person.Variables?.Where(v => v.Name == "contest_" + name + "_match_joust").ToArray();
            return variables is [{ } variable] && variable.Type == route.TypeCharacter && Packed(variable.Payload) && unchecked((int)variable.Payload) == other;
        }
    }

    /// <summary>
    /// Reads a phase's subset-table header at phase+16 and requires mask+1 to be a power of two
    /// (mask 15 gives 16). The capacity, mask+1 plus the header byte at offset 24, must lie between
    /// 1 and 4096. It then reads every 64-byte bucket and collects the lists, and it re-reads
    /// header and buckets, returning null if either changed.
    /// </summary>
    static Dictionary<string, int[]>? Subsets(ICk3Memory memory, long phase)
    {
        if (memory.Read(phase + 16, MostPhases) is not { } subset) { return null; }
        long values = BitConverter.ToInt64(subset, 8);
        int mask = BitConverter.ToInt32(subset, 20);
        long capacity = mask + 1L + subset[24];
        if (mask < 0 || (mask + 1L & mask) != 0 || capacity is < 1 or > MostSubsetBuckets || !Ck3Duel.Plausible(values)
            || memory.Read(values, checked((int)capacity * MostEntrants)) is not { } bytes)
        { return null; }
        return Collect(memory, values, bytes, out var all) && memory.Read(phase + 16, subset.Length) is { } current && subset.SequenceEqual(current)
            && memory.Read(values, bytes.Length) is { } current2 && bytes.SequenceEqual(current2) ? all : null;
    }

    /// <summary>
    /// Walks the buckets 64 bytes at a time: a zero at byte 4 skips the bucket and 255 fails the
    /// whole read. Each used bucket must name a distinct string of 1 to 128 characters at bucket+8,
    /// and its id list comes from the pointer, capacity and count at bucket offsets 40, 48 and 52.
    /// </summary>
    static bool Collect(ICk3Memory memory, long values, byte[] bytes, out Dictionary<string, int[]> all)
    {
        all = new(StringComparer.Ordinal);
        for (int offset = 0; offset < bytes.Length; offset += MostEntrants)
        {
            if (bytes[offset + 4] == 0) { continue; }
            if (bytes[offset + 4] == 255 || Ck3String.Read(memory, values + offset + 8) is not { Length: > 0 and <= 128 } name || all.ContainsKey(name))
            { return false; }
            // Names outside the four bracket lists still count toward the duplicate check, but
            // their ids are not read.
            if (name is not ("qualified" or "semi_finalist" or "finalist" or "winner")) { continue; }
            long ids = BitConverter.ToInt64(bytes, offset + 40);
            int mostIds = BitConverter.ToInt32(bytes, offset + 48);
            int count = BitConverter.ToInt32(bytes, offset + 52);
            // A count above 64 or above the capacity fails; an empty list needs no valid pointer
            // and yields an empty array.
            if (count < 0 || count > MostEntrants || mostIds < count || mostIds > MostEntrants || count > 0 && !Ck3Duel.Plausible(ids)) { return false; }
            int[] names = new int[count];
            if (count > 0)
            {
                if (memory.Read(ids, count * sizeof(int)) is not { } raw) { return false; }
                for (int i = 0; i < count; i++) { names[i] = BitConverter.ToInt32(raw, i * sizeof(int)); }
                // A -1 id or a repeated id fails the whole subset table.
                if (names.Contains(-1) || names.Distinct().Count() != count) { return false; }
            }
            all.Add(name, names);
        }
        // Reached only when every used bucket passed; all then holds each bracket list found,
        // keyed by ordinal name.
        return true;
    }
}
