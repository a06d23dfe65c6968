/*
 * Checks, read by read against a process's memory, that the current melee phase ends in exactly
 * one team-winner scripted call, and returns a plan describing that call's random-list selector
 * and its two branches. Read resolves the live activity and phase, then uses Tree to walk the
 * phase's on_end effect tree, read scripted-call arguments, find the compiled variant in the
 * template's cache and read the selector's parser source location. Tree records its most recent
 * failure reason in Why, and Read returns that reason when it is set. Every refusal returns a
 * reading with a null plan and a reason. Success needs a final re-read showing that nothing
 * changed during the walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalleDex.Ck3;

/// <summary>
/// Identifies the one compiled team-decision effect that a melee phase's end runs.
///
/// The phase's on_end calls <c>tournament_contest_team_winner_effect</c> with
/// <c>CONTEST = melee</c>.  Its compiled body holds a two-branch random list; one branch passes
/// <c>WINNER = alpha, LOSER = beta</c> and the other <c>WINNER = beta, LOSER = alpha</c> to
/// <c>tournament_contest_winner_captain_effect</c>.
///
/// The live activity and phase are resolved again, the template's cache must hold exactly one
/// compiled variant for the call's arguments, and the selector's vtable and execute slot, both
/// branches and the parser source file are checked.  Everything is read once more before the
/// plan is returned.
/// </summary>
public static class Ck3MeleeEffect
{
    /// <summary>
    /// Fixed offsets, scope layout values and the two scripted-effect names the walk matches by
    /// template name.
    /// </summary>
    public const int OnEndOffset = 880;
    /// <summary>
    /// With the 8 extra bytes added at the read site, 216 bytes are read, starting 8 bytes before
    /// the selector's vtable address.
    /// </summary>
    public const int VtableBytesLength = 8 + 200;
    /// <summary>
    /// Because the vtable buffer begins 8 bytes before the vtable, this slot is read at buffer
    /// offset 184.
    /// </summary>
    public const int ExecuteSlot = 176; // 22 * 8
    public const int ContextCurrentScope = 0;
    public const int ContextRootScope = 16;
    public const int ContextSavedScopes = 24;
    public const int ScopeType = 0;
    public const int ScopeData = 8;
    public const int TypeActivity = 6;
    public const string WinnerEffect = "tournament_contest_team_winner_effect";
    public const string CaptainEffect = "tournament_contest_winner_captain_effect";

    /// <summary>
    /// Bounds used by Tree to reject oversized or corrupt structures: tree nodes, depth, child
    /// count, argument count, cache slots and source-path bytes.
    /// </summary>
    private const int MostNodes = 512;
    private const int MostDepth = 32;
    private const int MostChildren = 1024;
    private const int MostArguments = 16;
    private const int MostCacheBuckets = 4096;
    private const int MostSourceBytes = 1024;

    public static Ck3MeleeEffectReading Read(
        ICk3Memory memory, Ck3Layout layout, Ck3TournamentMelee melee)
    {
        // Every refusal has the same shape: no plan and a reason string.
        Ck3MeleeEffectReading Refuse(string why) =>
            new(null, why);
        if (memory is null) { throw new ArgumentNullException(nameof(memory)); }
        if (layout is null) { throw new ArgumentNullException(nameof(layout)); }
        if (melee is null) { throw new ArgumentNullException(nameof(melee)); }
        Ck3MeleeEffectRoute route;
        Ck3MeleeNativeRoute native;
        // Only event contest_events.0610 with a non-negative phase index is handled, and only when
        // layout.Build equals layout.Tables and both route tables exist for that build.
        if (!string.Equals(melee.Event.Key, "contest_events.0610", StringComparison.Ordinal) ||
            melee.PhaseIndex < 0 || layout.Build != layout.Tables ||
            (route = Ck3MeleeEffectRoute.For(layout.Tables)) is null ||
            (native = Ck3MeleeNativeRoute.For(layout.Tables)) is null)
        {
            return Refuse(
                "this melee or CK3 build has no attested phase-end selector route");
        }
        var image = memory.ModuleBase.ToInt64();
        // Re-read the live current melee and phase slot instead of relying on the token alone.
        var database = image + native.ActivityDatabase;
        // The activity's database index is its low 24 bits, so an Activity of 0x01000005 gives
        // index 5.
        var index = melee.Activity & 0xFFFFFF;
        // Each storage entry is 16 bytes with the activity pointer at +8, and each phase entry is
        // 56 bytes. The activity must carry the expected vtable, id, tag and current phase index,
        // and it must have 1 to 32 phases. Any null read or mismatch refuses.
        if (memory.ReadInt64(database) is not { } data ||
            !Ck3Duel.Plausible(data) ||
            memory.ReadInt32(data + 44) is not { } count ||
            count < 0 || count > 1 << 24 || index >= count ||
            memory.ReadInt64(data + 32) is not { } activityStorage ||
            !Ck3Duel.Plausible(activityStorage) ||
            memory.ReadInt64(activityStorage + (long)index * 16 + 8) is not { } activity ||
            !Ck3Duel.Plausible(activity) ||
            memory.ReadInt64(activity) != image + native.ActivityVtable ||
            memory.ReadInt32(activity + 8) != melee.Activity ||
            !native.Tagged(memory, activity) ||
            memory.ReadInt32(activity + 992) != melee.PhaseIndex ||
            memory.ReadInt32(activity + 980) is not { } phaseCount ||
            phaseCount is < 1 or > 32 || melee.PhaseIndex >= phaseCount ||
            memory.ReadInt64(activity + 968) is not { } phases ||
            !Ck3Duel.Plausible(phases) ||
            memory.ReadInt64(phases + (long)melee.PhaseIndex * 56) is not { } current ||
            !Ck3Duel.Plausible(current) ||
            memory.ReadInt64(current) != image + native.PhaseVtable)
        {
            return Refuse(
                "the exact melee activity and current planned phase could not be resolved again");
        }
        // All effect-node offsets from here on come from the route's effect layout.
        var layoutForEffect = route.Layout;
        var onEnd = current + layoutForEffect.PhaseOnEnd;
        // The on_end slot is embedded in the phase object, so its own first word must be the base
        // effect container vtable.
        if (memory.ReadInt64(onEnd) != image + route.BaseEffectVtable)
        {
            return Refuse("the melee phase's on_end is not its expected effect container");
        }

        var tree = new Tree(memory, image, route);
        // Exactly one match is required. Zero or several team-winner calls refuse, and so does a
        // walk aborted by Tree.
        if (tree.FindScripted(onEnd, WinnerEffect) is not { Count: 1 } actual)
        {
            return Refuse(tree.Why.Length > 0
                ? tree.Why
                : "on_end does not contain one exact team-winner scripted call");
        }
        var call = actual[0];
        // The call must have a single argument, CONTEST=melee. The same argument list is then used
        // as the key into the template's compiled cache.
        if (tree.Arguments(call + layoutForEffect.ScriptedArguments)
                is not { Count: 1 } arguments ||
            arguments[0].Item1 != "CONTEST" || arguments[0].Item2 != "melee" ||
            tree.TemplateOf(call) is not { } template ||
            tree.Compiled(template, arguments) is not { } compiled)
        {
            return Refuse(tree.Why.Length > 0
                ? tree.Why
                : "the loaded team-winner call has no exact CONTEST=melee compiled variant");
        }
        // The compiled variant's body, not the uncompiled call, is searched for the random-list
        // selector.
        if (tree.FindSelectors(compiled) is not { Count: 1 } selectors)
        {
            return Refuse(tree.Why.Length > 0
                ? tree.Why
                : "the compiled team-winner body does not have one selection node");
        }
        var selector = selectors[0];
        // The selector must have two distinct children and a pick count of 1. Its two flag bytes
        // must be 0 then 1, and both children must be entry effects.
        if (tree.Children(selector) is not { Length: 2 } children ||
            children[0] == children[1] ||
            memory.ReadInt32(selector + layoutForEffect.SelectorPicks) != 1 ||
            memory.Read(selector + layoutForEffect.SelectorFlags, 2)
                is not { Length: 2 } selected ||
            selected[0] != 0 || selected[1] != 1 ||
            children.Any(b => memory.ReadInt64(b) != image + route.EntryEffectVtable))
        {
            return Refuse(
                "the team selector is not the expected two-branch, one-draw dynamic random list");
        }
        var selectedAttachment = 0L;
        var decliningAttachment = 0L;
        // Each branch must hold exactly one captain call with three arguments. Its WINNER/LOSER
        // pair decides whether the branch is the alpha-win or the beta-win attachment.
        foreach (var child in children)
        {
            if (tree.FindScripted(child, CaptainEffect) is not { Count: 1 } continuation ||
                tree.Arguments(continuation[0] + layoutForEffect.ScriptedArguments)
                    is not { Count: 3 } values)
            {
                return Refuse(tree.Why.Length > 0
                    ? tree.Why
                    : "a selector branch has no single semantic captain continuation");
            }
            // ToDictionary cannot meet duplicate keys here, because Arguments already refuses
            // repeated keys.
            var map = values.ToDictionary(p => p.Item1, p => p.Item2, StringComparer.Ordinal);
            if (!map.TryGetValue("CONTEST", out var contest) ||
                contest != "melee" ||
                !map.TryGetValue("WINNER", out var winner) ||
                !map.TryGetValue("LOSER", out var loser))
            {
                return Refuse(
                    "the captain continuation does not describe a melee winner and loser");
            }
            // A second alpha-win branch fails the zero check and reaches the refusal below, and so
            // does any pair other than alpha/beta, so both attachments end up set exactly once.
            if (winner == "alpha" && loser == "beta" && selectedAttachment == 0)
            {
                selectedAttachment = child;
            }
            else if (winner == "beta" && loser == "alpha" && decliningAttachment == 0)
            {
                decliningAttachment = child;
            }
            else
            {
                return Refuse(
                    "the selector's branches do not identify exactly one alpha and one beta victory");
            }
        }
        // The raw children pointer is kept for the plan. The execute slot is read from the copied
        // vtable bytes, at offset 184 of a buffer that starts 8 bytes before the vtable, and must
        // equal the attested selector execute address.
        if (selectedAttachment == 0 || decliningAttachment == 0 ||
            memory.ReadInt64(selector + layoutForEffect.Children)
                is not { } selectorChildren ||
            memory.ReadInt64(selector) != image + route.SelectorVtable ||
            memory.Read(image + route.SelectorVtable - 8, VtableBytesLength + 8)
                is not { } selectorVtable ||
            BitConverter.ToInt64(selectorVtable, 184) != image + route.SelectorExecute)
        {
            return Refuse(
                "the original loaded selector/vtable or its semantic branches changed");
        }
        // A source line of zero or less counts as no location.
        if (tree.Source(selector) is not { Item2: > 0 } source)
        {
            return Refuse(
                "the selected random list has no readable parser source location");
        }
        // Backslashes are normalised so that a Windows-style path still matches the forward-slash
        // suffix.
        if (!source.Item1.Replace('\\', '/').EndsWith(
                "common/scripted_effects/04_dlc_ep2_tournament_effects.txt", StringComparison.Ordinal))
        {
            return Refuse(
                "the selected team decision originates outside the attested tournament effects source");
        }
        // A final consistency pass re-reads the activity, phase, template, compiled variant,
        // selector vtable and children. Any difference means the structures moved during the walk.
        if (memory.ReadInt64(database) != data ||
            memory.ReadInt32(activity + 8) != melee.Activity ||
            memory.ReadInt32(activity + 992) != melee.PhaseIndex ||
            memory.ReadInt64(activity + 968) != phases ||
            memory.ReadInt64(phases + (long)melee.PhaseIndex * 56) != current ||
            tree.TemplateOf(call) != template ||
            tree.Compiled(template, arguments) != compiled ||
            memory.ReadInt64(selector) != image + route.SelectorVtable ||
            tree.Children(selector) is not { } refreshedChildren ||
            !children.SequenceEqual(refreshedChildren))
        {
            return Refuse(
                "the melee phase or selector changed while its exact return seam was read");
        }
        // All addresses in the plan are absolute, with module-relative route offsets already added
        // to the image base. ActivityTag is copied from the native route.
        return new Ck3MeleeEffectReading(new Ck3MeleeEffectPlan(
            melee.Activity, melee.PhaseIndex,
            database, data, activity, image + native.ActivityVtable,
            current, image + native.PhaseVtable, onEnd,
            call, template, compiled, selector, selectorChildren,
            selectedAttachment, decliningAttachment,
            image + route.SelectorVtable, image + route.SelectorExecute,
            image + route.ExecuteBranch, selectorVtable,
            source.Item1, source.Item2, layoutForEffect)
        { ActivityTag = native.ActivityTag }, string.Empty);
    }

    /// <summary>
    /// Read-only helpers over one module image and effect route. They share Why, which each failing
    /// helper sets before returning null, so callers can tell a structural refusal from a plain
    /// mismatch.
    /// </summary>
    internal sealed class Tree(
        ICk3Memory memory, long image, Ck3MeleeEffectRoute route)
    {
        internal string Why { get; private set; } = string.Empty;
        private readonly Ck3EffectLayout layout = route.Layout;

        /// <summary>
        /// The child list is a pointer followed by two 32-bit counts. The count at +12 sets how
        /// many pointers are read, is bounded by MostChildren, and must not exceed the value at +8.
        /// An empty list returns an empty array without reading.
        /// </summary>
        internal long[]? Children(long effect)
        {
            if (!Ck3Duel.Plausible(effect) ||
                memory.ReadInt64(effect + layout.Children) is not { } first ||
                memory.ReadInt32(effect + layout.Children + 8) is not { } size ||
                memory.ReadInt32(effect + layout.Children + 12) is not { } capacity ||
                capacity is < 0 or > MostChildren || size < capacity ||
                size > MostChildren || capacity > 0 && !Ck3Duel.Plausible(first))
            {
                Why = "a loaded effect's child list would not read"; return null;
            }
            // Every child pointer must pass Ck3Duel.Plausible, or the whole list is refused.
            var result = new long[capacity];
            if (capacity == 0) { return result; }
            if (memory.Read(first, capacity * 8) is not { } raw)
            {
                Why = "a loaded effect's child pointers would not read"; return null;
            }
            for (var i = 0; i < capacity; i++)
            {
                result[i] = BitConverter.ToInt64(raw, i * 8);
                if (!Ck3Duel.Plausible(result[i]))
                {
                    Why = "a loaded effect has an invalid child pointer"; return null;
                }
            }
            return result;
        }

        /// <summary>
        /// Only these four effect types are descended into during a search. Every other node is a
        /// leaf.
        /// </summary>
        private bool Container(long vtable) =>
            vtable == image + route.BaseEffectVtable ||
            vtable == image + route.IfEffectVtable ||
            vtable == image + route.ContextEffectVtable ||
            vtable == image + route.EntryEffectVtable;

        /// <summary>
        /// A node matches when it is a scripted effect whose template name, a string at template
        /// +24, equals the name. A scripted effect with a bad template sets Why, which aborts the
        /// whole search.
        /// </summary>
        internal List<long>? FindScripted(long root, string name) =>
            Find(root, e =>
            {
                if (memory.ReadInt64(e) == image + route.ScriptedEffectVtable &&
                    TemplateOf(e) is { } template)
                {
                    return Ck3String.Read(memory, template + 24) == name;
                }
                return false;
            });

        /// <summary>
        /// Selectors are recognised by vtable alone.
        /// </summary>
        internal List<long>? FindSelectors(long root) =>
            Find(root, e => memory.ReadInt64(e) == image + route.SelectorVtable);

        /// <summary>
        /// Depth-first search with an explicit stack. Revisiting any node refuses the whole tree,
        /// whether through a cycle or through a child shared by two parents. So does depth beyond
        /// MostDepth or more than MostNodes nodes.
        /// </summary>
        private List<long>? Find(long root, Func<long, bool> wanted)
        {
            var stack = new Stack<(long Address, int Depth)>();
            var visited = new HashSet<long>();
            var matches = new List<long>();
            stack.Push((root, 0));
            while (stack.Count > 0)
            {
                var (effect, depth) = stack.Pop();
                if (depth > MostDepth || visited.Count >= MostNodes ||
                    !visited.Add(effect))
                {
                    Why = "the loaded phase-end effect tree is cyclic, shared or beyond its bounded shape";
                    return null;
                }
                if (memory.ReadInt64(effect) is not { } type)
                {
                    Why = "a loaded phase-end effect's type would not read"; return null;
                }
                // A predicate that set Why aborts the search rather than being treated as a
                // non-match.
                var found = wanted(effect);
                if (Why.Length > 0) { return null; }
                // Matched nodes are not searched further, so a match nested inside another match
                // is never reported.
                if (found)
                {
                    matches.Add(effect);
                    continue;
                }
                if (!Container(type)) { continue; }
                if (Children(effect) is not { } children) { return null; }
                foreach (var child in children)
                {
                    stack.Push((child, depth + 1));
                }
            }
            return matches;
        }

        /// <summary>
        /// Succeeds only for a scripted effect whose template pointer is plausible and points at an
        /// object with the template vtable. Any other node sets Why.
        /// </summary>
        internal long? TemplateOf(long effect)
        {
            if (memory.ReadInt64(effect) != image + route.ScriptedEffectVtable ||
                memory.ReadInt64(effect + layout.ScriptedTemplate) is not { } template ||
                !Ck3Duel.Plausible(template) ||
                memory.ReadInt64(template) != image + route.TemplateVtable)
            {
                Why = "a scripted effect has no exact typed template"; return null;
            }
            return template;
        }

        /// <summary>
        /// The vector holds 64-byte entries, each with a key string at +0 and a value string at
        /// +32, and the count at +12 gives the number of entries. Order is kept, so a later
        /// SequenceEqual comparison depends on entry order.
        /// </summary>
        internal List<(string, string)>? Arguments(long vector)
        {
            if (memory.ReadInt64(vector) is not { } first ||
                memory.ReadInt32(vector + 8) is not { } size ||
                memory.ReadInt32(vector + 12) is not { } capacity ||
                capacity is < 0 or > MostArguments || size < capacity ||
                size > MostArguments * 16 || capacity > 0 && !Ck3Duel.Plausible(first))
            {
                Why = "a scripted effect's argument vector would not read"; return null;
            }
            var result = new List<(string, string)>(capacity);
            for (var i = 0; i < capacity; i++)
            {
                var item = first + i * 64L;
                var key = Ck3String.Read(memory, item);
                var value = Ck3String.Read(memory, item + 32);
                // Keys must be non-empty, values non-null, both at most 128 characters, and keys
                // unique within the vector.
                if (key is null or { Length: 0 } || key.Length > 128 || value is null ||
                    value.Length > 128 || result.Any(p => p.Item1 == key))
                {
                    Why = "a scripted effect has an invalid or repeated argument"; return null;
                }
                result.Add((key, value));
            }
            return result;
        }

        /// <summary>
        /// With no arguments the template's plain compiled pointer is used directly. Otherwise the
        /// hash-map cache is scanned for the one bucket whose key equals the arguments.
        /// </summary>
        internal long? Compiled(long template, List<(string, string)> arguments)
        {
            if (arguments.Count == 0)
            {
                return memory.ReadInt64(template + layout.TemplatePlain) is { } plain &&
                    Ck3Duel.Plausible(plain) ? plain : null;
            }
            // An odd lock word is treated as busy, and the scan refuses rather than reading a
            // cache that may be mid-update.
            if (memory.ReadInt32(template + layout.TemplateLock) is not { } lk ||
                (lk & 1) != 0 ||
                memory.Read(template + layout.TemplateCache, 32) is not { } header)
            {
                Why = "the parameterized template's compiled cache is busy or unreadable"; return null;
            }
            // The 32-byte header holds the bucket array pointer at +8 and a mask at +20, and byte
            // 24 adds extra slots. A mask of 15 with byte 24 set to 1 gives 17 slots, read as 680
            // bytes.
            var map = BitConverter.ToInt64(header, 8);
            var mask = BitConverter.ToInt32(header, 20);
            var slots = (long)mask + 1 + header[24];
            // The mask plus one must be a power of two: 15 passes because 16 & 15 is 0, while 10
            // fails because 11 & 10 is 10.
            if (mask < 0 || (mask + 1 & mask) != 0 || slots < 1 ||
                slots > MostCacheBuckets || !Ck3Duel.Plausible(map) ||
                memory.Read(map, checked((int)slots * 40)) is not { } buckets)
            {
                Why = "the parameterized template's compiled cache is not a bounded map"; return null;
            }
            var matches = new List<long>();
            // Each 40-byte bucket has a state byte at +4, where 0 means empty and 255 is refused.
            // Its argument key vector starts at +8 and its compiled effect pointer is at +32.
            for (var i = 0; i < slots; i++)
            {
                var o = i * 40;
                if (buckets[o + 4] == 0) { continue; }
                if (buckets[o + 4] == 255 || Arguments(map + o + 8) is not { } key)
                {
                    Why = "the template cache has an invalid argument key"; return null;
                }
                if (!key.SequenceEqual(arguments)) { continue; }
                var effect = BitConverter.ToInt64(buckets, o + 32);
                // A matching key whose effect pointer is not yet plausible refuses instead of
                // being skipped.
                if (!Ck3Duel.Plausible(effect))
                {
                    Why = "the requested template variant has no compiled effect yet"; return null;
                }
                matches.Add(effect);
            }
            // The lock word, header and whole bucket array are read again and must be unchanged,
            // and exactly one bucket must have matched. This rules out a torn scan.
            if (memory.ReadInt32(template + layout.TemplateLock) != lk ||
                memory.Read(template + layout.TemplateCache, header.Length) is not { } again ||
                !header.SequenceEqual(again) ||
                memory.Read(map, buckets.Length) is not { } refreshed ||
                !buckets.SequenceEqual(refreshed) || matches.Count != 1)
            {
                Why = "the template cache changed or did not identify one compiled argument variant";
                return null;
            }
            return matches[0];
        }

        /// <summary>
        /// Returns the parser source path and line, or null without setting Why. In the non-view
        /// layout the file points at a 2-byte big-endian length followed by that many bytes: a
        /// header of 0x00 0x2A means 42 bytes.
        /// </summary>
        internal (string, int)? Source(long effect)
        {
            if (layout.SourceFileIsView)
            {
                return ViewSource(effect);
            }
            if (memory.ReadInt64(effect + layout.SourceFile) is not { } file ||
                !Ck3Duel.Plausible(file) ||
                memory.Read(file, 2) is not { Length: 2 } header ||
                memory.ReadInt32(effect + layout.SourceLine) is not { } line)
            {
                return null;
            }
            var length = header[0] << 8 | header[1];
            if (length is < 1 or > MostSourceBytes ||
                memory.Read(file + 2, length) is not { } raw)
            {
                return null;
            }
            try
            {
                // Invalid UTF-8 makes the decoder throw, which is turned into a null result.
                return (new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(raw), line);
            }
            catch (DecoderFallbackException) { return null; }
        }

        /// <summary>
        /// The view layout has a pointer at SourceFile, a length at +8 and a byte at +12 that must
        /// be 0. Other values of that byte refuse.
        /// </summary>
        private (string, int)? ViewSource(long effect)
        {
            if (memory.ReadInt64(effect + layout.SourceFile) is not { } file ||
                !Ck3Duel.Plausible(file) ||
                memory.Read(effect + layout.SourceFile + 12, 1) is not { Length: 1 } inlined ||
                inlined[0] != 0 ||
                memory.ReadInt32(effect + layout.SourceLine) is not { } line)
            {
                return null;
            }
            // Fast path: the recorded length is used only if a NUL sits exactly at that length and
            // nowhere earlier in the bytes read.
            if (memory.ReadInt32(effect + layout.SourceFile + 8) is { } length &&
                length is >= 1 and <= MostSourceBytes &&
                memory.Read(file, length + 1) is { Length: var rawLength } raw &&
                rawLength == length + 1 && raw[length] == 0 &&
                Array.IndexOf(raw, (byte)0) == length)
            {
                try
                {
                    return (new UTF8Encoding(false, throwOnInvalidBytes: true)
                        .GetString(raw, 0, length), line);
                }
                catch (DecoderFallbackException) { return null; }
            }
            // Fallback: scan for a NUL terminator in chunks that never cross a 4096-byte page
            // boundary. The scan gives up after MostSourceBytes + 1 bytes without a terminator.
            var bytes = new List<byte>();
            for (var address = file; bytes.Count <= MostSourceBytes;)
            {
                // For an address ending in 0xF00 with 100 bytes already collected, the chunk is
                // min(256, 925) = 256 bytes.
                var count = (int)Math.Min(4096 - (address & 4095), MostSourceBytes + 1 - bytes.Count);
                if (memory.Read(address, count) is not { Length: var c } read || c != count)
                {
                    return null;
                }
                var nul = Array.IndexOf(read, (byte)0);
                bytes.AddRange(nul < 0 ? read : read.Take(nul));
                if (nul >= 0)
                {
                    // A terminator at the very start gives an empty path, which is refused.
                    if (bytes.Count < 1) { return null; }
                    try
                    {
                        return (new UTF8Encoding(false, throwOnInvalidBytes: true)
                            .GetString(bytes.ToArray()), line);
                    }
                    catch (DecoderFallbackException) { return null; }
                }
                address += count;
            }
            return null;
        }
    }
}
