using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// The duel campaign's meaning of the CK3 installation's numbers: a duel's round event, its
/// window and the handful of variables it carries its state in.
///
/// The machine is the route's, named in full: a route whose build matches no
/// <see cref="Known"/> entry is a reason to say nothing, so a build without its own verified
/// constants is not a build the duel campaign keeps up with in silence.
/// </summary>
public static class Ck3Duel
{
    /// <summary>
    /// The duel's own round event. That a character's duel window is open right now is this
    /// event's being pending for them.
    /// </summary>
    public const string RoundEvent = "single_combat.0001";

    /// <summary>The event window a round opens, named: the window's own name table entry reads as this.</summary>
    public const string DuelWindow = "duel_event";

    public const string StrippedFlag = "single_combat_stripped_to_waist";
    public const string ArmouredFlag = "single_combat_duel_armor";
    public const string AttackerScore = "sc_attacker_duel_success_score";
    public const string DefenderScore = "sc_defender_duel_success_score";

    /// <summary>script_value_type.character, named rather than written (see <see cref="Ck3DeathRoute.CharacterEvent"/>).</summary>
    public const int CharacterEvent = 0;

    /// <summary>The character tag, 'Char' spelled in the word's bytes from high to low.</summary>
    public const int CharacterTagValue = 0x4368_6172;

    /// <summary>
    /// Caps on counts read from the game's memory. A count above one of these is taken as a misread
    /// list, not a real one.
    /// </summary>
    public const int MostPendingEvents = 4096;
    public const int MostSavedScopes = 1024;
    public const int MostWindows = 512;
    public const int MostWidgets = 8192;
    public const int MostVariables = 8192;

    /// <summary>A name-table key's low bits: the saved-database generation lives above them (CK3 1.21.x: <c>key &amp; 0xFFFFFF</c>).</summary>
    public const int NameIndexMask = 0xFF_FFFF;

    public const int MostVariablePages = 2048;

    /// <summary>
    /// The duel route for one CK3 build, or null with the reason none is known.
    /// </summary>
    public static Ck3DuelRoute? For(string? tables, out string problem)
    {
        if (!string.IsNullOrWhiteSpace(tables) && Known.TryGetValue(tables, out var route))
        {
            problem = string.Empty;
            return route;
        }

        // Only a null build shows as "(unknown build)". A blank one is printed as it is.
        problem = $"no duel route is known for CK3 {tables ?? "(unknown build)"}; its numbers are RVAs and offsets in one specific executable";
        return null;
    }

