namespace JalleDex.Ck3;

/// <summary>The RVAs of the court grandeur statics for one build: the levels' threshold list and its count offset,
/// the no-grace date, the DLC feature object with its bits, and the Royal Court bit.</summary>
public sealed record Ck3CourtGrandeurRoute(long Levels, int LevelsCount, long NoGraceDate, long Features, int FeatureBits, int RoyalCourtBit);

/// <summary>The court grandeur statics as read: the level thresholds, the no-grace date and whether Royal Court is owned.</summary>
public sealed record Ck3CourtGrandeurStatics(IReadOnlyList<long> Thresholds, int NoGraceDate, bool RoyalCourtDlc);
