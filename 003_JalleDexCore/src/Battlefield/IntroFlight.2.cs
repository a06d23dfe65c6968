using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>The opening camera flight: keys, the held captions, and the land floor.</summary>
public sealed record IntroFlight(IReadOnlyList<IntroKey> Keys, IReadOnlyList<IntroCaption> Captions)
{
    // Segment durations and transition lengths, in seconds.
    public const double FadeIn = 3.5, LoopIn = 1.6, LoopOut = 0.6, DipOut = 0.4, DipBlack = 0.12, DipIn = 0.5;

    /// <summary>The camera's land floor height.</summary>
    public double Floor { get; init; } = 2.0;

    /// <summary>Total length — the last key's time.</summary>
    public double Duration => Keys[Keys.Count - 1].Time;

    /// <summary>Hard-cut seams of the flight, for a player's eyes.</summary>
    public IReadOnlyList<double> Cuts => Keys.Where(k => k.Cut).Select(k => k.Time).ToList();

    /// <summary>The camera shots, in order (the renderer's shot ids).</summary>
    public IReadOnlyList<string> Shots => Keys.Select(k => k.Shot).Distinct().ToList();
}
