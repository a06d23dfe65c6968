namespace JalleDex.Ck3;

/// <summary>
/// Whether a handle pulled out of the memory dump is still the object the plan was
/// made of.
///
/// A regiment is identified by its handle and found by scanning, so between the read and
/// the write the game can have killed it - taking it out of the table and out of the heap
/// - and recruited a different one into the freed slot. Without this check the plan's
/// loss, worked out from the dead regiment's men, is subtracted from a different unit.
///
/// Pure, so that the refusal and the message are tested rather than just reasoned about.
/// </summary>
public static class RegimentIdentity
{
    /// <returns>null when the handle still names the same object, otherwise the reason to
    /// refuse the write.</returns>
    public static string? Check(
        int handle,
        long expectedVtable,
        long actualVtable,
        int actualId,
        int expectedMax,
        int actualMax,
        int expectedBefore,
        int actualBefore)
    {
        // With an expected vtable of zero the class check is skipped and only id, maximum and men
        // decide.
        if (expectedVtable != 0 && actualVtable != expectedVtable)
        {
            return $"REFUSED: regiment {handle} is not the object it was - its class changed " +
                $"from 0x{expectedVtable:X} to 0x{actualVtable:X}, so the slot has been " +
                "reused and this write would land on somebody else's men";
        }

        // The object's own id field must equal the full handle, not just its slot bits.
        if (actualId != handle)
        {
            return $"REFUSED: the object at this address is now regiment {actualId}, not {handle}";
        }

        if (actualMax != expectedMax)
        {
            return $"REFUSED: regiment {handle} had a maximum of {expectedMax:N0} and now has {actualMax:N0}";
        }

        // Identity is checked before men, so a reused slot is reported as such rather than as a
        // changed count.
        if (actualBefore != expectedBefore)
        {
            return $"REFUSED: regiment {handle} held {expectedBefore:N0} when the battle was " +
                $"planned and holds {actualBefore:N0} now - the losses were worked out " +
                "against a battle that has moved on";
        }

        return null;
    }
}
