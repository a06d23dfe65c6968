namespace JalleDex.Core.Battlefield;

/// <summary>
/// The visual flags an agent's body is drawn with at a distance.
/// </summary>
public static class DistantVisualFlags
{
    /// <summary>The level-of-detail bits, 0x10–0x80.</summary>
    public const uint LodMask = 0x10 | 0x20 | 0x40 | 0x80;

    /// <summary>The occlusion bit.</summary>
    public const uint NoOcclusionCulling = 0x200;

    /// <summary>
    /// Clears <see cref="NoOcclusionCulling"/>, and sets 0x10 and 0x80 when none
    /// of the <see cref="LodMask"/> bits is set.
    /// </summary>
    public static uint Apply(uint original)
    {
        uint kept = original & ~NoOcclusionCulling;

        // Level-of-detail bits already set are kept; 0x10 and 0x80 are only a fallback. For
        // example, 0x201 becomes 0x91 and 0x220 becomes 0x20.
        if ((original & LodMask) == 0)
        {
            kept |= 0x10 | 0x80;
        }

        return kept;
    }

    /// <summary>
    /// Puts the original <see cref="LodMask"/> bits and the original
    /// <see cref="NoOcclusionCulling"/> bit back, each only where the current
    /// value still holds what was applied.
    /// </summary>
    /// <returns>
    /// The value with those bits restored, which makes this idempotent.
    /// </returns>
    public static uint Restore(uint current, uint original, uint applied)
    {
        // A group that no longer matches what Apply set has been changed since and is left alone.
        // With original 0x200 and applied 0x90, a current 0x90 goes back to 0x200.
        if ((current & LodMask) == (applied & LodMask))
        {
            current = (current & ~LodMask) | (original & LodMask);
        }

        if ((current & NoOcclusionCulling) == (applied & NoOcclusionCulling))
        {
            current = (current & ~NoOcclusionCulling) | (original & NoOcclusionCulling);
        }

        return current;
    }
}
