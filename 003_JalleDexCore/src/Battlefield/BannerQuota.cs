using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// What each commander carries into the battle, how many of them, and how many are still
/// to be made for.
/// </summary>
public sealed class BannerQuota
{
    /// <summary>
    /// Bannermen plans keyed by character id, compared exactly. A character holds one plan, and a
    /// later Plan call replaces it along with its claimed counts.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Entry> _byCharacter =
        new(System.StringComparer.Ordinal);
    /// <summary>
    /// Standard plans keyed separately from bannermen, so one character can be owed both. Claim
    /// hands out the standard first.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Entry> _standards =
        new(System.StringComparer.Ordinal);

    /// <summary>Banners planned, all kinds, all regiments</summary>
    public int Planned =>
        _byCharacter.Values
            .Concat(_standards.Values)
            .Sum(e => e.Planned);

    /// <summary>Banners made for a real commander this battle, all kinds, all regiments</summary>
    public int Claimed =>
        _byCharacter.Values
            .Concat(_standards.Values)
            .Sum(e => e.Planned - e.Left);

    /// <summary>
    /// Asks for the regiment's own standard, one, carried by the given character.
    /// </summary>
    public void PlanStandard(
        string characterId,
        string regimentId,
        string itemId,
        string realm,
        int? standsIn)
    {
        // The character id is needed because plans are looked up by it.
        if (string.IsNullOrEmpty(characterId))
        {
            throw new System.ArgumentException(
                "a standard is planned for a regiment's character", nameof(characterId));
        }
        // A realm is required because IsStandard is true only when StandardOf is set.
        if (string.IsNullOrEmpty(realm))
        {
            throw new System.ArgumentException(
                "a main standard is some realm's", nameof(realm));
        }

        // Replanning overwrites the entry and resets it to one standard left, even if the earlier
        // one was already claimed.
        _standards[characterId] = new Entry(
            new Assignment(regimentId, itemId, realm, standsIn), 1);
    }

    /// <summary>
    /// Asks for the bannermen the character is to carry when summoned. The arms, when
    /// given, are handed out in turn; with more than one group the bannermen are shared
    /// over the groups, at least one each.
    /// </summary>
    public void Plan(
        string characterId,
        string regimentId,
        string itemId,
        int count,
        System.Collections.Generic.IReadOnlyList<string> arms = null,
        System.Collections.Generic.IReadOnlyList<int> groups = null)
    {
        if (string.IsNullOrEmpty(characterId))
        {
            throw new System.ArgumentException(
                "bannermen are planned for a regiment's character", nameof(characterId));
        }
        // A count of zero or below drops the character's bannermen plan rather than keeping an
        // empty one.
        if (count < 1)
        {
            _byCharacter.Remove(characterId);
            return;
        }

        // A single group counts as no groups. The list is copied, so later changes to the caller's
        // list do not reach the plan.
        var groupList = groups != null && groups.Count > 1 ? groups.ToList() : null;
        // With groups, the planned count is raised so every group gets at least one. For example,
        // a count of 2 over 3 groups plans 3.
        _byCharacter[characterId] = new Entry(
            new Assignment(regimentId, itemId),
            groupList == null ? count : System.Math.Max(count, groupList.Count),
            arms,
            groupList);
    }

    /// <summary>
    /// The standard this character carries, while one was planned for it and while any
    /// is left to carry.
    /// </summary>
    public Assignment NextStandard(string characterId)
    {
        // Null is checked first because a dictionary lookup with a null key throws.
        return characterId != null
               && _standards.TryGetValue(characterId, out var entry)
               && entry.Left > 0
            ? entry.Assignment
            : null;
    }

    /// <summary>
    /// Whether the character would get a banner or a standard right now, for the given
    /// group when one is named.
    /// </summary>
    public bool WouldClaim(string characterId, int? group = null)
    {
        if (characterId == null)
        {
            return false;
        }

        // The standard is checked before bannermen, in the same order Claim hands them out.
        if (_standards.TryGetValue(characterId, out var standard) && standard.Left > 0)
        {
            return true;
        }

        if (!_byCharacter.TryGetValue(characterId, out var entry) || entry.Left == 0)
        {
            return false;
        }

        var groups = entry.Groups;
        if (groups == null)
        {
            return true;
        }

        // An unnamed group, or one not in the plan, answers for any group with some left. This
        // matches Claim's fallback.
        var leftIn = entry.LeftIn;
        var slot = group.HasValue ? groups.IndexOf(group.Value) : -1;
        return slot < 0 ? leftIn.Any(left => left > 0) : leftIn[slot] > 0;
    }

