/*
 * Pairs a built battle request with the issues found while building it.
 */
using JalleDex.Core;

namespace JalleDex.Core.Contract;
public sealed record BuildResult(BattleRequest Request, IReadOnlyList<Issue> Issues);
