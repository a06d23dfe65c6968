namespace JalleDex.Ck3;

/// <summary>
/// How far along the memory scan is, for a progress bar. A scan can take long enough
/// that a window sitting still for it would look hung.
/// </summary>
public sealed record Ck3ScanProgress(long BytesRead, long BytesTotal, int Regions, int Hits)
{
    /// <summary>How far into the scan, 0–1. Zero when the total is unknown.</summary>
    public double Fraction => BytesTotal > 0 ? Math.Min(1, (double)BytesRead / BytesTotal) : 0;

    /// <summary>
    /// Sizes use integer division into whole megabytes, so 1,572,864 bytes shows as 1 MB.
    /// </summary>
    public override string ToString() => BytesTotal > 0
        ? $"{Fraction:P0} — {BytesRead / (1024 * 1024):N0} of {BytesTotal / (1024 * 1024):N0} MB"
        : $"{BytesRead / (1024 * 1024):N0} MB read";
}
