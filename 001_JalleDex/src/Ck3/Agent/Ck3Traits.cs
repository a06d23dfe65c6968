using System.Collections.Generic;

using JalleDex.Core.Ck3;

namespace JalleDex.Ck3.Agent;

/// <summary>
/// Reads the traits CK3 holds for a character by their key strings, resolved
/// through the game's own trait database.
/// </summary>
public static class Ck3Traits
{
    /// <summary>
    /// Resolves a set of trait keys to their trait object pointers, by walking CK3's
    /// own trait array and reading each record's key.
    ///
    /// A record whose own index does not match its position in the array means the
    /// layout is not the one this code expects, and the read is refused, never guessed.
    /// </summary>
    public static IReadOnlyDictionary<string, ulong> Resolve(
        ICk3Memory memory, Ck3FateAddresses fate, IReadOnlyCollection<string> keys,
        out string problem)
    {
        if (memory is null)
        {
            throw new System.ArgumentNullException(nameof(memory));
        }

        if (fate is null)
        {
            throw new System.ArgumentNullException(nameof(fate));
        }

        if (keys is null)
        {
            throw new System.ArgumentNullException(nameof(keys));
        }

        // Any zero module base refuses the read, because every address below is built as module
        // base plus an offset.
        var module = memory.ModuleBase.ToInt64();

        // Refusal rule: a module base of zero means the process handle did not
        // give us an address to work from, so no RVA can be turned into one.
        if (module == 0)
        {
            problem = "ck3.exe's module base is unknown, so no RVA can be turned into an address";
            return null;
        }

        // A null read and a zero pointer are treated alike: either way there is no database to
        // walk.
        var traitDb = memory.ReadInt64(module + fate.TraitDatabaseRva);
        if (traitDb is null or 0)
        {
            problem = "CK3's trait database has not been created yet";
            return null;
        }

        var array = memory.ReadInt64(traitDb.Value + fate.ScriptDatabaseArray);
        // The count is only read once the array pointer is known to be nonzero, so a missing array
        // never costs a second read.
        var count = array is null or 0 ? null : memory.ReadInt32(traitDb.Value + fate.ScriptDatabaseCount);
        if (array is null or 0 || count is null)
        {
            problem = $"the trait database at 0x{traitDb.Value:X} could not be read";
            return null;
        }

        // A count outside 1 to 4096 means the wrong memory was found. Refusing here keeps the loop
        // from walking thousands of arbitrary slots.
        const int MaxTraits = 4096;
        int n = count.Value;
        if (n <= 0 || n > MaxTraits)
        {
            problem = $"the trait database reports {n} traits, which is not a number CK3 " +
                      $"produces. The database was not found.";
            return null;
        }

        // Ordinal comparison, so keys must match exactly, including case. Duplicate keys collapse,
        // so the loop's stop test and the final check compare against the number of distinct keys.
        var wanted = new HashSet<string>(keys, System.StringComparer.Ordinal);
        var found = new Dictionary<string, ulong>(System.StringComparer.Ordinal);

        // The walk stops early once every distinct key is found. With empty keys it never starts,
        // and the result is empty with an empty problem.
        for (int i = 0; i < n && found.Count < wanted.Count; i++)
        {
            // Each slot is an 8-byte pointer. With n at most 4096, i * 8 stays well inside int
            // range.
            var traitPtr = memory.ReadInt64(array.Value + (i * 8));
            if (traitPtr is null or 0)
            {
                continue;
            }

            var key = Ck3String.Read(memory, traitPtr.Value + fate.TraitKey);
            // Only the first record with a given key is kept. Later records with that key are
            // skipped and never index-checked.
            if (key is null || !wanted.Contains(key) || found.ContainsKey(key))
            {
                continue;
            }

            // One database, one index: a record that is not at its own position means
            // this is not the shape this code was written against.
            var at = memory.ReadInt32(traitPtr.Value + fate.TraitIndex);
            // An unreadable index also fails this test and refuses the whole resolve.
            if (at != i)
            {
                problem = $"\"{key}\" was found at position {i} but reports its own index as " +
                          $"{at?.ToString() ?? "unreadable"}. The trait layout is not what we " +
                          $"think it is, so nothing is resolved.";
                return null;
            }

            found[key] = (ulong)traitPtr.Value;
        }

        // Missing keys do not refuse the resolve. The partial map is still returned and problem
        // names what is absent, so callers must check problem even when the result is not null.
        problem = found.Count == wanted.Count ? string.Empty :
            "CK3's trait database has no " + string.Join(", ", Missing(wanted, found));
        return found;
    }

