using System;
using System.Collections.Generic;

namespace JalleDex.Core.Editor
{
    /// <summary>
    /// Finds the items of a tab that repeat another item of it: one whose source is listed with the same
    /// display name.
    /// </summary>
    public static class EditorItemList
    {
        /// <param name="items">Every item in the tab, with its display names.</param>
        /// <param name="sourceOf">The id an item may be a repeat of.</param>
        public static ISet<string> Repeats(
            IEnumerable<(string Id, string DisplayName)> items, Func<string, string> sourceOf)
        {
            // A later item with the same id, ignoring case, replaces the earlier name here, but
            // listed keeps every entry.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var listed = new List<(string Id, string DisplayName)>();
            foreach ((string id, string displayName) in items)
            {
                names[id] = displayName;
                listed.Add((id, displayName));
            }

            var repeats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string id, string displayName) in listed)
            {
                string beside = sourceOf(id);
                string besideName;
                // An item whose source is itself is never a repeat. Names must match exactly, case
                // included. Example: "a_x" with source "x", both named "Helm", marks only "a_x".
                if (beside != null && !string.Equals(beside, id, StringComparison.OrdinalIgnoreCase)
                    && names.TryGetValue(beside, out besideName)
                    && string.Equals(besideName, displayName, StringComparison.Ordinal))
                {
                    repeats.Add(id);
                }
            }

            return repeats;
        }
    }
}
