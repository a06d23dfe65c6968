/*
 * Holds a regiment's positions along the line; it is cavalry when more than half are mounted, for
 * example 3 of 5.
 */
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

public sealed record RegimentOnTheLine(IReadOnlyList<float> Along, int Mounted)
{
    public bool IsCavalry => Mounted * 2 > Along.Count;
}
