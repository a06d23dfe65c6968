using JalleDex.Core.Localization;

namespace JalleDex.Ck3;

/// <summary>What Ck3Session.TryOpen could not do, and why.</summary>
/// <remarks>
/// Each failure carries its own Said; Detail, when there is one, adds what the underlying check reported.
/// </remarks>
public sealed record Ck3SessionProblem(Ck3SessionFailure Kind, TextArgument Said, string? Detail = null)
{
    /// <summary>One sentence in English, the fallback language.</summary>
    public string Message => Detail == null ? Said.English : $"{Said.English} Details: {Detail}";
}
