namespace JalleDex.Core.Ck3;

/// <summary>A colour from the GPU constant buffer of a drawn emblem or
/// pattern, one byte per component.</summary>
public readonly record struct LiveColor(byte R, byte G, byte B)
{
    /// <summary>Unpack from the buffer's int: red high, blue low, the fourth
    /// byte ignored.</summary>
    public static LiveColor FromPackedArgb(uint packed) => new(
        (byte)((packed >> 16) & 0xFF),
        (byte)((packed >> 8) & 0xFF),
        (byte)(packed & 0xFF));
}