    /// <summary>The duel the installation holds right now — see <see cref="Ck3DuelReading"/> for the ways that is not yet a duel.</summary>
    public static Ck3DuelReading Read(ICk3Memory memory, Ck3Layout layout, Ck3DuelRoute route,
        long gameStateRva, Func<int, long?> character, Func<int, string?>? nameOf = null)
    {
        if (memory is null) { throw new ArgumentNullException(nameof(memory)); }
        if (layout is null) { throw new ArgumentNullException(nameof(layout)); }
        if (route is null) { throw new ArgumentNullException(nameof(route)); }
        if (character is null) { throw new ArgumentNullException(nameof(character)); }

        var image = memory.ModuleBase.ToInt64();

        // The query's reasons first, the table's after: a lock has to settle before any of
        // the entries next to it are believed, and nothing below it is read in a frame that
        // saw it open.
        var locked = memory.ReadInt32(image + route.PendingLock);
        if (locked is null) { return Unreadable("the pending events' lock would not read"); }
        // An odd lock word means CK3 is partway through changing the list. That is a Busy reading
        // to retry, not an unreadable one, and nothing after this point is read in that frame.
        if ((locked.Value & 1) != 0)
        {
            return Busy("CK3 was changing its pending events when they were read");
        }

        // The name table is read after the pending-events lock. A busy table is retried, while one
        // that will not read is reported as unreadable.
        var names = NameTable.Read(memory, route, image, out var nameProblem, out var busy);
        if (names is null)
        {
            return busy ? Busy(nameProblem) : Unreadable(nameProblem);
        }

        var me = memory.ReadInt32(image + route.LocalPlayer);
        if (me is null) { return Unreadable("the local player's character would not read"); }

        // Nobody playing a character has no duels. That is a reading, not the absence of one.
        if (me.Value == -1)
        {
            // -1 means no character is being played, and that is a definite NoDuel.
            return new Ck3DuelReading(Ck3DuelStatus.NoDuel, "nobody is playing a character", null, 0, 0);
        }

        var state = memory.ReadInt64(image + gameStateRva);
        if (state is null || !Plausible(state.Value))
        {
            return Unreadable("the game state would not read (no campaign loaded?)");
        }

        // Both of these failing means there is no loaded campaign to read from, so they share one
        // message.
        var holder = memory.ReadInt64(state.Value + layout.CoatOfArmsGameState);
        if (holder is null || !Plausible(holder.Value))
        {
            return Unreadable("the game state would not read (no campaign loaded?)");
        }

        // The pending events: an array of event pointers, with its capacity and count.
        var array = memory.ReadInt64(holder.Value + route.PendingArray);
        var capacity = memory.ReadInt32(holder.Value + route.PendingCapacity);
        var count = memory.ReadInt32(holder.Value + route.PendingCount);
        if (array is null || capacity is null || count is null)
        {
            return Unreadable("the pending events would not read");
        }
        // The array pointer is checked only when there are entries, so an empty list with no array
        // still reads as empty. The capacity cap keeps a stray count from turning into a huge
        // read.
        if (count.Value < 0 || count.Value > capacity.Value || capacity.Value > MostPendingEvents ||
            (count.Value > 0 && !Plausible(array.Value)))
        {
            return Unreadable($"the pending events do not look like a list (count {count.Value}, capacity {capacity.Value})");
        }

        // Every round event for the local character. More than one is ambiguous: which one the
        // player sees in front is not this read's to pick.
        var open = new List<(long Event, long Definition, int Instance)>();
        // Any entry that fails to read fails the whole reading. A partial scan could miss the duel
        // and report NoDuel wrongly.
        for (var slot = 0; slot < count.Value; slot++)
        {
            var entry = memory.ReadInt64(array.Value + 0x8L * slot);
            if (entry is null || !Plausible(entry.Value))
            {
                return Unreadable($"pending event {slot} of {count.Value} would not read");
            }

            // One read covers the record from its definition pointer through the 4-byte instance,
            // so the three fields come from the same moment. The other offsets are taken relative
            // to RecordDefinition, which must be the lowest of the three and RecordInstance the
            // highest. With RecordDefinition 8 and RecordInstance 20, the read is 16 bytes.
            var view = memory.Read(entry.Value + route.RecordDefinition, route.RecordInstance + 4 - route.RecordDefinition);
            if (view is null)
            {
                return Unreadable($"pending event {slot} of {count.Value} would not read");
            }

            var definition = BitConverter.ToInt64(view, 0);
            var recipient = BitConverter.ToInt32(view, route.RecordRecipient - route.RecordDefinition);
            var instance = BitConverter.ToInt32(view, route.RecordInstance - route.RecordDefinition);

            if (!Plausible(definition))
            {
                return Unreadable($"pending event {slot} of {count.Value}'s script would not read");
            }
            var event_type = memory.ReadInt32(definition + route.DefinitionType);
            var script = Ck3String.Read(memory, definition + route.DefinitionKey);
            if (event_type is null || script is null)
            {
                return Unreadable($"pending event {slot} of {count.Value}'s script would not read");
            }

            // An event of another type, for another character or of another script is not
            // this campaign's, and is skipped.
            if (event_type.Value != CharacterEvent || recipient != me.Value || script != RoundEvent)
            {
                continue;
            }

            open.Add((entry.Value, definition, instance));
        }

        if (open.Count == 0)
        {
            return new Ck3DuelReading(Ck3DuelStatus.NoDuel, "no duel window is waiting for you", null, 0, 0);
        }
        if (open.Count > 1)
        {
            return new Ck3DuelReading(Ck3DuelStatus.Ambiguous,
                $"{open.Count} duel windows are waiting for you, and which one is in front is not this read's to guess", null, 0, 0);
        }

        var (@event, definition0, instance0) = open[0];

        return ReadDuel(memory, layout, route, image, holder.Value, @event, definition0, instance0, me.Value, names, character, nameOf);
    }