    /// <summary>
    /// Reads the key of every trait the character holds, by looking up each index
    /// of the character's trait list in the trait database.
    /// </summary>
    public static IReadOnlyList<string> Held(
        ICk3Memory memory, long character, Ck3Layout layout, Ck3FateAddresses fate,
        out string problem)
    {
        if (memory is null)
        {
            throw new System.ArgumentNullException(nameof(memory));
        }

        if (layout is null)
        {
            throw new System.ArgumentNullException(nameof(layout));
        }

        if (fate is null)
        {
            throw new System.ArgumentNullException(nameof(fate));
        }

        var module = memory.ModuleBase.ToInt64();
        var traitDb = memory.ReadInt64(module + fate.TraitDatabaseRva);
        var array = traitDb is null or 0 ? null : memory.ReadInt64(traitDb.Value + fate.ScriptDatabaseArray);
        var databaseCount = array is null or 0
            ? null : memory.ReadInt32(traitDb.Value + fate.ScriptDatabaseCount);
        if (array is null or 0 || databaseCount is null)
        {
            // Unlike Resolve, any failure on the database path gives a single refusal here.
            problem = "CK3's trait database could not be read, so what they carry is UNKNOWN";
            return null;
        }

        var listBegin = memory.ReadInt64(character + layout.CharacterTraits);
        var listCount = listBegin is null ? null : memory.ReadInt32(character + layout.CharacterTraitCount);
        if (listBegin is null || listCount is null)
        {
            problem = $"the trait vector on 0x{character:X} could not be read";
            return null;
        }

        // 256 is a sanity bound on a single character's list; a larger count means the vector was
        // misread.
        if (listCount.Value < 0 || listCount.Value > 256)
        {
            problem = $"they report {listCount.Value} traits, which is not a number CK3 produces";
            return null;
        }

        // An empty character list is an answer of "none held", not a refusal.
        if (listCount.Value == 0 || listBegin.Value == 0)
        {
            problem = string.Empty;
            return System.Array.Empty<string>();
        }

        var held = new List<string>(listCount.Value);
        // A single failure at any step refuses the whole list. A partial list is never returned,
        // because a missing trait could change a wound decision.
        for (int i = 0; i < listCount.Value; i++)
        {
            // List entries are 4-byte database indices, not the 8-byte pointers in the database
            // array.
            var index = memory.ReadInt32(listBegin.Value + (i * 4));
            if (index is null)
            {
                problem = $"trait {i} of {listCount.Value} could not be read, so the list is " +
                          "INCOMPLETE and cannot be used to decide a wound";
                return null;
            }

            // The value indexes the trait database's array directly, one pointer per entry.
            if (index.Value < 0 || index.Value >= databaseCount.Value)
            {
                problem = $"trait {i} of {listCount.Value} has index {index.Value}, which is outside the " +
                          $"database's {databaseCount.Value}, so the list is INCOMPLETE and cannot be used " +
                          "to decide a wound";
                return null;
            }

            // 8L keeps the offset arithmetic in long.
            var entry = memory.ReadInt64(array.Value + (index.Value * 8L));
            if (entry is null or 0)
            {
                problem = $"trait {i} of {listCount.Value} is at database slot {index.Value}, which is empty, " +
                          "so the list is INCOMPLETE and cannot be used to decide a wound";
                return null;
            }

            var key = Ck3String.Read(memory, entry.Value + fate.TraitKey);
            if (key is null)
            {
                problem = $"the key of trait {i} of {listCount.Value} could not be read, so the list is " +
                          "INCOMPLETE and cannot be used to decide a wound";
                return null;
            }

            // Keys follow the character's own list order, and repeats are kept.
            held.Add(key);
        }

        problem = string.Empty;
        return held;
    }

    /// <summary>
    /// Whether CK3 will let a trait be added to this character at all: a nonzero
    /// lock byte marks a template character, for which AddTrait and RemoveTrait
    /// return immediately.
    /// </summary>
    public static bool CanTakeATrait(
        ICk3Memory memory, long character, Ck3Layout layout, out string problem)
    {
        // An unreadable byte also returns false, so callers tell the two cases apart only by
        // problem.
        var locked = memory.Read(character + layout.CharacterTraitLocked, 1);
        if (locked is null)
        {
            problem = "whether CK3 accepts trait changes on them could not be read";
            return false;
        }

        if (locked[0] != 0)
        {
            problem = "CK3 has them marked as a template character, and both AddTrait and RemoveTrait " +
                      "return immediately for one";
            return false;
        }

        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Yields lazily, in the HashSet's enumeration order, which is not the order the keys were
    /// passed in.
    /// </summary>
    private static IEnumerable<string> Missing(
        IEnumerable<string> wanted, IReadOnlyDictionary<string, ulong> found)
    {
        foreach (var w in wanted)
        {
            if (!found.ContainsKey(w))
            {
                yield return w;
            }
        }
    }
}
