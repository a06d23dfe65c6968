using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// How a role's men are divided between the groups.
    /// </summary>
    public sealed record TeamGroups(
        IReadOnlyDictionary<string, int> Split,
        IReadOnlyList<FormationAssignment> Plan,
        IReadOnlyList<string> Yielded);
}
