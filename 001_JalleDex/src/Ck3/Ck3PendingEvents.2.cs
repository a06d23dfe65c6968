/*
 * Reads CK3's pending events from the game's memory through ICk3Memory, following module-relative
 * offsets from the duel route and the layout. Read checks a lock word, loads the name table, the
 * local player's id and the game-state holder, then walks the list's array of record pointers. A
 * record that will not read stops the walk and returns the events gathered so far as Unreadable.
 * Events for the local player that inFull accepts, or all of them when inFull is null, go through
 * InFull, which adds the root scope, the window and the saved scopes. Person turns a character
 * handle into its name, its address from the character callback, and its variables.
 */
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// What is waiting for CK3 to resume: its pending events, read from the list the
/// game stores them in.
/// </summary>
public static class Ck3PendingEvents
{
    /// <summary>
    /// character maps a handle to that character's address or null; nameOf, when given, renders a
    /// handle as a name; inFull picks by script key which of your events are read in full.
    /// </summary>
    public static Ck3PendingEventsReading Read(
        ICk3Memory memory, Ck3Layout layout, Ck3DuelRoute route,
        long gameStateRva,
        Func<int, long?> character,
        Func<int, string>? nameOf = null,
        Func<string, bool>? inFull = null)
    {
        if (memory is null) throw new ArgumentNullException(nameof(memory));
        if (layout is null) throw new ArgumentNullException(nameof(layout));
        if (route is null) throw new ArgumentNullException(nameof(route));
        if (character is null) throw new ArgumentNullException(nameof(character));

        var none = Array.Empty<Ck3PendingEvent>();
        // Every route offset used with image is relative to the module base, so each read adds it
        // first.
        long image = memory.ModuleBase.ToInt64();

        if (memory.ReadInt32(image + route.PendingLock) is not { } locked)
            return new Ck3PendingEventsReading(Ck3PendingEventsStatus.Unreadable,
                "the pending events' lock would not read", null, none);
        // An odd lock value is taken as a change in progress, and the result is Unstable rather
        // than Unreadable.
        if ((locked & 1) != 0)
            return new Ck3PendingEventsReading(Ck3PendingEventsStatus.Unstable,
                "CK3 was changing its pending events when they were read", null, none);

        // The short names first: this list stores only their numbers, and which of
        // them are flags has to be known before one can be written as a flag.
        var names = Ck3Duel.NameTable.Read(memory, route, image, out string nameAnswer, out bool nameRace);
        // A race while reading the names gives Unstable; any other failure gives Unreadable, both
        // with the table's own answer.
        if (names is null)
            return new Ck3PendingEventsReading(nameRace ? Ck3PendingEventsStatus.Unstable : Ck3PendingEventsStatus.Unreadable,
                nameAnswer, null, none);

        if (memory.ReadInt32(image + route.LocalPlayer) is not { } yourId)
            return new Ck3PendingEventsReading(Ck3PendingEventsStatus.Unreadable,
                "the local player's character would not read", null, none);

        // The game-state pointer and the holder it points to must both be plausible addresses
        // before any list field is read from the holder.
        if (memory.ReadInt64(image + gameStateRva) is not { } gameState || !Ck3Duel.Plausible(gameState)
            || memory.ReadInt64(gameState + layout.CoatOfArmsGameState) is not { } holder
            || !Ck3Duel.Plausible(holder))
            return new Ck3PendingEventsReading(Ck3PendingEventsStatus.Unreadable,
                "the game state would not read (no campaign loaded?)", yourId, none);

        if (memory.ReadInt64(holder + route.PendingArray) is not { } backing
            || memory.ReadInt32(holder + route.PendingCapacity) is not { } capacity
            || memory.ReadInt32(holder + route.PendingCount) is not { } count)
            return new Ck3PendingEventsReading(Ck3PendingEventsStatus.Unreadable,
                "the pending events would not read", yourId, none);
        // The address of the backing array is only checked when count is above zero, so count 0
        // with a null array still reads: the loop is skipped and the answer is "0 pending
        // event(s), 0 for you".
        if (count < 0 || count > capacity || capacity > 4096
            || (count > 0 && !Ck3Duel.Plausible(backing)))
            return new Ck3PendingEventsReading(Ck3PendingEventsStatus.Unreadable,
                $"the pending events do not look like a list (count {count}, capacity {capacity})", yourId, none);

        var events = new List<Ck3PendingEvent>(count);
        for (int i = 0; i < count; i++)
        {
            // One block covers RecordDefinition up to the 4-byte instance. With RecordDefinition
            // 16 and RecordInstance 32, it reads 20 bytes, and offsets into at are taken relative
            // to RecordDefinition.
            if (memory.ReadInt64(backing + 8L * i) is not { } record || !Ck3Duel.Plausible(record)
                || memory.Read(record + route.RecordDefinition, route.RecordInstance + 4 - route.RecordDefinition) is not { } at)
                return new Ck3PendingEventsReading(Ck3PendingEventsStatus.Unreadable,
                    $"pending event {i} of {count} would not read", yourId, events);

            long definition = BitConverter.ToInt64(at, 0);
            int recipient = BitConverter.ToInt32(at, route.RecordRecipient - route.RecordDefinition);
            int instance = BitConverter.ToInt32(at, route.RecordInstance - route.RecordDefinition);
            if (!Ck3Duel.Plausible(definition)
                || memory.ReadInt32(definition + route.DefinitionType) is not { } type
                || Ck3String.Read(memory, definition + route.DefinitionKey) is not { } scriptKey)
                return new Ck3PendingEventsReading(Ck3PendingEventsStatus.Unreadable,
                    $"pending event {i} of {count}'s script would not read", yourId, events);
            // A window id that will not read leaves the name null and does not fail the event.
            string? windowName = memory.ReadInt32(definition + route.DefinitionWindow) is { } windowId
                ? names.Of(windowId)
                : null;

            // A yourId of -1 means no local player, so a recipient of -1 is then never counted as
            // yours.
            bool forYou = recipient == yourId && yourId != -1;
            // Events not for you, or filtered out by inFull, keep only the record's own fields.
            // The "not asked for" note is set only when the event is yours.
            if (!forYou || (inFull is not null && !inFull(scriptKey)))
            {
                events.Add(new Ck3PendingEvent(record, scriptKey, type, recipient, instance, windowName,
                    forYou, null, null, 0, null, null,
                    forYou ? "not read in full: not asked for" : null, null)
                {
                    ScopeTypes = Ck3ScopeTypes.Of(route)
                });
                continue;
            }

            events.Add(InFull(memory, layout, route, image, holder, names, character, nameOf,
                record, scriptKey, type, recipient, instance, windowName));
        }

        int forYouCount = events.Count(e => e.ForYou);
        return new Ck3PendingEventsReading(Ck3PendingEventsStatus.Read,
            $"{count} pending event(s), {forYouCount} for you", yourId, events);
    }

