using JalleDex.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Finds the entry a regiment occupies among a combat side's entries.
///
/// A side base holds two counted vectors of entries: the levy one and the men-at-arms one. This
/// walks each up to its count, at the layout's <see cref="Ck3Layout.SideRegimentEntryStride"/>,
/// comparing the handle each entry holds, because a slot the side's count does not reach is not
/// one the battle sums.
/// </summary>
public static class Ck3CombatEntry
{
    // A count past this is not a plausible number of a side's regiments.
    public const int ImplausibleEntryCount = 4096;

    /// <summary>
    /// Levy is searched first, and men-at-arms only when levy has no match, so a handle present in
    /// both vectors is reported as levy. A read problem in levy does not stop the men-at-arms
    /// search.
    /// </summary>
    public static CombatEntrySearch Locate(ICk3Memory memory, Ck3Layout layout,
                                           long sideAddress, int handle)
    {
        if (memory == null) throw new ArgumentNullException(nameof(memory));
        if (layout == null) throw new ArgumentNullException(nameof(layout));

        var inLevy = SearchOne(memory, layout, sideAddress + layout.SideLevyEntryArray,
                               sideAddress + layout.SideLevyEntryCount, handle, "levy");
        // Men-at-arms was never read on this path, so its walked count is 0.
        if (inLevy.Found is { } lEntry)
            return new CombatEntrySearch(CombatEntryOutcome.Found, lEntry, InLevy: true,
                                         inLevy.Walked, 0);

        var inMenAtArms = SearchOne(memory, layout, sideAddress + layout.SideRegimentArray,
                                    sideAddress + layout.SideRegimentCount, handle, "men-at-arms");
        if (inMenAtArms.Found is { } mEntry)
            return new CombatEntrySearch(CombatEntryOutcome.Found, mEntry, InLevy: false,
                                         inLevy.Walked, inMenAtArms.Walked);

        // Any read problem turns "not found" into Unavailable, because an unread entry could have
        // been the one. When both vectors have a problem, the levy one is the one reported.
        var problem = inLevy.Problem ?? inMenAtArms.Problem;
        return new CombatEntrySearch(
            problem is null ? CombatEntryOutcome.NoneFound : CombatEntryOutcome.Unavailable,
            0, InLevy: false, inLevy.Walked, inMenAtArms.Walked, problem);
    }

    /// <summary>
    /// Whether an entry address the search reported is still one of the side's entries NOW.
    ///
    /// <see cref="Locate"/> reads the array pointer, then the count, then the handles — separate
    /// reads, and CK3 writes this side while it does. A snapshot against a vector CK3 has since
    /// reallocated must refuse, not barge ahead.
    /// </summary>
    /// <remarks>
    /// The entry has to lie inside one of the vectors as they are now: within its current count, on
    /// a whole stride. A reallocated vector's old block may still be readable, so lying inside an
    /// old range is not enough.
    /// </remarks>
    /// <returns>
    /// <c>null</c> when the entry is one of the side's CURRENT entries; otherwise a human-stated
    /// reason saying why not.
    /// </returns>
    public static string? OwnershipProblem(ICk3Memory memory, Ck3Layout layout,
                                           long sideAddress, long entry)
    {
        if (memory == null) throw new ArgumentNullException(nameof(memory));
        if (layout == null) throw new ArgumentNullException(nameof(layout));

        var probs = new List<string>();
        // Pointer and count are read again here rather than taken from the search, since checking
        // against the search's own values would let a reallocated vector pass.
        foreach (var (fieldArray, fieldCount, which) in new[]
        {
            (layout.SideLevyEntryArray, layout.SideLevyEntryCount, "levy"),
            (layout.SideRegimentArray, layout.SideRegimentCount, "men-at-arms"),
        })
        {
            var arrayVal = memory.ReadInt64(sideAddress + fieldArray);
            var countVal = memory.ReadInt32(sideAddress + fieldCount);
            // An unreadable vector is noted but the other is still checked; a match in the other
            // still returns null.
            if (arrayVal is null || countVal is null) { probs.Add($"the {which} vector could not be re-read"); continue; }
            // An empty vector, an implausible count or a null array can hold no current entry, so
            // it is skipped without counting as a problem.
            if (countVal.Value <= 0 || countVal.Value > ImplausibleEntryCount || arrayVal.Value == 0)
                continue;

            // With count 3 and stride 0x20, byteLength is 0x60. array+0x40 passes; array+0x48
            // fails the stride test; array+0x60 lies past the end.
            var byteLength = (long)countVal.Value * layout.SideRegimentEntryStride;
            var offset = entry - arrayVal.Value;
            if (offset >= 0 && offset < byteLength && offset % layout.SideRegimentEntryStride == 0)
                return null; // still one of this side's entries
        }

        // Only an unreadable vector leaves the answer open; otherwise the entry is definitely not
        // a current one.
        if (probs.Count > 0)
            return $"whether side entry 0x{entry:X} is still in one of the side's vectors " +
                   $"could not be established: {string.Join("; ", probs)}";
        return $"side entry 0x{entry:X} is not in either of the side's CURRENT entry vectors — " +
               "CK3 has reallocated them since the plan was verified, and the old block is still " +
               "readable, so writing there would change nothing CK3 sums";
    }

