using System.Linq;
using System.Runtime.CompilerServices;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Turns the battle's sampled frame times into one-second summaries: every <see cref="FrameSecond"/>
/// holds one whole second of the battle's own clock, judged by that clock rather than the wall one.
/// </summary>
public sealed class FrameSecondTally
{
    private string _clock = string.Empty;
    private int _frames;
    private FrameParts _worst = FrameParts.None;
    private int _fell;
    private int _joined;
    private int _gen0;
    private int _gen1;
    private int _gen2;
    private double _milliseconds;
    private double _ai;

    /// <summary>Whether this second has begun being measured.</summary>
    public bool Begun { get; private set; }

    /// <summary>The battle's own clock when this second began.</summary>
    public long Started { get; private set; }

    /// <summary>Begins this second at the battle's own clock <paramref name="now"/>.</summary>
    /// <param name="now">The time the battle's clock has reached.</param>
    /// <param name="clock">When this is, on the battle's own clock.</param>
    public void Begin(long now, string clock)
    {
        Begun = true;
        // The next second is timed from whatever now the caller passes here, not from Started plus
        // one second, so any lateness in calling Begin is not made up.
        Started = now;
        _clock = clock ?? string.Empty;
        // Begin clears every tally, so one tally object can be reused second after second without
        // carrying counts over.
        _frames = _fell = _joined = _gen0 = _gen1 = _gen2 = 0;
        _milliseconds = _ai = 0.0;
        _worst = FrameParts.None;
    }

    /// <summary>One frame timed in this second - its own cost and its AI part.</summary>
    /// <param name="frame">The frame.</param>
    public void Frame(FrameParts frame)
    {
        // Null and non-positive frames are dropped whole: they count neither as frames nor toward
        // the AI total.
        if (frame is null || frame.Frame <= 0.0)
        {
            return;
        }

        _frames++;
        _milliseconds += frame.Frame;
        _ai += frame.Ai;
        // Strictly greater, so of two equally long frames the first one seen stays the worst.
        if (frame.Frame > _worst.Frame)
        {
            _worst = frame;
        }
    }

    /// <summary>A face fell in this second.</summary>
    public void Fell() => _fell++;

    /// <summary>A reserve joined in this second.</summary>
    public void Joined() => _joined++;

    /// <summary>Garbage collections that fell inside the frames of this second.</summary>
    /// <param name="gen0">Generation 0 of them.</param>
    /// <param name="gen1">Generation 1 of them.</param>
    /// <param name="gen2">Generation 2 of them - the full one.</param>
    public void Collected(int gen0, int gen1, int gen2)
    {
        // Negative counts add nothing rather than subtracting from the second's total.
        _gen0 += System.Math.Max(0, gen0);
        _gen1 += System.Math.Max(0, gen1);
        _gen2 += System.Math.Max(0, gen2);
    }

    /// <summary>Whether a whole second has gone by since this one began - false before it has begun.</summary>
    /// <param name="now">The battle's own clock now.</param>
    /// <param name="frequency">One second on that clock.</param>
    public bool IsDue(long now, long frequency) => Begun && now - Started >= frequency;

    /// <summary>The summary of this second - the frames it held, the worst of them and the AI's part.</summary>
    /// <param name="humans">The people on the field as the second ends.</param>
    /// <param name="mounts">The horses on the field as the second ends.</param>
    public FrameSecond Close(int humans, int mounts) => new(
        _clock,
        _frames,
        _milliseconds,
        _worst,
        _ai,
        _fell,
        _joined,
        _gen0,
        _gen1,
        _gen2,
        humans,
        mounts);
}
