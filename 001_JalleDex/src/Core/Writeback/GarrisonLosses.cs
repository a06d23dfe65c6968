namespace JalleDex.Core.Writeback;

/// <summary>
/// What Bannerlord's dead cost the holding that was being defended.
///
/// <para>
/// A siege falls when its progress meets the progress it requires, and that requirement
/// shrinks as the garrison shrinks. Writing the full loss down could therefore hand the
/// holding over as the result of an assault that was beaten back.
/// </para>
///
/// <para>
/// So the correction is a <b>floor, not an amount</b>. The garrison is written down no
/// further than the deaths call for, and no further than keeps the siege standing.
/// </para>
/// </summary>
public static class GarrisonLosses
{
    // Progress is a fixed point with five decimal places.
    const long FixedPoint = 100_000L;

    /// <summary>
    /// What a surviving garrison takes to hold out, in the same fixed point the progress
    /// is reported in.
    ///
    /// <para>
    /// The garrison's share of its maximum, capped at one, scales the fort-level bonus
    /// added to the base morale. The share is multiplied before it is divided, so integer
    /// arithmetic does not truncate the fraction to nothing.
    /// </para>
    /// </summary>
    public static long RequiredProgress(
        long baseMorale, long moralePerFortLevel, int fortLevel,
        int garrison, int garrisonMax)
    {
        // No garrison, or no known maximum, leaves just the base; this also keeps the division
        // below off zero.
        if (garrison <= 0 || garrisonMax <= 0)
            return baseMorale;

        // garrison / garrisonMax in fixed point: 500 of 1,000 gives 5e12 / 1e8 = 50,000, that is
        // 0.50.
        var share = Math.Min(
            garrison * 10_000_000_000L / (garrisonMax * FixedPoint),
            FixedPoint);

        // With share 50,000, fort level 3 and 100,000 per level: 50,000 × 300,000 / 100,000 =
        // 150,000, the base plus 1.50.
        return baseMorale + share * (fortLevel * moralePerFortLevel) / FixedPoint;
    }

    public static Plan For(
        int  before, int dead, int garrisonMax,
        int  fortLevel, long baseMorale, long moralePerFortLevel,
        long progress)
    {
        var required = RequiredProgress(baseMorale, moralePerFortLevel, fortLevel, before, garrisonMax);

        // Dead is clamped to 0 in the plan; After equals Before, so nothing is written.
        if (dead <= 0 || before <= 1)
            return new Plan(before, Math.Max(0, dead), before, false, required, required,
                dead <= 0 ? "the garrison lost nobody, so it is not written" : $"the garrison holds {before:N0}, and it is never written below 1");

        // A siege whose progress already meets what it requires falls whatever the garrison
        // reads, so writing one down would change nothing and say that it had.
        if (required <= progress)
            return new Plan(before, dead, before, false, required, required,
                $"the siege already stands at {Shown(progress)}, its maximum of {Shown(required)}, so " +
                "CK3 takes the holding by its own rule and sets the garrison itself; it is not written");

        // What the deaths alone leave, never below 1.
        var bannerlord = Math.Max(1, before - dead);

        // The smallest garrison whose required progress still exceeds the progress the
        // siege has made.
        var lo = 1;
        var hi = before;

        // Here the full garrison's requirement exceeds progress, so the answer lies between 1 and
        // before. The search relies on required progress not falling as the garrison grows.
        while (lo < hi)
        {
            var mid = lo + (hi - lo) / 2;

            if (RequiredProgress(baseMorale, moralePerFortLevel, fortLevel, mid, garrisonMax) > progress)
                hi = mid;
            else
                lo = mid + 1;
        }

        // The larger of the two, never above before. If the floor is before itself, After equals
        // Before and Writes is false.
        var after  = Math.Max(bannerlord, lo);
        var capped = after > bannerlord;

        // Since after is at least the floor, this exceeds progress as long as the requirement does
        // not fall with a larger garrison.
        var need = RequiredProgress(baseMorale, moralePerFortLevel, fortLevel, after, garrisonMax);

        var said = capped
            ? $"the garrison lost {dead:N0} of {before:N0}; it is written down to {after:N0}, not {bannerlord:N0}, so the siege still needs " +
            $"{Shown(need)} (it was {Shown(required)}) and stands at {Shown(progress)}: a beaten-back assault never hands the holding over by itself"
            : $"the garrison lost {dead:N0} of {before:N0} and is written down to {after:N0}; the siege now " +
            $"needs {Shown(need)} to fall (it was {Shown(required)}) and stands at {Shown(progress)}";

        return new Plan(before, dead, after, capped, required, need, said);
    }

    /// <summary>
    /// The invariant culture keeps the decimal point a '.'; 150,000 shows as "1.50".
    /// </summary>
    static string Shown(long fixedPoint)
        => (fixedPoint / (double)FixedPoint).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

    public sealed record Plan(
        int    Before,
        int    Dead,
        int    After,
        bool   Capped,
        long   RequiredBefore,
        long   RequiredAfter,
        string Said)
    {
        /// <summary>False whenever the siege and garrison should stand as they are.</summary>
        public bool Writes => After != Before;
    }
}