    private static OneVector SearchOne(ICk3Memory memory, Ck3Layout layout,
                                       long arrayField, long countField, int handle, string which)
    {
        var arrayAddr = memory.ReadInt64(arrayField);
        if (arrayAddr is null)
            return new OneVector(null, 0, $"the {which} entry array could not be read");
        var count = memory.ReadInt32(countField);
        if (count is null)
            return new OneVector(null, 0, $"the {which} entry count could not be read");
        // No "silent cap" either direction: do not search a count that is not a count.
        if (count.Value < 0)
            return new OneVector(null, 0, $"the {which} entry count read as {count.Value}, which is not a count");
        // Refused rather than clamped, so a misread count can never come back as a found or
        // not-found answer.
        if (count.Value > ImplausibleEntryCount)
            return new OneVector(null, 0,
                $"the {which} entry count read as {count.Value}, past the {ImplausibleEntryCount} " +
                             "a side can plausibly hold — that is not a vector we are pointing at");
        // Zero is checked before the pointer, so an empty vector with a null array is a valid
        // empty vector, not a problem.
        if (count.Value == 0)
            return new OneVector(null, 0, null);
        if (arrayAddr.Value == 0)
            return new OneVector(null, 0,
                $"the {which} vector claims {count.Value} entries but its array pointer is null");

        // The first matching slot wins; a later slot with the same handle is never seen.
        for (var i = 0; i < count.Value; i++)
        {
            var address = arrayAddr.Value + (long)i * layout.SideRegimentEntryStride;
            var slot = memory.ReadInt32(address + layout.SideRegimentEntryHandle);
            // Walked is i here: only the entries before the unreadable one were read.
            if (slot is null)
                return new OneVector(null, i,
                    $"the {which} vector's entry {i} of {count.Value} could not be read, so " +
                                     "the rest of it was never looked at");
            // Walked includes the matching entry itself, hence i + 1.
            if (slot.Value == handle)
                return new OneVector(address, i + 1, null);
        }

        return new OneVector(null, count.Value, null);
    }

    /// <summary>
    /// The regiments each of a side's entry vectors holds, so a regiment's handle can be classed
    /// as levy or men-at-arms by the vector it was found in.
    /// </summary>
    public sealed class SideRegimentSplit
    {
        private readonly HashSet<int> _levies;
        private readonly HashSet<int> _menAtArms;

        /// <summary>
        /// Private: only Of builds one, so Problem always matches how far the reads got.
        /// </summary>
        private SideRegimentSplit(HashSet<int> levies, HashSet<int> menAtArms, string? problem)
        {
            _levies = levies;
            _menAtArms = menAtArms;
            Problem = problem;
        }

        /// <summary>Why the split could not be read, in a form that can stand on its own.</summary>
        public string? Problem { get; }

        /// <summary>
        /// When this is false the sets may still hold a partial read, so counts and IsLevy are not
        /// reliable.
        /// </summary>
        public bool IsUsable => Problem is null;

        public int LevyEntries => _levies.Count;
        public int MenAtArmsEntries => _menAtArms.Count;

        /// <summary><c>true</c> for levy, <c>false</c> for men-at-arms, <c>null</c> if neither vector has it.</summary>
        public bool? IsLevy(int handle)
        {
            // A handle in both vectors classes as levy, the same as Locate.
            if (_levies.Contains(handle)) return true;
            if (_menAtArms.Contains(handle)) return false;
            return null;
        }

        public static SideRegimentSplit Of(ICk3Memory memory, Ck3Layout layout, long sideAddress)
        {
            if (memory == null) throw new ArgumentNullException(nameof(memory));
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            var levies = ReadOne(memory, layout, sideAddress + layout.SideLevyEntryArray,
                                 sideAddress + layout.SideLevyEntryCount, "levy", out var lp);
            var menAtArms = ReadOne(memory, layout, sideAddress + layout.SideRegimentArray,
                                    sideAddress + layout.SideRegimentCount, "men-at-arms", out var mp);
            // Both vectors are read even when the first fails; the levy problem is the one
            // reported.
            return new SideRegimentSplit(levies, menAtArms, lp ?? mp);
        }

        private static HashSet<int> ReadOne(ICk3Memory memory, Ck3Layout layout,
                                            long arrayField, long countField, string which, out string? problem)
        {
            var found = new HashSet<int>();
            var arrayAddr = memory.ReadInt64(arrayField);
            if (arrayAddr is null) { problem = $"the {which} entry array could not be read"; return found; }
            var count = memory.ReadInt32(countField);
            if (count is null) { problem = $"the {which} entry count could not be read"; return found; }
            // Same range as SearchOne, 0..ImplausibleEntryCount, with the two refusals folded into
            // one message.
            if (count.Value < 0 || count.Value > ImplausibleEntryCount)
            {
                problem = $"the {which} entry count read as {count.Value}, which is not a count " +
                          $"of a side's regiments (0..{ImplausibleEntryCount})";
                return found;
            }
            if (count.Value == 0) { problem = null; return found; }
            if (arrayAddr.Value == 0)
            {
                problem = $"the {which} vector claims {count.Value} entries but its array pointer is null";
                return found;
            }

            for (var i = 0; i < count.Value; i++)
            {
                var address = arrayAddr.Value + (long)i * layout.SideRegimentEntryStride;
                var slot = memory.ReadInt32(address + layout.SideRegimentEntryHandle);
                if (slot is null)
                {
                    // A partial list is not a partial answer, so it is reported as a problem.
                    problem = $"the {which} vector's entry {i} of {count.Value} could not be " +
                              "read, so the rest of it was never looked at";
                    return found;
                }
                // Duplicate handles collapse, so LevyEntries and MenAtArmsEntries count distinct
                // handles, which can be fewer than the vector's count.
                found.Add(slot.Value);
            }
            problem = null;
            return found;
        }
    }

    /// <summary>The result of walking one entry vector: the entry found, how many were walked, and why not.</summary>
    private readonly record struct OneVector(long? Found, int Walked, string? Problem);
}
