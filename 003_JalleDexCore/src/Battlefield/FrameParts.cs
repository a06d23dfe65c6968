namespace JalleDex.Core.Battlefield;

/// <summary>
/// What one game <b>frame</b> cost, and how much of it was spent in the <b>AI</b>. <c>Rest</c> is
/// what is left of the frame beyond the AI's part.
/// </summary>
public sealed class FrameParts
{
    /// <summary>Builds the parts of one frame.</summary>
    /// <param name="frame">The frame's own cost, in milliseconds.</param>
    /// <param name="ai">The AI's part of that frame, in milliseconds.</param>
    /// <param name="collections">Garbage collections .NET ran inside the frame.</param>
    /// <param name="fullCollections">Of those, the ones that went as high as generation 2 - a full one.</param>
    public FrameParts(double frame, double ai, int collections, int fullCollections)
    {
        // Nothing here checks that the AI part fits inside the frame.
        Frame = frame;
        // An AI figure above the frame is kept as given; only Rest clamps, to zero.
        Ai = ai;
        Collections = collections;
        FullCollections = fullCollections;
    }

    /// <summary>The frame's own cost, in milliseconds.</summary>
    public double Frame { get; }

    /// <summary>The AI's part of the frame, in milliseconds.</summary>
    public double Ai { get; }

    /// <summary>What the frame costs that is no longer the AI's - the rest of it, never less than nothing.</summary>
    public double Rest => System.Math.Max(0.0, Frame - Ai);

    /// <summary>Garbage collections .NET ran inside the frame.</summary>
    public int Collections { get; }

    /// <summary>The ones that went as high as generation 2 - a full collection.</summary>
    public int FullCollections { get; }

    /// <summary>A frame that was not timed at all - every part zero.</summary>
    public static readonly FrameParts None = new(0.0, 0.0, 0, 0);
}
