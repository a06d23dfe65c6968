namespace JalleDex.Core.Battlefield;

/// <summary>
/// What one whole second of the battle cost, on the battle's own clock - its frames summed, their
/// split between the AI and the rest, the garbage collections in it, the worst single frame, the
/// faces that fell and the reserves that joined, and the people and horses on the field when it ended.
/// </summary>
public sealed class FrameSecond
{
    /// <summary>Builds the summary of one whole second of battle time.</summary>
    /// <param name="clock">When it was, on the battle's own clock.</param>
    /// <param name="frames">The frames that were actually timed in it.</param>
    /// <param name="milliseconds">Their combined time.</param>
    /// <param name="worst">The single longest frame in it, and where its time went.</param>
    /// <param name="ai">The AI's share of the whole second, over every frame in it.</param>
    /// <param name="fell">The faces that fell in it.</param>
    /// <param name="joined">The reserves that took the field in it.</param>
    /// <param name="gen0">Garbage collections in it, generation 0.</param>
    /// <param name="gen1">Garbage collections in it, generation 1.</param>
    /// <param name="gen2">Garbage collections in it, generation 2 - the full one.</param>
    /// <param name="humans">The people on the field after the second has ended.</param>
    /// <param name="mounts">The horses on the field after the second has ended.</param>
    public FrameSecond(
        string clock,
        int frames,
        double milliseconds,
        FrameParts worst,
        double ai,
        int fell,
        int joined,
        int gen0,
        int gen1,
        int gen2,
        int humans,
        int mounts)
    {
        // A null clock becomes empty so the drop lines never format a null in the clock's place.
        Clock = clock ?? string.Empty;
        Frames = frames;
        Milliseconds = milliseconds;
        // A null worst frame becomes None, so IsDrop and Describe can read Worst.Frame without a
        // null check; it then reads zero.
        Worst = worst ?? FrameParts.None;
        // This is the AI's total over the second, not a per-frame figure. Describe sums it across
        // the run and divides by the frame count, the same way it treats Milliseconds. For
        // example, 30 frames over 1000 ms is 30 FPS, and 300 ms of AI among them averages 10 ms a
        // frame.
        Ai = ai;
        Fell = fell;
        Joined = joined;
        Gen0 = gen0;
        Gen1 = gen1;
        Gen2 = gen2;
        Humans = humans;
        Mounts = mounts;
    }

    /// <summary>When it was, on the battle's own clock.</summary>
    public string Clock { get; }

    /// <summary>The frames that were actually timed in it.</summary>
    public int Frames { get; }

    /// <summary>
    /// Their combined time. The second's <see cref="FramesPerSecond"/> is the quotient of the two,
    /// and <see cref="Ai"/> its AI part over the same span.
    /// </summary>
    public double Milliseconds { get; }

    /// <summary>The single longest frame in the second, and where its time went.</summary>
    public FrameParts Worst { get; }

    /// <summary>The AI's share of the second, over every frame in it.</summary>
    public double Ai { get; }

    /// <summary>The faces that fell in the second.</summary>
    public int Fell { get; }

    /// <summary>The reserves that took the field in the second.</summary>
    public int Joined { get; }

    /// <summary>Garbage collections in the second, generation 0.</summary>
    public int Gen0 { get; }

    /// <summary>Garbage collections in the second, generation 1.</summary>
    public int Gen1 { get; }

    /// <summary>Garbage collections in the second, generation 2 - the full one.</summary>
    public int Gen2 { get; }

    /// <summary>The people on the field after the second has ended.</summary>
    public int Humans { get; }

    /// <summary>The horses on the field after the second has ended.</summary>
    public int Mounts { get; }

    /// <summary>The second's frames per second - zero when no time was recorded.</summary>
    public double FramesPerSecond => Milliseconds > 0.0 ? Frames * 1000.0 / Milliseconds : 0.0;
}
