namespace JalleDex.Core.Editor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    public static class ItemOwners
    {
        /// <summary>
        /// Anchored at the start, so a prefix that appears mid-id does not count.
        /// </summary>
        private static readonly Regex FullPiece = new Regex("^(kb_late_\\d+_armoury_|kb_armoury_|sbse_armoury_)", RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// The first module in enumeration order to list an id claims it. Official modules,
        /// JalleDex and modules that only re-value others claim ids with a null owner. Later
        /// modules therefore cannot take those ids, and the null entries are dropped before
        /// returning.
        /// </summary>
        public static Dictionary<string, string> FirstDefiners(IEnumerable<(string Module, bool Official, IEnumerable<string> ItemIds)> definitions)
        {
            var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (module, official, ids) in definitions ?? Enumerable.Empty<(string, bool, IEnumerable<string>)>())
            {
                var owner = official || string.Equals(module, "JalleDex", StringComparison.OrdinalIgnoreCase) || BannerlordModuleFolder.OnlyReValuesOthers(module)
                    ? null
                    : module;
                foreach (var id in ids ?? Enumerable.Empty<string>())
                {
                    if (!string.IsNullOrEmpty(id) && !owners.ContainsKey(id))
                    {
                        // A later duplicate never replaces an owner. Ids compare
                        // case-insensitively, so "Sword" and "sword" are the same item.
                        owners[id] = owner;
                    }
                }
            }

            return owners.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike FirstDefiners, modules that only re-value others are skipped entirely, so they
        /// neither claim nor block an id. Official and JalleDex modules are kept here with their
        /// flag.
        /// </summary>
        public static Dictionary<string, (string Module, bool Official)> FirstModules(IEnumerable<(string Module, bool Official, IEnumerable<string> ItemIds)> definitions)
        {
            var modules = new Dictionary<string, (string Module, bool Official)>(StringComparer.OrdinalIgnoreCase);
            foreach (var (module, official, ids) in definitions ?? Enumerable.Empty<(string, bool, IEnumerable<string>)>())
            {
                if (BannerlordModuleFolder.OnlyReValuesOthers(module))
                {
                    continue;
                }

                foreach (var id in ids ?? Enumerable.Empty<string>())
                {
                    if (!string.IsNullOrEmpty(id) && !modules.ContainsKey(id))
                    {
                        modules[id] = (module, official);
                    }
                }
            }

            return modules;
        }

        public static bool IsFullPackPiece(string id)
        {
            return id != null && FullPiece.IsMatch(id);
        }
    }
}
