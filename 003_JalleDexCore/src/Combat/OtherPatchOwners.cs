using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Combat
{
    /// <summary>The owners of other patches, for a report.</summary>
    public static class OtherPatchOwners
    {
        // Every other owner once, without ours and empty names, in ordinal order; "none" when there is none.
        public static string Describe(IEnumerable<string> owners, string ours)
        {
            // A null ours drops no one, and names made only of spaces are kept. For b, a, ours, a
            // and an empty name, the result is "a, b".
            List<string> described = owners
                .Where(owner => !string.IsNullOrEmpty(owner) && !string.Equals(owner, ours, System.StringComparison.Ordinal))
                .Distinct(System.StringComparer.Ordinal)
                .OrderBy(owner => owner, System.StringComparer.Ordinal)
                .ToList();
            return described.Count == 0 ? "none" : string.Join(", ", described);
        }
    }
}
