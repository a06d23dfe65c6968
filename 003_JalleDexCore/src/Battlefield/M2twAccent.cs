using System.Collections.Generic;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// A Medieval II voice set and which elements it can speak.
    /// </summary>
    public sealed record M2twAccent(
        string Id,
        M2twAccentCoverage Coverage,
        IReadOnlyList<string> Without,
        bool FromSubtitlesAndAudio)
    {
        /// <summary>
        /// Whether this set can speak an element.
        /// </summary>
        public bool Speaks(string element) =>
            Coverage != M2twAccentCoverage.OneLiner
                ? System.Linq.Enumerable.Contains(
                    Without,
                    element,
                    System.StringComparer.Ordinal) is false
                : element == "ONE_LINER";
    }
}