    private static Ck3DuelReading ReadDuel(ICk3Memory memory, Ck3Layout layout, Ck3DuelRoute route, long image, long holder,
        long record, long definition, int instance, int local, NameTable names, Func<int, long?> character, Func<int, string?>? nameOf)
    {
        // The window the round opens, as a name-table key.
        var window = memory.ReadInt32(definition + route.DefinitionWindow);

        // The event's root scope: its type and its data.
        var scope = memory.ReadInt64(record + route.ScopeRootData);
        // The root's type is a 2-byte value, read on its own so its length can be checked.
        var root = memory.Read(record + route.ScopeRootType, 2);
        if (window is null || scope is null || root is null || root.Length != 2)
        {
            return Unreadable("the duel's event would not read", record);
        }

        var name = names.Of(window.Value);
        if (name is null)
        {
            return Unreadable($"the duel's window name ({window}) is not in CK3's name table", record);
        }
        // A window name other than the duel's means the event is not the one this campaign
        // expects. That is a failed self-check, not an unreadable read.
        if (name != DuelWindow)
        {
            return SelfCheck($"the round event names the window '{name}', not '{DuelWindow}'", record);
        }

        var saved = Saved(memory, route, record, names, out var savedProblem);
        if (saved is null)
        {
            return Unreadable(savedProblem, record);
        }

        var scoped = BitConverter.ToUInt16(root, 0);
        // The root scope's data is compared through its low 32 bits, which hold the character id
        // when the type is character.
        if (scoped != route.TypeCharacter || (int)scope.Value != local)
        {
            return SelfCheck($"the event's root is not the character it is for (type {scoped}, {(int)scope.Value})", record);
        }

        // The two parties, as the event saved them.
        var a = Character(saved, route, "sc_attacker");
        var d = Character(saved, route, "sc_defender");
        if (a is null || d is null)
        {
            return SelfCheck("the duel's event carries no attacker or no defender", record);
        }

        // The round is the recipient's: its 'myself' is the local character.
        var myself = Character(saved, route, "myself");
        // An unsaved 'myself' is null, which never equals local, so it fails the check too.
        if (myself != local)
        {
            return SelfCheck($"the round window is not its recipient's turn (myself {myself?.ToString() ?? "unsaved"})", record);
        }

        var refresh = Window(memory, route, image, instance, out var onTop, out var windowProblem);
        if (windowProblem is not null)
        {
            return Unreadable(windowProblem, record);
        }

        // Round and Target come from the defender's variables. The attacker's round and threshold
        // are read and then dropped.
        var attacker = Fighter(memory, layout, route, holder, names, character, nameOf, a.Value,
            AttackerScore, out var attackerRound, out var attackerThreshold);
        var defender = Fighter(memory, layout, route, holder, names, character, nameOf, d.Value,
            DefenderScore, out var defenderRound, out var defenderThreshold);

        // OnTop is given only when a window was found, so a closed window reads as "no window",
        // not "behind".
        var snapshot = new DuelSnapshot(
            InstanceId: instance, Recipient: local, WindowOpen: refresh != 0,
            OnTop: refresh != 0 ? onTop : null,
            Attacker: attacker, Defender: defender,
            Initiator: Character(saved, route, "sc_initiator") is { } i ? i : null,
            Myself: myself,
            Fatality: Flag(saved, route, "fatality"),
            Fixed: Flag(saved, route, "fixed"),
            Locale: Flag(saved, route, "locale"),
            Province: saved.TryGetValue("background_terrain_scope", out var terrain) &&
                terrain.Type == route.TypeProvince
                    ? (int)terrain.Data : null,
            Finished: saved.ContainsKey("sc_finished"),
            Round: defenderRound,
            SuccessThreshold: defenderThreshold,
            FollowUpEvent: Flag(saved, route, "follow_up_event"));

        return new Ck3DuelReading(Ck3DuelStatus.Open, Describe(snapshot), snapshot, record, refresh);
    }

