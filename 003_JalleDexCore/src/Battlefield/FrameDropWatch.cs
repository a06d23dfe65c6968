using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Watches the battle's seconds for a <b>frame drop</b> - a run of seconds that ran under
/// <see cref="DropFramesPerSecond"/> frames a second, or one of them holding a frame of
/// <see cref="HitchMilliseconds"/> or more - and speaks of each run once, as one line naming how
/// long it lasted, where the worst frame's time went, and what happened on the field while it took.
/// </summary>
public sealed class FrameDropWatch
{
    /// <summary>Below this many frames a second, a second counts as dipping.</summary>
    public const double DropFramesPerSecond = 40.0;

    /// <summary>A frame of this many milliseconds or more is a hitch, whatever the second's average.</summary>
    public const double HitchMilliseconds = 50.0;

    /// <summary>A run of dipping seconds is spoken of after at most this many of them.</summary>
    public const int LongestDropSeconds = 10;

    private readonly string _battleId;
    private readonly List<FrameSecond> _dip = new();
    /// <summary>
    /// Stays null until the first run closes; Summary falls back to zero.
    /// </summary>
    private double? _lowest;
    private FrameParts _worstFrame = FrameParts.None;
    /// <summary>
    /// Stays null until a closed run holds a frame longer than zero.
    /// </summary>
    private string _worstClock;

    /// <summary>Builds the watch for a battle.</summary>
    /// <param name="battleId">The battle's identity, for the lines it yields.</param>
    public FrameDropWatch(string battleId)
    {
        _battleId = battleId ?? string.Empty;
    }

    /// <summary>The drops closed since - a drop still running is counted when it closes.</summary>
    public int Dips { get; private set; }

    /// <summary>The dipping seconds, over the drops closed since.</summary>
    public int DropSeconds { get; private set; }

    /// <summary>The seconds with timed frames the watch has been fed.</summary>
    public int Seconds { get; private set; }

    /// <summary>Whether a second is a drop - short of the floor, or holding a hitch.</summary>
    /// <param name="second">The second.</param>
    public static bool IsDrop(FrameSecond second)
        => second is not null && second.Frames > 0 && (second.FramesPerSecond < DropFramesPerSecond || second.Worst.Frame >= HitchMilliseconds);

    /// <summary>
    /// Adds one <b>consecutive</b> second of battle. Returns the closed run's line when the second
    /// ends one (a second that is no drop), or when the run has reached
    /// <see cref="LongestDropSeconds"/>; null while one is running or there is none.
    /// </summary>
    /// <param name="second">The second.</param>
    public string Add(FrameSecond second)
    {
        if (second is null)
        {
            throw new ArgumentNullException(nameof(second));
        }

        // Only seconds with timed frames count, so Summary's "no second recorded" means none of
        // them held a timed frame.
        if (second.Frames > 0)
        {
            Seconds++;
        }

        // Any second that is not a drop closes a running run. That includes a second with no timed
        // frames, so a gap in timing splits a run in two.
        if (!IsDrop(second))
        {
            return Close();
        }

        // Fold the dipping second in before anything else so a run closed on the same
        // second (the long-run cap) tallies the seconds that closed it.
        _dip.Add(second);
        // The cap breaks a long drop into lines of at most ten seconds. The next dipping second
        // starts a fresh run, which is counted as another dip.
        return _dip.Count >= LongestDropSeconds ? Close() : null;
    }

    /// <summary>
    /// Closes a running drop and returns its line - null when none is running.
    /// </summary>
    public string Close()
    {
        if (_dip.Count == 0)
        {
            return null;
        }

        // Describe must run before the clear, because it reads the run itself.
        string line = Describe(_dip);
        Dips++;
        DropSeconds += _dip.Count;
        foreach (FrameSecond second in _dip)
        {
            // The lowest FPS and the worst frame are gathered only from closed runs. A run still
            // open when Summary is asked for is left out unless Close is called first.
            if (!_lowest.HasValue || second.FramesPerSecond < _lowest.Value)
            {
                _lowest = second.FramesPerSecond;
            }

            if (second.Worst.Frame > _worstFrame.Frame)
            {
                _worstFrame = second.Worst;
                _worstClock = second.Clock;
            }
        }

        _dip.Clear();
        return line;
    }

