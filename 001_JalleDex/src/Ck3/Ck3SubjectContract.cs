namespace JalleDex.Ck3;

/// <summary>The memory test for whether a ruler owes anyone service.</summary>
/// <remarks>
/// A liege comes off two links: the character's realm, and the liege link reached through it. The record
/// found there is the subject contract — id -1 when there is none.
/// </remarks>
public static class Ck3SubjectContract
{
    /// <summary>The tag a valid contract carries.</summary>
    public const int ValidTag = 1398948719;

    /// <summary>
    /// Whether the record at <paramref name="contract"/> is a valid contract, or null when it is not
    /// readable.
    /// </summary>
    public static bool? IsValid(ICk3Memory memory, Ck3Layout layout, long contract)
    {
        // An unreadable id makes the answer unknown, not invalid.
        if (memory.ReadInt32(contract + layout.SubjectContractId) is not int id) return null;

        // Id -1 is the test made before anything else.
        if (id == -1) return false;
        // A negative tag offset means this layout has no tag to check. Any id other than -1 then
        // counts as valid.
        if (layout.SubjectContractTag < 0) return true;
        if (memory.ReadInt32(contract + layout.SubjectContractTag) is not int tag) return null;
        return tag == ValidTag;
    }

    /// <summary>
    /// Whether the character owes service to no one, or null when the probe cannot be made, which is never
    /// a reason to count one.
    /// </summary>
    /// <remarks>
    /// A character with no realm is not counted as independent; a realm whose liege link holds no valid
    /// contract is.
    /// </remarks>
    public static bool? IsIndependentRuler(ICk3Memory memory, Ck3Layout layout, long character)
    {
        if (memory.ReadInt64(character + layout.CharacterRealm) is not long realm) return null;
        // A zero realm is a readable fact, not a failed probe, so it answers false rather than
        // null.
        if (realm == 0) return false;
        if (!Plausible(realm)) return null;
        if (memory.ReadInt64(realm + layout.RealmLiegeLink) is not long owner) return null;
        if (!Plausible(owner)) return null;
        // An unreadable contract stays null. Otherwise, independence is the contract being
        // invalid.
        return IsValid(memory, layout, owner) is bool valid ? !valid : null;
    }

    /// <summary>
    /// These are the same bounds Ck3String applies to heap pointers.
    /// </summary>
    static bool Plausible(long pointer) => pointer is > 0x10000 and < 0x7FFFFFFFFFFF;
}
