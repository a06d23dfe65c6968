/*
 * Turns a request to wound or maim one CK3 character into a list of trait calls, then runs each
 * call inside the game process. Plan reads the traits the character holds and takes one of two
 * paths: the archived path hands a wound code to Ck3WoundModel, and the decided path handles an
 * explicit maiming and/or wound rank. Both paths end in Add or Step. These build a posted trait
 * command through Post when the build table has PostCommand, and otherwise fall back to a direct
 * AddTrait or SwapTrait call. Apply runs one resulting Ck3TraitCall: it checks a posted command's
 * vtable against the build, writes the payload into a reserved dispatch run, and waits for the
 * paused game thread to execute it.
 */
using System;
using System.Runtime.Versioning;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3.Agent;

/// <summary>
/// Plans trait changes (wounds and maimings) for one character and carries them out, either as CK3's own posted trait command or
/// as a direct call into a trait function, on the paused game thread.
/// </summary>
public static class Ck3TraitApply
{
    /// <summary>Every trait key a wound or a maiming can name.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Keys { get; } = System.Linq.Enumerable.ToList(
        System.Linq.Enumerable.Concat(Ck3WoundModel.WoundRanks, System.Linq.Enumerable.Select(Ck3WoundModel.Maimings, m => m.Item1)));

    /// <summary>
    /// Returns null with problem set when the character cannot take a trait, its held traits cannot
    /// be read, or a route fails. kill can become true only on the archived path, when the wound
    /// model decides the wound is fatal. A non-null list can be empty, with problem naming the
    /// refusals, when every requested state is already present.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Ck3TraitCall>? Plan(ICk3Memory memory, long character, int? targetRank,
        string? maim, string? legacyWoundKind, int roll, System.Collections.Generic.IReadOnlyDictionary<string, ulong> traits,
        Ck3Layout layout, Ck3FateAddresses fate, out bool kill, out string problem)
    {
        // Assigned first so kill is defined on the early returns that come before Archived.
        kill = false;
        if (traits is null)
        {
            throw new System.ArgumentNullException(nameof(traits));
        }
        if (fate is null)
        {
            throw new System.ArgumentNullException(nameof(fate));
        }
        // The problem set by Ck3Traits here is handed back to the caller unchanged.
        if (!Ck3Traits.CanTakeATrait(memory, character, layout, out problem))
        {
            return null;
        }
        var held = Ck3Traits.Held(memory, character, layout, fate, out problem);
        if (held is null)
        {
            return null;
        }
        // Bundles memory, layout, character address and fate table so the helpers below carry one
        // argument instead of four.
        var route = new Route(memory, layout, character, fate);

        // An archived event still arrives as a wound code and goes through
        // Ck3WoundModel.Wound/Maim.
        if (legacyWoundKind is not null)
        {
            return Archived(route, legacyWoundKind, roll, held, traits, out kill, out problem);
        }

        // A decided event names the states it wants: a maiming and/or a
        // wound rank.
        return Decided(route, targetRank, maim, held, traits, out problem);
    }

    /// <summary>
    /// The maiming is handled before the wound rank, so when both go ahead the maiming call comes
    /// first in the list. A state already held is recorded as a refusal and the other request still
    /// proceeds. A key missing from the trait database, or a failed route, returns null and drops
    /// any calls already gathered.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<Ck3TraitCall>? Decided(Route route, int? targetRank, string? maim,
        System.Collections.Generic.IReadOnlyList<string> held, System.Collections.Generic.IReadOnlyDictionary<string, ulong> traits,
        out string problem)
    {
        var calls = new System.Collections.Generic.List<Ck3TraitCall>();
        // Ordinal comparison, so held keys must match the requested key exactly, case included.
        var heldSet = new System.Collections.Generic.HashSet<string>(held, System.StringComparer.Ordinal);
        var refusals = new System.Collections.Generic.List<string>();

        if (!string.IsNullOrEmpty(maim))
        {
            if (heldSet.Contains(maim))
            {
                refusals.Add("they already carry " + maim);
            }
            else if (!traits.TryGetValue(maim, out var maimTrait))
            {
                problem = "CK3's trait database has no " + maim;
                return null;
            }
            else
            {
                var added = Add(route, maim, maimTrait, alsoWounds: false, out problem);
                if (added is null)
                {
                    return null;
                }
                calls.AddRange(added);
            }
        }

        if (targetRank is { } target)
        {
            // Clamps the request into 1..WoundRanks.Count; with three ranks, 0 becomes 1 and 5
            // becomes 3.
            var clamped = target < 1 ? 1 : (target > Ck3WoundModel.WoundRanks.Count ? Ck3WoundModel.WoundRanks.Count : target);
            // Zero is handled below as holding no wound rank; any other value indexes WoundRanks
            // one-based.
            var rank = Ck3WoundModel.WoundRank(held);
            var wanted = Ck3WoundModel.WoundRanks[clamped - 1];
            // A request at or below the current rank adds nothing; at rank 2, a target of 1 or 2
            // is refused.
            if (clamped <= rank)
            {
                refusals.Add($"they are already at wounded_{rank}");
            }
            else if (rank == 0)
            {
                // With no rank held there is nothing to remove, so the wanted rank is simply
                // added.
                if (!traits.TryGetValue(wanted, out var trait))
                {
                    problem = "CK3's trait database has no " + wanted;
                    return null;
                }
                var added = Add(route, wanted, trait, alsoWounds: false, out problem);
                if (added is null)
                {
                    return null;
                }
                calls.AddRange(added);
            }
            else
            {
                // An existing lower rank is replaced in one change: at rank 1 with target 3,
                // WoundRanks[0] is stepped to WoundRanks[2].
                var from = Ck3WoundModel.WoundRanks[rank - 1];
                if (!traits.TryGetValue(from, out var fromTrait) || !traits.TryGetValue(wanted, out var toTrait))
                {
                    problem = "CK3's trait database has no " + from + " or " + wanted;
                    return null;
                }
                var stepped = Step(route, from, fromTrait, wanted, toTrait, alsoWounds: false, out problem);
                if (stepped is null)
                {
                    return null;
                }
                calls.AddRange(stepped);
            }
        }

        // Refusals are joined with "; " into problem even though calls are returned, so the caller
        // learns both what will be done and what was skipped.
        problem = refusals.Count > 0 ? string.Join("; ", refusals) : string.Empty;
        return calls;
    }

    /// <summary>
    /// The wound model picks the action. None and Kill both return null with the model's Why as the
    /// problem, and only the kill flag tells them apart.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<Ck3TraitCall>? Archived(Route route, string woundKind, int roll,
        System.Collections.Generic.IReadOnlyList<string> held, System.Collections.Generic.IReadOnlyDictionary<string, ulong> traits, out bool kill, out string problem)
    {
        kill = false;
        // Only the codes "wounded" and "maimed" are recognised, and roll is passed on only for
        // maiming.
        var step = woundKind switch
        {
            "wounded" => Ck3WoundModel.Wound(held),
            "maimed" => Ck3WoundModel.Maim(held, roll),
            _ => null
        };
        if (step is null)
        {
            problem = "'" + woundKind + "' is not a wound CK3 has, and guessing which one to apply would be worse than applying none";
            return null;
        }
        switch (step.Action)
        {
            case WoundAction.Kill:
                kill = true;
                problem = step.Why;
                return null;
            case WoundAction.None:
                problem = step.Why;
                return null;
            case WoundAction.Add:
                // The trait the model chose must be present in the traits snapshot passed to Plan;
                // otherwise nothing is applied.
                if (!traits.TryGetValue(step.ToTrait!, out var addTrait))
                {
                    problem = "CK3's trait database has no " + step.ToTrait;
                    return null;
                }
                return Add(route, step.ToTrait!, addTrait, step.AlsoWounds, out problem);
            case WoundAction.Step:
                if (!traits.TryGetValue(step.FromTrait!, out var fromTrait) || !traits.TryGetValue(step.ToTrait!, out var toTrait))
                {
                    problem = "CK3's trait database has no " + step.FromTrait + " or " + step.ToTrait;
                    return null;
                }
                return Step(route, step.FromTrait!, fromTrait, step.ToTrait!, toTrait, step.AlsoWounds, out problem);
            default:
                // Any action without a case reports its own name instead of guessing what to do.
                problem = $"no rule for {step.Action}";
                return null;
        }
    }

    private static System.Collections.Generic.IReadOnlyList<Ck3TraitCall>? Add(Route route, string key, ulong trait,
        bool alsoWounds, out string problem)
    {
        // CK3's own posted trait command is preferred where the build has one.
        if (route.Fate.PostCommand is { } post)
        {
            // The posted route uses the key itself as the call's description.
            var call = Post(route, key, trait, false, key, alsoWounds, out problem);
            return call is null ? null : System.Linq.Enumerable.ToList(new[] { call });
        }

        // Otherwise the build's AddTrait is called directly on the character.
        if (route.Fate.AddTrait is not { } addTrait)
        {
            problem = NoTraitRoute(route.Fate);
            return null;
        }
        problem = string.Empty;
        // Direct AddTrait call: the character as first argument, the trait's address as Rdx and 1
        // as R8. It has no payload, so Apply treats a nonzero return as success.
        return System.Linq.Enumerable.ToList(new[] { new Ck3TraitCall((ulong)route.Character, addTrait, trait, 1, key, alsoWounds, null) });
    }

    private static System.Collections.Generic.IReadOnlyList<Ck3TraitCall>? Step(Route route, string fromKey, ulong from,
        string toKey, ulong to, bool alsoWounds, out string problem)
    {
        // The removal is posted ahead of the addition.
        if (route.Fate.PostCommand is { } postCommand)
        {
            // Two posted commands, removal then addition. The removal passes alsoWounds false, so
            // only the addition carries that flag. If either Post fails the step returns null, and
            // problem holds that Post's message.
            var remove = Post(route, fromKey, from, true, $"{fromKey} -> {toKey}: remove {fromKey}", alsoWounds: false, out problem);
            Ck3TraitCall? add = null;
            if (remove is not null)
            {
                add = Post(route, toKey, to, false, $"{fromKey} -> {toKey}: add {toKey}", alsoWounds, out problem);
            }
            return add is null ? null : new System.Collections.Generic.List<Ck3TraitCall> { remove!, add };
        }

        if (route.Fate.SwapTrait is not { } swapTrait)
        {
            problem = NoTraitRoute(route.Fate);
            return null;
        }
        problem = string.Empty;
        // The direct route is one SwapTrait call taking the old trait as Rdx and the new one as
        // R8.
        return System.Linq.Enumerable.ToList(new[] { new Ck3TraitCall((ulong)route.Character, swapTrait, from, to, fromKey + " -> " + toKey, alsoWounds, null) });
    }

    /// <summary>The posted command of a give or a take: the character's handle and the trait's index, built into CK3's own trait command.</summary>
    private static Ck3TraitCall? Post(Route route, string key, ulong trait, bool remove, string what, bool alsoWounds,
        out string problem)
    {
        var fate = route.Fate;

        // Every RVA in the command is rebased on the module base, so zero means no command can be
        // built.
        var baseValue = route.Memory.ModuleBase.ToInt64();
        if (baseValue == 0)
        {
            problem = "ck3.exe's module base is unknown, so the command's vtables have no address";
            return null;
        }
        // The character's 32-bit handle, read at the layout's CharacterId offset, is what the
        // command names rather than the character's address.
        if (route.Memory.ReadInt32(route.Character + route.Layout.CharacterId) is not { } character)
        {
            problem = "the character's own handle could not be read, so the command could not name them";
            return null;
        }
        // The trait's 32-bit index is read at fate.TraitIndex into the trait record whose address
        // is in traits.
        if (route.Memory.ReadInt32((long)trait + fate.TraitIndex) is not { } traitIndex)
        {
            problem = key + "'s index in CK3's trait database could not be read";
            return null;
        }

        problem = string.Empty;
        // Rdx carries PostCommandFlags, R8 is zero, Posts is true, and Queue is the post queue
        // rebased on the module base. TraitCommand builds the bytes with its add flag set when
        // remove is false. Registers later turns this into (queue, command address, flags).
        return new Ck3TraitCall((ulong)route.Character, fate.PostCommand!, (ulong)fate.PostCommandFlags, 0, what, alsoWounds,
            fate.TraitCommand((ulong)baseValue, character, traitIndex, !remove), true, fate.PostQueue((ulong)baseValue));
    }

    private static string NoTraitRoute(Ck3FateAddresses fate) =>
        "CK3 " + fate.Build + " has no safe way to add a trait: neither its own trait command nor an AddTrait that can be called from our paused frame is known for it. Deaths are unaffected.";


    /// <summary>
    /// The call that puts a death where CK3's death notification reads it: a kill entry added to the manager's kill queue.
    /// </summary>
    public static Ck3TraitCall Kill(Ck3FateAddresses fate, ulong manager, ulong victim, ulong reason, ulong time, ulong killer, ulong artifact)
    {
        if (fate is null)
        {
            throw new System.ArgumentNullException(nameof(fate));
        }
        // The init replaces the victim in Character with the manager plus KillQueueOnManager, and
        // the kill entry travels as payload with Posts false. Registers therefore yields (queue
        // address, entry address, 0), and Apply checks for a nonzero return.
        return new Ck3TraitCall(victim, fate.AddKillDataToQueue, 0, 0, "death", false, fate.KillEntry(victim, reason, time, killer, artifact))
        {
            Character = manager + (ulong)fate.KillQueueOnManager
        };
    }

    /// <summary>
    /// Resolve the function <paramref name="call"/> needs and run it once, under its own <see cref="Ck3DispatchRun"/>, on the paused
    /// game thread. A posted command succeeds once it is queued; a direct call succeeds when CK3 returns a nonzero result.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool Apply(Ck3WriteAuthority authority, ICk3Memory memory, Ck3FateAddresses fate, Ck3TraitCall call, out string problem)
    {
        if (memory is null)
        {
            throw new System.ArgumentNullException(nameof(memory));
        }
        if (fate is null)
        {
            throw new System.ArgumentNullException(nameof(fate));
        }
        if (call is null)
        {
            throw new System.ArgumentNullException(nameof(call));
        }
        // Ck3EffectResolver decides whether writing is allowed at all, and its problem passes
        // through untouched.
        if (!Ck3EffectResolver.MayRun(authority, memory, out problem))
        {
            return false;
        }
        var slide = memory.ModuleBase.ToInt64();
        if (slide == 0)
        {
            problem = "ck3.exe's module base is unknown, so the call has no address";
            return false;
        }
        // Callable resolves the function's entry address; any failure is prefixed with the call's
        // description.
        if (!call.Function.Callable(memory, out var entry, out problem))
        {
            problem = call.What + ": " + problem;
            return false;
        }
        if (call.Posts)
        {
            if (call.Payload is not { Length: > 0 })
            {
                problem = call.What + ": a posted command with no command to post";
                return false;
            }
            // The qword at +0 must be one of this build's live command vtables.
            if (!CommandIsLive(memory, fate, call.Payload, (ulong)slide, out problem))
            {
                problem = call.What + ": " + problem;
                return false;
            }
        }

        // The run is disposed by the using declaration on every return below.
        using var run = Ck3DispatchRun.Reserve(authority, 512, 256, 16, 14631366225390538255UL,
            out problem);
        if (run is null)
        {
            return false;
        }

        // Zeroes the first 16 bytes. Offset 0 is where a direct call's result is read afterwards,
        // so a stale value there cannot pass for success.
        if (!run.WriteData(0, new byte[16], out problem))
        {
            return false;
        }
        ulong? payload = null;
        if (call.Payload is { Length: > 0 } bytes)
        {
            // The payload sits at offset 32, clear of the zeroed area, and its address is later
            // handed to Registers.
            if (!run.WriteData(32, bytes, out problem))
            {
                return false;
            }
            // Read back before anything is called.
            var readBack = run.ReadData(32, bytes.Length);
            if (readBack is null || !readBack.AsSpan().SequenceEqual(bytes))
            {
                problem = "the " + (call.Posts ? "command" : "kill entry") + " did not read back as written, so nothing was queued";
                return false;
            }
            // From here the payload address is always set whenever the call has a payload, so
            // Registers never throws for a posted call.
            payload = run.DataAddress + 32;
        }

        var (first, second, third) = Registers(call, payload);
        // The stub receives the resolved entry, the three arguments, the data area's start, the
        // data area plus 16, and the absolute address of the paused game thread entry.
        var stub = Ck3CallStub.Emit(new ThreeArgCall(entry, first, second, third,
            run.DataAddress, run.DataAddress + 16, (ulong)slide + (ulong)fate.PausedGameThreadEntry.Rva));

        if (!run.Prepare(stub, out problem) ||
            !run.Arm(fate.PausedGameThreadEntry, fate.CharacterTransactionRva, out problem))
        {
            return false;
        }
        // After five seconds the run's own problem is reported and the trait's outcome is left
        // unchecked.
        if (!run.WaitForFinish(System.TimeSpan.FromSeconds(5)))
        {
            problem = run.Problem;
            return false;
        }

        // A posted command has no result to read.
        if (call.Posts)
        {
            problem = string.Empty;
            return true;
        }

        var reply = run.ReadData(0, 8);
        if (reply is null)
        {
            problem = "the call completed but its result could not be read back, so whether CK3 applied the trait is UNKNOWN";
            return false;
        }
        // Zero at offset 0 is CK3's refusal, kept apart from a call that never ran.
        if (System.BitConverter.ToUInt64(reply, 0) == 0)
        {
            problem = "CK3 refused the trait. That is an answer, not a failure to run — AddTrait returns zero when its own eligibility check rejects it.";
            return false;
        }
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// The call's three arguments. A posted command carries its own target inside the command, so its arguments are the queue (when
    /// one is set) and the command; a direct call takes the character first.
    /// </summary>
    public static (ulong First, ulong Second, ulong Third) Registers(Ck3TraitCall call, ulong? payloadAddress)
    {
        if (call is null)
        {
            throw new System.ArgumentNullException(nameof(call));
        }
        // Without a payload only a direct call is allowed: AddTrait gives (character, trait, 1)
        // and SwapTrait gives (character, from, to).
        if (payloadAddress is not { } payload)
        {
            if (!call.Posts)
            {
                return (call.Character, call.Rdx, call.R8);
            }
            throw new System.ArgumentException(call.What + ": a posted command needs its command in CK3 before anything is called", nameof(payloadAddress));
        }
        // A posted call with a queue gives (queue, command, flags), and one without a queue gives
        // (command, Rdx, R8). A direct call with a payload, such as Kill, gives (Character,
        // payload, R8).
        return call.Posts
            ? call.Queue != 0 ? (call.Queue, payload, call.Rdx)
                              : (payload, call.Rdx, call.R8)
            : (call.Character, payload, call.R8);
    }

    /// <summary>
    /// Whether the trait command's clone sits in its vtable at module base + RVA, as the build's table describes.
    /// </summary>
    public static bool TraitCommandIsLive(ICk3Memory memory, Ck3FateAddresses fate, ulong moduleBase, out string problem)
    {
        // A zero RVA means the build table has no entry, so nothing can be compared.
        if (fate.TraitCommandVtableRva == 0 || fate.TraitCommandCloneRva == 0)
        {
            problem = "CK3 " + fate.Build + "'s trait command has no vtable in the table";
            return false;
        }
        return ClassIsLive(memory, new Ck3CommandClass("the trait command", fate.TraitCommandVtableRva, fate.TraitCommandCloneRva), moduleBase, out problem);
    }

    /// <summary>Whether the command a trait change was told to post is a live command CK3 would recognise, by its own vtable words.</summary>
    public static bool CommandIsLive(ICk3Memory memory, Ck3FateAddresses fate, byte[] command, ulong moduleBase, out string problem)
    {
        if (memory is null)
        {
            throw new System.ArgumentNullException(nameof(memory));
        }
        if (fate is null)
        {
            throw new System.ArgumentNullException(nameof(fate));
        }
        if (command is null || command.Length < 8)
        {
            problem = "a command too short to hold its vtable was not posted";
            return false;
        }
        // The command's first qword is its vtable's address; rebased, it is the vtable's RVA.
        var vtable = (long)(System.BitConverter.ToUInt64(command, 0) - moduleBase);
        // Only a class the build table lists is accepted; the first listed class with a matching
        // vtable RVA is checked further.
        var match = System.Linq.Enumerable.FirstOrDefault(fate.Commands, c => c.VtableRva == vtable);
        if (match is null)
        {
            problem = $"the command's vtable (0x{vtable:X}) is not one CK3 {fate.Build}'s table names, " +
                "so it was not posted";
            return false;
        }
        return ClassIsLive(memory, match, moduleBase, out problem);
    }

    private static bool ClassIsLive(ICk3Memory memory, Ck3CommandClass command, ulong moduleBase, out string problem)
    {
        if (command.CloneRva == 0)
        {
            problem = command.Name + " has no clone in the table, so it was not posted";
            return false;
        }
        // The address of the vtable's ninth eight-byte slot, 64 bytes in. It must hold the class's
        // clone function at module base plus CloneRva.
        var vtableRva = (long)moduleBase + command.VtableRva + 64;
        var expected = (long)moduleBase + command.CloneRva;
        long pointer;
        if (memory.ReadInt64(vtableRva) is { } actual)
        {
            pointer = actual;
        }
        else
        {
            problem = command.Name + "'s vtable could not be read, so it was not posted";
            return false;
        }
        // A mismatch is taken as a sign that the running game is not the build the table
        // describes, so nothing is posted.
        if (pointer != expected)
        {
            problem = $"{command.Name}'s vtable holds 0x{pointer:X} where its clone should be " +
                $"(0x{expected:X}), so this is not the build the table describes";
            return false;
        }
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Immutable bundle created once per Plan and shared by Archived, Decided, Add, Step and Post.
    /// </summary>
    private sealed record Route(ICk3Memory Memory, Ck3Layout Layout, long Character, Ck3FateAddresses Fate);
}