    /// <summary>The end-of-battle verdict line over every drop the watch saw.</summary>
    public string Summary()
    {
        if (Seconds == 0)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "  FRAME DROPS ({0}, the battle): no second of battle frames was recorded.",
                _battleId);
        }

        return Dips == 0
            ? string.Format(
                CultureInfo.InvariantCulture,
                "  FRAME DROPS ({0}, the battle): none in {1:N0} second(s) - every one at {2:0} FPS or more, and no frame of {3:0} ms.",
                _battleId,
                Seconds,
                DropFramesPerSecond,
                HitchMilliseconds)
            : string.Format(
                CultureInfo.InvariantCulture,
                "  FRAME DROPS ({0}, the battle): {1:N0} dip(s), {2:N0} second(s) under {3:0} FPS or with a frame of {4:0} ms or more; the lowest second {5:0} FPS, the worst frame {6:0} ms at {7}.",
                _battleId,
                Dips,
                DropSeconds,
                DropFramesPerSecond,
                HitchMilliseconds,
                _lowest ?? 0.0,
                _worstFrame.Frame,
                _worstClock);
    }

    private string Describe(IReadOnlyList<FrameSecond> dip)
    {
        // Describe is only reached with a non-empty run, so Min and First always have something to
        // read.
        double floor = dip.Min(second => second.FramesPerSecond);
        // The rest of the run's seconds were drops only because they held a hitch frame.
        int below = dip.Count(second => second.FramesPerSecond < DropFramesPerSecond);
        // The ordering keeps equal items in place, so among equally bad seconds the earliest is
        // named.
        FrameSecond worst = dip.OrderByDescending(second => second.Worst.Frame).First();
        FrameParts worstFrame = worst.Worst;

        // The run as a whole - its frames, and each of their parts over the run.
        int frames = dip.Sum(second => second.Frames);
        double milliseconds = dip.Sum(second => second.Milliseconds);
        double ai = dip.Sum(second => second.Ai);
        // This is per frame over the whole run. For example, 60 frames in 2400 ms average 40.0 ms.
        double average = frames == 0 ? 0.0 : milliseconds / frames;
        double averageAi = frames == 0 ? 0.0 : ai / frames;

        int dipGen0 = dip.Sum(second => second.Gen0);
        int dipGen1 = dip.Sum(second => second.Gen1);
        int dipGen2 = dip.Sum(second => second.Gen2);

        // Whether the worst frame held a full garbage collection, some lesser ones, or none.
        string collected = worstFrame.FullCollections > 0
            ? ", a full garbage collection in it"
            : worstFrame.Collections > 0
                ? string.Format(CultureInfo.InvariantCulture, ", {0} garbage collection(s) in it", worstFrame.Collections)
                : string.Empty;

        // The run starts at its first second's clock. The men and horses are those on the field as
        // its last second ended.
        return string.Format(
            CultureInfo.InvariantCulture,
            "  FRAME DROP ({0}, {1}, {2} s): {3:0} FPS at its lowest, {4} of {2} s under {5:0} FPS; worst frame {6:0} ms at {7} = AI {8:0.0} ms + the rest {9:0} ms{10}; a frame on average {11:0.0} ms = AI {12:0.0} + the rest {13:0.0}; {14:N0} fell, {15:N0} joined; garbage collections {16} / {17} / {18} (gen 0 / 1 / 2); {19:N0} men and {20:N0} horses on the field.",
            _battleId,
            dip[0].Clock,
            dip.Count,
            floor,
            below,
            DropFramesPerSecond,
            worstFrame.Frame,
            worst.Clock,
            worstFrame.Ai,
            worstFrame.Rest,
            collected,
            average,
            averageAi,
            System.Math.Max(0.0, average - averageAi),
            dip.Sum(second => second.Fell),
            dip.Sum(second => second.Joined),
            dipGen0,
            dipGen1,
            dipGen2,
            dip[dip.Count - 1].Humans,
            dip[dip.Count - 1].Mounts);
    }
}