    /// <summary>
    /// The round's saved scopes, by name: a flag carries its name, a character its id.
    /// </summary>
    internal static Dictionary<string, (int Type, long Data, string? Flag)>? Saved(ICk3Memory memory, Ck3DuelRoute route,
        long record, NameTable names, out string problem)
    {
        // The handler's scopes.
        var table = memory.ReadInt64(record + route.SavedArray);
        var capacity = memory.ReadInt32(record + route.SavedCapacity);
        var count = memory.ReadInt32(record + route.SavedCount);
        if (table is null || capacity is null || count is null)
        {
            problem = "the duel's saved scopes would not read";
            return null;
        }
        if (count.Value < 0 || count.Value > capacity.Value || capacity.Value > MostSavedScopes ||
            (count.Value > 0 && !Plausible(table.Value)))
        {
            problem = $"the duel's saved scopes do not look like a list (count {count.Value}, capacity {capacity.Value})";
            return null;
        }

        // An empty list needs no read. The cap of 1024 keeps count times stride small.
        var cells = count.Value == 0 ? Array.Empty<byte>() : memory.Read(table.Value, count.Value * route.SavedStride);
        if (cells is null)
        {
            problem = $"the duel's {count.Value} saved scopes would not read";
            return null;
        }

        var saved = new Dictionary<string, (int Type, long Data, string? Flag)>(StringComparer.Ordinal);
        for (var i = 0; i < count.Value; i++)
        {
            var cell = i * route.SavedStride;
            var key = BitConverter.ToInt32(cells, cell + route.SavedName);
            var type = BitConverter.ToUInt16(cells, cell + route.SavedType);
            var data = BitConverter.ToInt64(cells, cell + route.SavedData);

            // A name missing from the table fails the whole list, so a partial set of scopes is
            // never passed on.
            if (names.Of(key) is not { } scope)
            {
                problem = $"saved scope {i} of {count.Value}'s name ({key}) is not in CK3's name table";
                return null;
            }

            string? flag = null;
            if (type == route.TypeFlag)
            {
                // A flag's data is itself a name key, and only its low 32 bits are used.
                if (names.Of((int)data) is not { } literal)
                {
                    problem = $"the duel's {scope} ({(int)data}) is not in CK3's name table";
                    return null;
                }
                flag = literal;
            }

            // If two cells carry the same name, the later one replaces the earlier.
            saved[scope] = ((int)type, data, flag);
        }

        problem = string.Empty;
        return saved;
    }

    private static int? Character(Dictionary<string, (int Type, long Data, string? Flag)> saved, Ck3DuelRoute route, string name)
        => saved.TryGetValue(name, out var scope) && scope.Type == route.TypeCharacter ? (int)scope.Data : null;

    private static string? Flag(Dictionary<string, (int Type, long Data, string? Flag)> saved, Ck3DuelRoute route, string name)
        => saved.TryGetValue(name, out var scope) && scope.Type == route.TypeFlag ? scope.Flag : null;

    /// <summary>
    /// The duel's event window, found among the window manager's open event windows by its
    /// manager and instance (0 when none is open), and whether it is the one in front.
    /// </summary>
    internal static long Window(ICk3Memory memory, Ck3DuelRoute route, long image, int instance,
        out bool? onTop, out string? problem)
    {
        onTop = null;
        problem = null;

        // The handler, its interface and the interface's window manager.
        var any = memory.ReadInt64(image + route.Handler);
        if (any is null || !Plausible(any.Value)) { problem = "CK3's event windows would not read"; return 0; }
        var implementation = memory.ReadInt64(any.Value + route.HandlerGfx);
        if (implementation is null || !Plausible(implementation.Value)) { problem = "CK3's event windows would not read"; return 0; }
        var component = memory.ReadInt64(implementation.Value);
        var manager = memory.ReadInt64(implementation.Value + route.GfxWindowManager);
        if (component is null || manager is null) { problem = "CK3's event windows would not read"; return 0; }
        // Only the in-game interface's window manager holds the campaign's event windows. Any
        // other interface is treated as a problem, not as "no window".
        if (component.Value != image + route.IdlerGfxVtable) { problem = "the handler's interface is not the in-game one, so its windows are not the campaign's"; return 0; }

        // The manager's open event windows, in list order.
        var table = Plausible(manager.Value) ? memory.ReadInt64(manager.Value + route.ManagerWindows) : null;
        var count = Plausible(manager.Value) ? memory.ReadInt32(manager.Value + route.ManagerWindowCount) : null;
        if (table is null || count is null || count.Value < 0 || count.Value > MostWindows ||
            (count.Value > 0 && !Plausible(table.Value)))
        {
            problem = "CK3's event-window list would not read"; return 0;
        }
        var cells = count.Value == 0 ? Array.Empty<byte>() : memory.Read(table.Value, count.Value * 8);
        if (cells is null) { problem = "CK3's event-window list would not read"; return 0; }

        var windows = new List<long>();
        long window = 0;
        for (var slot = 0; slot < count.Value; slot++)
        {
            var entry = BitConverter.ToInt64(cells, slot * 8);
            if (entry == 0) { continue; }
            var vtable = Plausible(entry) ? memory.ReadInt64(entry) : null;
            if (vtable is null) { problem = $"event window {slot} of {count.Value} would not read"; return 0; }
            // Entries whose vtable is not the event window's are other kinds of window. They are
            // skipped and never enter the sibling set.
            if (vtable != image + route.EventWindowVtable) { continue; }
            var managerOf = memory.ReadInt64(entry + route.WindowManager);
            var instanceOf = memory.ReadInt32(entry + route.WindowInstance);
            if (managerOf is null || instanceOf is null) { problem = $"event window {slot} of {count.Value} would not read"; return 0; }
            windows.Add(entry);
            // A window counts as the duel's only when both its manager and its instance match. If
            // several match, the last in list order wins. Every event window, matching or not, is
            // kept for the on-top test.
            if (managerOf.Value == manager.Value && instanceOf.Value == instance)
            {
                window = entry;
            }
        }

        if (window != 0) { onTop = OnTop(memory, route, window, windows); }
        return window;
    }

