using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core
{
    /// <summary>
    /// What the screens call the builds the mod supports — kept apart because each unit names games less,
    /// not because it runs every release of them: this mod is for CK3 and Bannerlord, and the bounds are
    /// what has been tested against them.
    /// </summary>
    public static class SupportedGames
    {
        /// <summary>
        /// What the installation page says Bannerlord's side is against, as the launcher sees it. It is
        /// the highest of <see cref="ModuleBuilds.Games"/>.
        /// </summary>
        public const string Bannerlord = "v1.5.7";

        /// <summary>
        /// The payload's own, from the data folder's <c>ck3-offsets.json</c> — read at show time like the
        /// Bannerlord list, so an offsets file that could not be read says something other than builds
        /// whose offsets there is none of to be read.
        /// </summary>
        public static string Ck3Line(IEnumerable<string> builds)
        {
            // Null input gives a null list. Blank entries are dropped, the rest trimmed, and
            // repeats that differ only in case dropped, keeping the first spelling in order.
            List<string> names = builds?.Where(build => !string.IsNullOrWhiteSpace(build))
                .Select(build => build.Trim()).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            // Null and empty both give the unreadable-offsets line.
            if (names == null || names.Count <= 0)
                return "Crusader Kings III: no build until ck3-offsets.json in the data folder can be read";

            return "Crusader Kings III " + Listed(names);
        }

        /// <summary>
        /// Bannerlord's from <see cref="ModuleBuilds.Games"/>.
        /// </summary>
        public static string BannerlordLine
        {
            // Worked from Games each time, so a new entry there shows here with no other change.
            get { return "Mount & Blade II: Bannerlord " + Listed(BannerlordBuilds); }
        }

        private static string Listed(IReadOnlyList<string> names)
        {
            // Two names give "v1.4.8 or v1.5.7"; three give "a, b or c".
            if (names.Count >= 2)
                return string.Join(", ", names.Take(names.Count - 1)) + " or " + names[names.Count - 1];
            // An empty list throws here. Ck3Line guards against it, and Games has two entries.
            return names[0];
        }

        /// <summary>
        /// The Bannerlord builds the installation page names, each of <see cref="ModuleBuilds.Games"/>
        /// written as a launcher version.
        /// </summary>
        public static IReadOnlyList<string> BannerlordBuilds { get; } =
            ModuleBuilds.Games.Select(game => "v" + game.ToString(3)).ToList().AsReadOnly();
    }
}
