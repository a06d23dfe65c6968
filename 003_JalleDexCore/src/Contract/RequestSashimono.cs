/*
 * Pairs an integer share with lists of rider and foot strings.
 */
using System.Collections.Generic;

namespace JalleDex.Core.Contract;

public sealed record RequestSashimono(
    int Share,
    IReadOnlyList<string> Riders,
    IReadOnlyList<string> Foot);
