using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalleDex.Core
{
    /// <summary>
    /// Which copy of the code is fitted to which game: <c>JalleDex.Module.v&lt;major&gt;.&lt;minor&gt;.&lt;build&gt;.dll</c>,
    /// beside the loader's one name, says what it was made against; the loader loads the copy that says the
    /// game it is now running — the running Bannerlord says it — and says nothing rather than loading on guesswork
    /// when no copy made for that game is there.
    /// </summary>
    /// <remarks>
    /// The games the code is filed against are the list in <see cref="Games"/>; a game on that list with
    /// no copy made for it is answered with nothing.
    /// </remarks>
    public static class ModuleBuilds
    {
        /// <summary>
        /// The loader's own file name, which is the one that was tested against the running game: the copy
        /// the game is wired to, that the player enables.
        /// </summary>
        public const string LoaderFile = "JalleDex.dll";

        /// <summary>
        /// The file name of the shared code the loader and its builds are put together with.
        /// </summary>
        public const string CoreFile = "JalleDex.Core.dll";

        /// <summary>
        /// The part of a build copy's file name before the game's version.
        /// </summary>
        public const string BuildPrefix = "JalleDex.Module.v";

        /// <summary>
        /// The one file copy's file name: a build copy's file name, with anything in the version's place.
        /// </summary>
        public const string BuildPattern = "JalleDex.Module.v*.dll";

        /// <summary>
        /// The build copy's file name for this game.
        /// </summary>
        public static string FileFor(Version game)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));

            // A version with no build number is written with a zero, so 1.5 gives
            // JalleDex.Module.v1.5.0.dll.
            return string.Format(CultureInfo.InvariantCulture,
                "{0}{1}.{2}.{3}.dll", BuildPrefix, game.Major, game.Minor, Math.Max(game.Build, 0));
        }

        /// <summary>
        /// The build whose file name is the argument's, or null for a file name that is not one's. Shared
        /// between the upgrader — a file the game once ran is still the code's, whatever it is now copied
        /// from — and the loader's search for the game's own build.
        /// </summary>
        public static Version GameOf(string fileName)
        {
            // The prefix and the .dll ending are matched without regard to case.
            if (fileName == null || !fileName.StartsWith(BuildPrefix, StringComparison.OrdinalIgnoreCase) ||
                !fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return null;

            // What lies between the prefix and .dll is the version, so
            // JalleDex.Module.v1.4.8.dll gives 1.4.8.
            string[] numbers = fileName.Substring(BuildPrefix.Length,
                fileName.Length - BuildPrefix.Length - ".dll".Length).Split('.');
            if (numbers.Length != 3) return null;

            int[] value = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // NumberStyles.None takes plain digits only, with no sign or spaces. A part too
                // large for an int also gives null.
                if (!int.TryParse(numbers[i], NumberStyles.None, CultureInfo.InvariantCulture, out value[i]))
                    return null;
            }
            return new Version(value[0], value[1], value[2]);
        }

        /// <summary>
        /// The build the loader should load for the game it was told, by the rule lifted out of the file
        /// the dispatcher ships — beside it, in the game's bin.
        /// </summary>
        /// <remarks>
        /// The game's own when there is one — the running Bannerlord says what it is, and is answered by
        /// exactly what it is there. Failing that, the highest build that asks no more of the game than
        /// the game has: running a game older than any copy was made for and being told nothing would
        /// strand the players who are too slow to update, and a copy that precedes the game is the one
        /// copy the save format promises to keep reading. When every copy asks more than the game has,
        /// the least of them is what stands in for it. A Bannerlord the code is filed against that has no
        /// copy made for it is the one unanswerable case, and says so. With no game told, the greatest
        /// copy is taken.
        /// </remarks>
        public static Version Choose(Version game, IEnumerable<Version> builds)
        {
            List<Version> available = new List<Version>();
            if (builds != null)
            {
                foreach (Version build in builds)
                {
                    // Null builds are skipped, and builds that differ only in revision count once.
                    if (build != null && !available.Contains(Plain(build))) available.Add(Plain(build));
                }
            }
            // With no builds the answer is null, whatever the game.
            if (available.Count == 0) return null;

            if (game == null) return available.Max();
            Version wanted = Plain(game);

            // The exact match is tried before the Games check, so a listed game with its own copy
            // is still answered.
            if (available.Contains(wanted)) return wanted;

            // A game the code is filed against but has no copy made for it is not stood in for by
            // another game's copy.
            if (Games.Contains(wanted)) return null;

            // Strictly older only. For game 1.5.0 with 1.4.8 and 1.5.7 there, 1.4.8 is chosen; for
            // 1.3.0, nothing is older and the least, 1.4.8, is chosen.
            List<Version> older = available.FindAll(delegate (Version build) { return build < wanted; });
            return older.Count > 0 ? older.Max() : available.Min();
        }

        /// <summary>
        /// Whether a build copy was made for the argument game. A leaf release is not a game of its own:
        /// a copy made for one is a copy made for the one it followed, so a copy made against 1.4.8 is
        /// 1.4.8's wherever its own number says otherwise.
        /// </summary>
        public static bool IsMadeFor(Version build, Version game)
        {
            // A null on either side is never a match.
            return game != null && build != null && Plain(build) == Plain(game);
        }

        /// <summary>
        /// Whether a game is one a copy of the code has been filed against.
        /// </summary>
        public static bool Supports(Version game)
        {
            return game != null && Games.Contains(Plain(game));
        }

        private static Version Plain(Version version)
        {
            // Version's three-number constructor throws on a negative build, and an unset build is
            // -1, so it is raised to zero first. The revision is dropped.
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
        }

        /// <summary>
        /// The games this code is filed against. A leaf release is not filed against its own games; the
        /// release before it is what it was put through.
        /// </summary>
        public static IReadOnlyList<Version> Games { get; } = Array.AsReadOnly(new[]
        {
            new Version(1, 4, 8),
            new Version(1, 5, 7)
        });
    }
}
