namespace JalleDex.Ck3;

/// <summary>
/// One character's readings at one instant — `Record`/`Realm` are pointers (0 = none),
/// `RecordHours` is the death record's own date.
/// </summary>
public readonly record struct Ck3DeathReading(long Record, long Realm, uint RecordHours)
{
    /// <summary>Dead when a death record is present; `Realm` is not a death signal.</summary>
    public bool Dead => Record != 0;

    /// <summary>The death record's date, as <see cref="Ck3CampaignDate.Describe"/> writes it.</summary>
    public string? RecordDate => Ck3CampaignDate.Describe(RecordHours);
}

/// <summary>
/// How to read whether the character at a given address is actually dead, rather than whether it
/// says so.
/// </summary>
public static class Ck3CharacterDeath
{
    /// <summary>
    /// Whether a change is the game's own bookkeeping or something worth looking into.
    /// </summary>
    public enum DeathSignal
    {
        /// <summary>A death record vanishing, moving or being rewritten, or the realm pointer
        /// being cleared or appearing.</summary>
        Noteworthy,

        /// <summary>The game writing down a death record where there was none.</summary>
        Bookkeeping,
    }

    public readonly record struct Change(string What, DeathSignal Signal)
    {
        /// <summary>
        /// Only a newly written death record counts as evidence.
        /// </summary>
        public bool IsEvidence => Signal == DeathSignal.Bookkeeping;

        public override string ToString() => What;
    }

    public static Ck3DeathReading? Read(ICk3Memory process, Ck3Layout layout, long character)
    {
        if (process == null || layout == null)
        {
            return null;
        }

        var recordPointer = process.ReadInt64(character + layout.CharacterDeathRecord);
        var realm = process.ReadInt64(character + layout.CharacterRealm);

        // Either pointer failing to read makes the whole reading null, never a reading that looks
        // alive.
        if (recordPointer == null || realm == null)
        {
            return null;
        }

        var recordHours = 0u;

        // A pointer outside the plausible range is not followed. RecordHours stays 0, which is
        // year -5000, so RecordDate is null.
        if (Plausible(recordPointer.Value))
        {
            var date = process.ReadInt32(recordPointer.Value + layout.DeathRecordDate);

            if (date == null)
            {
                return null;
            }

            // The cast keeps the bits, so a negative Int32 becomes a tick of at least
            // 2,147,483,648, which From rejects as past year 3000.
            recordHours = (uint)date.Value;
        }

        return new Ck3DeathReading(recordPointer.Value, realm.Value, recordHours);
    }

    public static IReadOnlyList<Change> Changes(Ck3DeathReading before, Ck3DeathReading after)
    {
        var changes = new List<Change>();
        var recorded = after.RecordDate is { } date ? $", dated {date}" : string.Empty;

        // At most one record change is reported: appearing, vanishing, moving, and a rewrite only
        // when the pointer stayed the same.
        if (before.Record == 0 && after.Record != 0)
        {
            changes.Add(new Change($"CK3 RECORDED THE DEATH — its own IsAlive now says dead{recorded}", DeathSignal.Bookkeeping));
        }
        else if (before.Record != 0 && after.Record == 0)
        {
            changes.Add(new Change($"the death record WENT AWAY (0x{before.Record:X} -> null) — CK3 counts them alive again", DeathSignal.Noteworthy));
        }
        else if (before.Record != after.Record)
        {
            changes.Add(new Change($"the death record MOVED (0x{before.Record:X} -> 0x{after.Record:X}){recorded}", DeathSignal.Noteworthy));
        }
        else if (before.RecordHours != after.RecordHours)
        {
            changes.Add(new Change($"the death record was REWRITTEN" + (after.RecordDate is { } d ? $", now dated {d}" : string.Empty), DeathSignal.Noteworthy));
        }

        // The realm is compared on its own and may add a second change. A switch between two
        // non-zero realms is not reported.
        if (before.Realm != 0 && after.Realm == 0)
        {
            changes.Add(new Change("the realm pointer was cleared", DeathSignal.Noteworthy));
        }
        else if (before.Realm == 0 && after.Realm != 0)
        {
            changes.Add(new Change($"a realm pointer APPEARED (0x{after.Realm:X})", DeathSignal.Noteworthy));
        }

        return changes;
    }

    /// <summary>
    /// Rules out null and the lowest 64 KiB (0x10000), as well as anything at or above
    /// 0x7FFFFFFFFFFF.
    /// </summary>
    static bool Plausible(long pointer) => pointer > 0x10000 && pointer < 0x7FFFFFFFFFFF;
}
