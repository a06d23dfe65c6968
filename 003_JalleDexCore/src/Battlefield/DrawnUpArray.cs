/*
 * Holds a drawn-up array as three tables keyed by regiment id: role and size, frontage, and post.
 * The constructor copies each table into a new dictionary, so later edits to the caller's
 * dictionaries do not change this array.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Regiments laid down across ground: each one's part, frontage and post.
    /// </summary>
        public sealed class DrawnUpArray
        {
        internal DrawnUpArray(IReadOnlyDictionary<int, (ArrayRole Role, float Width, float Depth, ArrayKind Kind)> parts,
                   IReadOnlyDictionary<int, (float per, float have, int rows)> frontages,
                  IReadOnlyDictionary<int, (float along, float across)> posts)
        {
            // The values are value tuples, so the copies share no state with the caller's tables.
            Parts = parts.ToDictionary(pair => pair.Key, pair => pair.Value);
            Frontages = frontages.ToDictionary(pair => pair.Key, pair => pair.Value);
            Posts = posts.ToDictionary(pair => pair.Key, pair => pair.Value);
        }
        /// <summary>
        /// Counts only Parts, and nothing here checks that Frontages and Posts hold the same ids.
        /// </summary>
        public int Count => Parts.Count;

        internal IReadOnlyDictionary<int, (ArrayRole Role, float Width, float Depth, ArrayKind Kind)> Parts { get; }
        internal IReadOnlyDictionary<int, (float per, float have, int rows)> Frontages { get; }
        internal IReadOnlyDictionary<int, (float along, float across)> Posts { get; }
    }
}