    /// <summary>
    /// One event that is asked for: its saved scopes and the answer's own window,
    /// each where they fail, which never takes the line with them.
    /// </summary>
    private static Ck3PendingEvent InFull(
        ICk3Memory memory, Ck3Layout layout, Ck3DuelRoute route, long image, long holder,
        Ck3Duel.NameTable names, Func<int, long?> character, Func<int, string>? nameOf,
        long record, string key, int type, int recipient, int instance, string? windowName)
    {
        // The root scope is kept only when both its 2-byte type and its data read; otherwise both
        // stay null.
        int? rootType = null;
        long? rootData = null;
        if (memory.Read(record + route.ScopeRootType, 2) is { Length: 2 } root
            && memory.ReadInt64(record + route.ScopeRootData) is { } data)
        {
            rootType = BitConverter.ToUInt16(root, 0);
            rootData = data;
        }

        var why = new List<string>();
        // A window of 0 means none was found, and windowByType is then passed on as null.
        long window = Ck3Duel.Window(memory, route, image, instance,
            out bool? windowByType, out string? windowAnswer);
        if (windowAnswer is not null)
            why.Add(windowAnswer);

        List<Ck3EventScope>? scopes = null;
        // Scopes stay null when the saved scopes fail, which tells a failed read apart from an
        // empty one; the failure's answer joins why.
        if (Ck3Duel.Saved(memory, route, record, names, out string? storyAnswer) is { } saved)
        {
            scopes = new List<Ck3EventScope>(saved.Count);
            // Ordinal ordering by key gives the same scope order on every read.
            foreach (var (key2, scope) in saved.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                var (type2, data2, entryType) = scope;
                // Only character-typed scopes are resolved to a person.
                Ck3EventCharacter? chain = type2 == route.TypeCharacter
                    ? Person(memory, layout, route, holder, names, character, nameOf, (int)data2)
                    : null;
                scopes.Add(new Ck3EventScope(key2, type2, data2, entryType, chain));
            }
        }
        else
            why.Add(storyAnswer!);

        Ck3EventCharacter? chainUsed = rootType is { } t && t == route.TypeCharacter && rootData is { } d
            ? Person(memory, layout, route, holder, names, character, nameOf, (int)d)
            : null;

        // Each answer collected along the way is joined with "; ". When nothing failed, the note
        // is null.
        return new Ck3PendingEvent(record, key, type, recipient, instance, windowName, true, rootType, rootData, window,
            window != 0 ? windowByType : null, scopes, why.Count == 0 ? null : string.Join("; ", why), chainUsed)
        {
            ScopeTypes = Ck3ScopeTypes.Of(route)
        };
    }

    /// <summary>One character named as the game has it: its handle, then — where one is readable — its own variables.</summary>
    private static Ck3EventCharacter Person(ICk3Memory memory, Ck3Layout layout, Ck3DuelRoute route,
        long holder, Ck3Duel.NameTable names, Func<int, long?> character, Func<int, string>? nameOf, int handle)
    {
        string? name = nameOf?.Invoke(handle);
        // A handle of -1, or one the callback cannot place, becomes -1, which fails Plausible and
        // yields a person with no store flag and no variables.
        long address = handle == -1 ? -1 : character(handle) ?? -1;
        if (!Ck3Duel.Plausible(address))
            return new Ck3EventCharacter(handle, name, null, null);

        long? store = Ck3Duel.Store(memory, layout, route, holder, address, handle);
        // A store that would not read gives null for the flag; a store of 0 gives false. Variables
        // are read only for a nonzero store.
        if (store is null or 0)
            return new Ck3EventCharacter(handle, name, store is null ? null : false, null);

        return new Ck3EventCharacter(handle, name, true,
            Ck3Duel.Variables(memory, route, store.Value, names) is { } variables
                ? variables.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p =>
                  {
                      var (token, entryType, data) = p.Value;
                      // Flag values are named from the name table, character values through
                      // nameOf, and any other type is left unrendered.
                      string? rendered = entryType == route.TypeFlag
                          ? names.Of((int)data)
                          : entryType == route.TypeCharacter
                              ? nameOf?.Invoke((int)data)
                              : null;
                      return new Ck3EventVariable(p.Key, token, entryType, data, rendered);
                  }).ToList()
                : null);
    }
}
