namespace JalleDex.Core.Ck3;

/// <summary>One dump from the log: its battle (null when it did not parse) and what was said about it.</summary>
public sealed record ParseResult(Ck3Battle? Battle, IReadOnlyList<Issue> Issues);

/// <summary>Every dump in a log, oldest first, and the issues of the file as a whole.</summary>
public sealed record DumpScan(IReadOnlyList<ParseResult> Dumps, IReadOnlyList<Issue> FileIssues)
{
    /// <summary>The newest dump that parsed, or null.</summary>
    public ParseResult? Latest => Dumps.LastOrDefault(dump => dump.Battle is not null);
}