    /// <summary>Whether the window's root is the last visible event-window root among its parent's children.</summary>
    private static bool? OnTop(ICk3Memory memory, Ck3DuelRoute route, long window, IReadOnlyList<long> eventWindows)
    {
        var root = memory.ReadInt64(window + route.WindowRoot);
        if (root is null) { return null; }
        // A window with no root, or a root with no parent, is not drawn, so it cannot be in front.
        if (root.Value == 0) { return false; }

        var parent = memory.ReadInt64(root.Value + route.WidgetParent);
        if (parent is null) { return null; }
        if (parent.Value == 0) { return false; }

        var children = memory.ReadInt64(parent.Value + route.WidgetChildren);
        var count = memory.ReadInt32(parent.Value + route.WidgetChildCount);
        if (children is null || count is null || count.Value < 0 || count.Value > MostWidgets) { return null; }

        var siblings = new HashSet<long>();
        foreach (var other in eventWindows)
        {
            var otherRoot = memory.ReadInt64(other + route.WindowRoot);
            // If any event window's root will not read, the sibling set would be incomplete, so
            // the answer becomes unknown (null) rather than a guess.
            if (otherRoot is null) { siblings = null!; break; }
            siblings.Add(otherRoot.Value);
        }
        if (siblings is null) { return null; }

        // The children are walked from last to first. The first visible child that is some event
        // window's root decides the answer. Hidden children and children that belong to no event
        // window are passed over. If no event-window root is found, the answer is false.
        for (var slot = count.Value - 1; slot >= 0; slot--)
        {
            var child = memory.ReadInt64(children.Value + 8L * slot);
            if (child is null) { return null; }
            var flags = memory.Read(child.Value + route.WidgetFlags, 1);
            if (flags is null || flags.Length != 1) { return null; }
            if ((flags[0] & route.WidgetHidden) != 0) { continue; }
            if (siblings.Contains(child.Value))
            {
                return child.Value == root.Value;
            }
        }
        return false;
    }

    /// <summary>
    /// One party of the duel: their age and, for a live character with a variable store, the
    /// duel's variables on them. Each honestly says 'unknown' when it cannot be read.
    /// </summary>
    private static DuelFighter Fighter(ICk3Memory memory, Ck3Layout layout, Ck3DuelRoute route, long holder,
        NameTable names, Func<int, long?> character, Func<int, string?>? nameOf, int handle, string scoreName,
        out int? round, out long? threshold)
    {
        round = null;
        threshold = null;
        var name = nameOf?.Invoke(handle);

        // The name is looked up even when the character's address is not known, so an unreadable
        // fighter still carries a name.
        if (character(handle) is not { } address || !Plausible(address))
        {
            return new DuelFighter(handle, name, null, null, null, null, null, null);
        }

        // The character's age byte.
        var age = memory.Read(address + layout.CharacterAge, 1);
        // The age is a single unsigned byte, so it always falls between 0 and 255.
        int? years = age is not null && age.Length == 1 ? age[0] : null;

        var store = Store(memory, layout, route, holder, address, handle);
        // A store that will not read leaves "has a store" unknown (null), while a definite 0 sets
        // it to false.
        if (store is null) { return new DuelFighter(handle, name, years, null, null, null, null, null); }
        if (store.Value == 0) { return new DuelFighter(handle, name, years, false, null, null, null, null); }

        var scope = Variables(memory, route, store.Value, names);
        if (scope is null)
        {
            // The store would not read: 'unknown', not 'no duel'.
            return new DuelFighter(handle, name, years, true, null, null, null, null);
        }

        // Only the payload's low byte carries the boolean.
        var engaged = scope.TryGetValue("engaged_in_single_combat", out var flag)
            && flag.Type == route.TypeBool && (flag.Payload & 0xff) != 0;

        long? score = null;
        int? rerolls = null;
        if (scope.TryGetValue(scoreName, out var score_variable) && score_variable.Type == route.TypeValue)
        {
            score = score_variable.Payload;
            rerolls = score_variable.Key;
        }
        if (scope.TryGetValue("current_round", out var round_variable) && round_variable.Type == route.TypeValue)
        {
            // The round is stored scaled by 100 000, and the division truncates. A payload of 300
            // 000 reads as round 3, and so does 350 000.
            round = (int)(round_variable.Payload / 100_000);
        }
        if (scope.TryGetValue("success_threshold", out var threshold_variable) && threshold_variable.Type == route.TypeValue)
        {
            threshold = threshold_variable.Payload;
        }

        // Stripped is checked first; the absence of both flags is 'unknown', not 'no'.
        bool? stripped = scope.ContainsKey(StrippedFlag) ? true : scope.ContainsKey(ArmouredFlag) ? false : null;

        return new DuelFighter(handle, name, years, true, engaged, score, rerolls, stripped);
    }

