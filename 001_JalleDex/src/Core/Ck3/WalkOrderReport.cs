namespace JalleDex.Core.Ck3;

/// <summary>One place where two walks of the same battle differ.</summary>
public sealed record WalkOrderDifference(WalkOrderVerdict Kind, string Where, string What);

/// <summary>Entries that a walk cannot tell apart by what it reads.</summary>
public sealed record WalkOrderAmbiguity(string Where, string Key, int Count);

/// <summary>The comparison of two walks: the worst verdict, the differences, and the tied and settled ambiguities.</summary>
public sealed record WalkOrderReport(
    WalkOrderVerdict Verdict,
    IReadOnlyList<WalkOrderDifference> Differences,
    IReadOnlyList<WalkOrderAmbiguity> Tied,
    IReadOnlyList<WalkOrderAmbiguity> Settled);
