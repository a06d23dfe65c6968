/*
 * Outcome of a language change: success, change made, message, problem.
 */
namespace JalleDex.Orchestration;

public sealed record LanguageChangeResult(
    bool Success,
    bool Changed,
    string Message,
    LanguageChangeProblem Problem = LanguageChangeProblem.None);