    /// <summary>
    /// A character's variable store: null when it cannot be read, 0 when the character keeps
    /// none (not a live character of this handle, or an empty or released slot), else the
    /// store's address, proven by its vtable.
    /// </summary>
    internal static long? Store(ICk3Memory memory, Ck3Layout layout, Ck3DuelRoute route, long holder, long address, int handle)
    {
        if (Ck3ClassVtables.RealCharacter(memory, layout, route.CharacterTag, address) is not { } real ||
            memory.ReadInt32(address + layout.CharacterId) is not { } id ||
            memory.ReadInt64(address + layout.CharacterDeathRecord) is not { } death ||
            memory.Read(address + layout.CharacterTraitLocked, 1) is not { Length: 1 } locked ||
            memory.ReadInt64(address + layout.CharacterRelations) is not { } relations)
        {
            return null;
        }

        // A character whose block the pool has not built: empty, decidedly.
        if (!real || id != handle || handle == -1 || death != 0 || locked[0] != 0 || relations == 0)
        {
            return 0;
        }

        if (!Plausible(relations) || memory.ReadInt32(relations) is not { } slot) { return null; }

        // The slot's own sentinels: released, or (paged pools only) never allocated.
        if (slot == -1 || (route.VariablePageBits > 0 && slot == -2)) { return 0; }
        if (slot < 0) { return null; }

        long block;
        if (route.VariablePageBits > 0)
        {
            // Paged pools split the slot into a page and an index within the page. With 12 page
            // bits, slot 5000 is page 1 (5000 >> 12) and index 904 (5000 & 4095).
            var page = slot >> route.VariablePageBits;
            var index = slot & ((1 << route.VariablePageBits) - 1);
            if (page >= MostVariablePages ||
                memory.ReadInt64(holder + route.VariableSlots + 8L * page) is not { } pages)
            {
                return null;
            }
            // An absent page holds no stores.
            if (pages == 0) { return 0; }
            if (!Plausible(pages) || memory.ReadInt64(pages + 8L * index) is not { } entry) { return null; }
            block = entry;
        }
        else
        {
            if (memory.ReadInt64(holder + route.VariableSlots) is not { } table || !Plausible(table) ||
                memory.ReadInt64(table + 8L * slot) is not { } entry)
            {
                return null;
            }
            block = entry;
        }

        if (block == 0) { return 0; }

        // Only a block whose first word is the saved-variables vtable counts as a store. Anything
        // else at that address is unknown, not empty.
        if (!Plausible(block) ||
            memory.ReadInt64(block) != memory.ModuleBase.ToInt64() + route.SavedVariablesVtable)
        {
            return null;
        }
        return block;
    }

