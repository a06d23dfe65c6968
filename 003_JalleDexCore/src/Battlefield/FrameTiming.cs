namespace JalleDex.Core.Battlefield;

/// <summary>
/// The one-line summary of the battle's own frame times: the frames behind it, the mean, the rate
/// it implies, the upper bound 95% of the frames stay within, and the longest single frame.
/// </summary>
public readonly record struct FrameTimeSummary(long Samples, double AverageMilliseconds, double FramesPerSecond, double P95UpperMilliseconds, double MaximumMilliseconds);

/// <summary>
/// Measures the battle's frame times without keeping them: every frame time is counted into fixed
/// half-millisecond buckets and the summary reads them once, so memory is set by the extent of the
/// histogram, not the length of the battle. The mean and the longest frame are kept exactly; the
/// p95 is read off the buckets.
/// </summary>
public sealed class FrameTimeHistogram
{
    /// <summary>One bucket's width, in milliseconds.</summary>
    public const double BucketMilliseconds = 0.5;

    /// <summary>The buckets - a frame longer than 1023.5 milliseconds joins the last one.</summary>
    public const int BucketCount = 2048;

    private readonly long[] _buckets = new long[BucketCount];
    private long _count;
    private double _total;
    private double _maximum;

    /// <summary>Accrues one frame time.</summary>
    /// <param name="milliseconds">The frame time, in milliseconds.</param>
    /// <returns>Whether the sample was usable - a non-finite or non-positive interval is not counted.</returns>
    public bool AddMilliseconds(double milliseconds)
    {
        if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds <= 0.0)
        {
            return false;
        }

        // 0.5 * 2047 = 1023.5. Anything longer lands in the last bucket. Below that, bucket k
        // holds times above 0.5k up to 0.5(k+1) ms; 0.7 ms and 1.0 ms both go to bucket 1.
        int bucket = milliseconds > 0.5 * (BucketCount - 1)
            ? BucketCount - 1
            : System.Math.Max(0, (int)System.Math.Ceiling(milliseconds / BucketMilliseconds) - 1);
        _buckets[bucket]++;
        _count++;
        _total += milliseconds;
        if (milliseconds > _maximum)
        {
            _maximum = milliseconds;
        }

        return true;
    }

    /// <summary>The summary of what was recorded, or the zero summary when nothing was recorded yet.</summary>
    public FrameTimeSummary Summary()
    {
        if (_count == 0)
        {
            return default;
        }

        // This is the count that 95% must reach, with the 5% rounded down: 100 frames need 95, but
        // under 20 frames need all of them, so p95 becomes the bucket of the longest frame.
        long remaining = _count - _count / 20;
        long seen = 0;
        double p95 = _maximum;
        for (int bucket = 0; bucket < _buckets.Length; bucket++)
        {
            seen += _buckets[bucket];
            if (seen >= remaining)
            {
                // The p95 is the bucket's upper edge, so it is rounded up to the next half
                // millisecond. The overflow bucket has no edge, so the longest frame is used,
                // rounded up the same way.
                p95 = bucket == BucketCount - 1
                    ? System.Math.Ceiling(_maximum / BucketMilliseconds) * BucketMilliseconds
                    : (bucket + 1) * BucketMilliseconds;
                break;
            }
        }

        return new FrameTimeSummary(
            _count,
            _total / _count,
            _count * 1000.0 / _total,
            p95,
            _maximum);
    }

    /// <summary>Empties the histogram for a fresh measurement.</summary>
    public void Clear()
    {
        System.Array.Clear(_buckets, 0, _buckets.Length);
        _count = 0;
        _total = _maximum = 0.0;
    }
}
