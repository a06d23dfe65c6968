namespace JalleDex.Orchestration;

/// <summary>
/// A Bannerlord sigil primitive colour: 0-255 per channel.
/// </summary>
public readonly record struct BannerlordRgb(byte Red, byte Green, byte Blue);