    /// <summary>
    /// Hands out the next banner or standard owed to the character, or nothing once none
    /// are. A standard is asked first.
    /// </summary>
    public Assignment Claim(string characterId, int? group = null)
    {
        if (characterId == null)
        {
            return null;
        }

        // A standard is planned as one, so Left goes from 1 to 0 and a second call falls through
        // to bannermen.
        if (_standards.TryGetValue(characterId, out var standard) && standard.Left > 0)
        {
            standard.Left--;
            return standard.Assignment;
        }

        if (!_byCharacter.TryGetValue(characterId, out var entry) || entry.Left == 0)
        {
            return null;
        }

        int index;
        var groups = entry.Groups;
        if (groups != null)
        {
            var leftIn = entry.LeftIn;
            var takenIn = entry.TakenIn;
            var slot = group.HasValue ? groups.IndexOf(group.Value) : -1;
            if (slot < 0)
            {
                // No group named, or one not planned: the group with the most left.
                slot = Enumerable.Range(0, groups.Count)
                    .Where(g => leftIn[g] > 0)
                    .OrderByDescending(g => leftIn[g])
                    .ThenBy(g => g)
                    .DefaultIfEmpty(-1)
                    .First();
            }
            // Reached when every group is spent, or when the named group is spent. A named group
            // that is spent gives nothing, even if other groups still have some left.
            if (slot < 0 || leftIn[slot] == 0)
            {
                return null;
            }

            // Arms are dealt across groups in turn. With 3 groups, the second bearer of group 1
            // gets index 1 + 3 × 1 = 4.
            index = slot + groups.Count * takenIn[slot];
            takenIn[slot]++;
            leftIn[slot]--;
            entry.Left--;
        }
        else
        {
            // Without groups, the index is how many were already handed out, so arms go 0, 1, 2 in
            // claim order.
            index = entry.Planned - entry.Left;
            entry.Left--;
        }

        // The bearer holds the next of the arms in turn; once they are spent, or where
        // none is given, he keeps the plain assignment.
        var arms = entry.Arms;
        // An index past the list, or a null entry, leaves that bearer with the plain assignment.
        if (arms == null || index >= arms.Count || arms[index] == null)
        {
            return entry.Assignment;
        }

        // StandardOf is left null here, so an armed bannerman never counts as a standard.
        return new Assignment(
            entry.Assignment.RegimentId, entry.Assignment.ItemId, null, null, arms[index]);
    }

    /// <summary>
    /// What a character is owed: a bannerman's banner, or a realm's standard.
    /// </summary>
    public sealed class Assignment(
        string regimentId, string itemId, string standardOf = null, int? standsIn = null,
        string armsOf = null)
    {
        public string RegimentId { get; } = regimentId;
        public string ItemId { get; } = itemId;

        /// <summary>
        /// The realm whose standard this character carries, or nothing for a bannerman.
        /// </summary>
        public string StandardOf { get; } = standardOf;
        public int? StandsIn { get; } = standsIn;

        /// <summary>
        /// The arms handed to this bannerman in turn, or nothing where none were given.
        /// </summary>
        public string ArmsOf { get; } = armsOf;
        public bool IsStandard => StandardOf != null;
    }

    /// <summary>
    /// Left counts down from Planned. Claimed sums Planned minus Left over all entries.
    /// </summary>
    private sealed class Entry(Assignment assignment, int planned,
        System.Collections.Generic.IReadOnlyList<string> arms = null,
        System.Collections.Generic.List<int> groups = null)
    {
        public Assignment Assignment { get; } = assignment;
        public int Planned { get; } = planned;
        public int Left { get; set; } = planned;
        public System.Collections.Generic.IReadOnlyList<string> Arms { get; } = arms;
        public System.Collections.Generic.List<int> Groups { get; } = groups;
        /// <summary>
        /// Per-group amounts still to hand out, indexed in the same order as Groups.
        /// </summary>
        public int[] LeftIn { get; } =
            groups == null ? null : LevyGroups.Shares(planned, groups.Count).ToArray();
        /// <summary>
        /// Per-group claims made so far. Claim uses these to pick each bearer's arms index.
        /// </summary>
        public int[] TakenIn { get; } = groups == null ? null : new int[groups.Count];
    }
}