    /// <summary>The store's entries: <c>(begin, count)</c> over cells of <c>{name_key, type, payload}</c>, by name.</summary>
    internal static Dictionary<string, (int Key, int Type, long Payload)>? Variables(ICk3Memory memory,
        Ck3DuelRoute route, long store, NameTable names)
    {
        if (memory.ReadInt64(store + route.StoreEntries) is not { } begin ||
            memory.ReadInt32(store + route.StoreCount) is not { } count ||
            count < 0 || count > MostVariables ||
            (count > 0 && !Plausible(begin)))
        {
            return null;
        }

        var cells = count == 0 ? Array.Empty<byte>() : memory.Read(begin, count * route.EntryStride);
        if (cells is null) { return null; }

        var scope = new Dictionary<string, (int Key, int Type, long Payload)>(StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
        {
            var cell = i * route.EntryStride;
            var key = BitConverter.ToInt32(cells, cell + route.EntryKey);
            if (names.Of(key) is not { } name)
            {
                return null;
            }

            scope[name] = (key, BitConverter.ToUInt16(cells, cell + route.EntryType),
                BitConverter.ToInt64(cells, cell + route.EntryPayload));
        }
        return scope;
    }

    /// <summary>
    /// The names of a living character's variables, or null when they cannot be read; gated
    /// behind the same checks as <see cref="Store"/>.
    /// </summary>
    public static IReadOnlyCollection<string>? VariableNamesOf(ICk3Memory memory, Ck3Layout layout, Ck3DuelRoute route,
        long gameStateRva, long address)
    {
        var image = memory.ModuleBase.ToInt64();
        var names = NameTable.Read(memory, route, image, out _, out _);
        if (names is null) { return null; }

        // The character's holder's block, by the character's id.
        if (memory.ReadInt64(image + gameStateRva) is not { } state || !Plausible(state) ||
            memory.ReadInt64(state + layout.CoatOfArmsGameState) is not { } holder || !Plausible(holder) ||
            memory.ReadInt32(address + layout.CharacterId) is not { } id)
        {
            return null;
        }

        // The character's own id is passed as the handle, so the id-versus-handle gate in Store
        // passes here by construction.
        if (Store(memory, layout, route, holder, address, id) is not { } store) { return null; }
        // No store means no variables: an empty list, not null.
        if (store == 0) { return Array.Empty<string>(); }

        return Variables(memory, route, store, names) is { } scope ? scope.Keys.ToList() : null;
    }

    /// <summary>
    /// The duel in one line: the parties, the round, its terms, and where its window stands.
    /// </summary>
    private static string Describe(DuelSnapshot duel)
    {
        string Who(DuelFighter i) => i.Name ?? $"character {i.Handle}";

        var window = !duel.WindowOpen ? "no window yet"
            : duel.OnTop is { } top ? (top ? "its window in front" : "its window behind another")
            : "its window open";

        return $"{Who(duel.Attacker)} against {Who(duel.Defender)}, round {duel.Round?.ToString() ?? "?"}: " +
            $"death rule {duel.Fatality ?? "?"}, rigged {duel.Fixed ?? "?"}, setting {duel.Locale ?? "?"}, {window}";
    }

    /// <summary>
    /// Unreadable and SelfCheck keep the record address for follow-up. Busy always reports 0.
    /// </summary>
    private static Ck3DuelReading Unreadable(string why, long record = 0)
        => new(Ck3DuelStatus.Unreadable, why, null, record, 0);

    private static Ck3DuelReading Busy(string why)
        => new(Ck3DuelStatus.Busy, why, null, 0, 0);

    private static Ck3DuelReading SelfCheck(string why, long record)
        => new(Ck3DuelStatus.SelfCheckFailed, why, null, record, 0);

    /// <summary>
    /// Rejects null, the lowest 64 KiB, and anything at or above 2^47 − 1. This is a shape check on
    /// a 64-bit user-mode address, not proof that it reads.
    /// </summary>
    internal static bool Plausible(long pointer) => pointer > 0x1_0000 && pointer < 0x7FFF_FFFF_FFFF;

    private static readonly Dictionary<string, Ck3DuelRoute> Known = new(StringComparer.Ordinal)
    {
        ["1.19.0.6"] = new Ck3DuelRoute(83787488, 91289048, 201688, 201696, 201700, 432, 440, 444, 0, 8, 24, 32, 36, 24,
            0, 8, 16, 16, 632, 636, 92664384, 48, 60, 72, 32, 91289528, 16, 67837232, 40, 16, 28, 68679512, 136, 224,
            232, 232, 240, 252, 208, 8, -1, 104, 67649224, 16, 28, 32, 8, 16, 24, 1, 2, 3, 4, 8)
        {
            TypeActivity = 6,
        },
        ["1.20.1"] = new Ck3DuelRoute(89058368, 96985468, 222104, 222112, 222116, 432, 440, 444, 0, 8, 24, 32, 36, 24,
            0, 8, 16, 16, 592, 596, 98391040, 48, 60, 72, 32, 96986104, 16, 72140528, 40, 24, 36, 73039376, 112, 176,
            184, 232, 240, 252, 208, 8, 28, 104, 71947112, 16, 28, 32, 8, 16, 24, 1, 2, 3, 4, 8)
        {
            TypeActivity = 6,
        },
        ["1.20.1.1"] = new Ck3DuelRoute(89058368, 96985340, 222104, 222112, 222116, 432, 440, 444, 0, 8, 24, 32, 36, 24,
            0, 8, 16, 16, 592, 596, 98391008, 48, 60, 72, 32, 96985976, 16, 72140528, 40, 24, 36, 73039376, 112, 176,
            184, 232, 240, 252, 208, 8, 28, 104, 71947112, 16, 28, 32, 8, 16, 24, 1, 2, 3, 4, 8)
        {
            TypeActivity = 6,
        },
        ["1.20.1.2"] = new Ck3DuelRoute(89062464, 96989756, 222104, 222112, 222116, 432, 440, 444, 0, 8, 24, 32, 36, 24,
            0, 8, 16, 16, 592, 596, 98395504, 48, 60, 72, 32, 96990392, 16, 72140528, 40, 24, 36, 73039312, 112, 176,
            184, 232, 240, 252, 208, 8, 28, 104, 71947112, 16, 28, 32, 8, 16, 24, 1, 2, 3, 4, 8)
        {
            TypeActivity = 6,
        },
        ["1.21.0"] = new Ck3DuelRoute(97846344, 109787428, 289496, 289504, 289508, 440, 448, 452, 0, 8, 24, 32, 36, 24,
            0, 8, 16, 16, 520, 524, 112281632, 48, 60, 72, 32, 109787904, 16, 78792520, 40, 24, 36, 80073800, 112, 176,
            184, 232, 240, 252, 208, 8, 28, 112, 78603136, 16, 28, 32, 8, 16, 24, 1, 2, 3, 4, 13)
        {
            VariablePageBits = 12,
            TypeActivity = 11,
        },
        ["1.21.1.1"] = new Ck3DuelRoute(98244000, 110231480, 289560, 289568, 289572, 440, 448, 452, 0, 8, 24, 32, 36, 24,
            0, 8, 16, 16, 520, 524, 112727040, 48, 60, 72, 32, 110231944, 16, 79118048, 40, 24, 36, 80409152, 112, 176,
            184, 232, 240, 252, 208, 8, 28, 112, 78928480, 16, 28, 32, 8, 16, 24, 1, 2, 3, 4, 13)
        {
            VariablePageBits = 12,
            TypeActivity = 11,
        },
    };

    /// <summary>
    /// CK3's name table: a key's name, read once and remembered.
    /// </summary>
    internal sealed class NameTable
    {
        private readonly ICk3Memory _memory;
        private readonly Ck3DuelRoute _route;
        private readonly long _strings;
        private readonly int _count;
        private readonly Dictionary<int, string?> _seen = new();

        private NameTable(ICk3Memory memory, Ck3DuelRoute route, long strings, int count)
        {
            (_memory, _route, _strings, _count) = (memory, route, strings, count);
        }

        /// <summary>
        /// Read the name table's lock, strings and count.
        /// `busy` separates "try again next frame" from a table that will not read at all,
        /// because the second must stay the mode's decision rather than a loop.
        /// </summary>
        public static NameTable? Read(ICk3Memory memory, Ck3DuelRoute route, long image, out string problem, out bool busy)
        {
            busy = false;
            var at = image + route.NameTable;
            if (memory.ReadInt32(at + route.NameLock) is not { } locked ||
                memory.ReadInt64(at + route.NameStrings) is not { } strings ||
                memory.ReadInt32(at + route.NameCount) is not { } count)
            {
                problem = "CK3's name table would not read";
                return null;
            }

            if ((locked & 1) != 0)
            {
                busy = true;
                problem = "CK3 was adding to its name table when it was read";
                return null;
            }

            // The upper bound is 2^24, exactly the range the 24-bit index mask can reach, so any
            // masked key can be compared against count.
            if (count < 1 || count > 0x1_000_000 || !Plausible(strings))
            {
                problem = $"CK3's name table does not look like one (count {count})";
                return null;
            }

            problem = string.Empty;
            return new NameTable(memory, route, strings, count);
        }

        public string? Of(int key)
        {
            // The key's low bits are the element index; the high bits carry the saved
            // database's generation.
            var index = key & NameIndexMask;
            // Keys beyond the table's count yield null rather than a read past its end.
            if (index >= _count) { return null; }
            if (!_seen.TryGetValue(index, out var name))
            {
                name = Ck3String.Read(_memory, _strings + (long)index * _route.NameStride);
                // Missing names are cached too, so a key that is absent from the table is not read
                // again.
                _seen[index] = name;
            }
            return name;
        }
    }
}
