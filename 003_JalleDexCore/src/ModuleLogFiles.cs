using System.IO;

namespace JalleDex.Core
{
    /// <summary>
    /// Where the loader keeps its logs — the one place the loader's side derives both of its files from,
    /// so the player is given a path that is really where it went.
    /// </summary>
    /// <remarks>
    /// Kept under My Documents: the module's folder is the launcher's to copy wholesale when it updates
    /// the game, and a log written there is lost to it.
    /// </remarks>
    public static class ModuleLogFiles
    {
        /// <summary>
        /// The short file: one line per thing the loader did or noticed, so a player can say what went
        /// wrong without posting a debug file.
        /// </summary>
        public static string Friendly(string documents)
        {
            // Both logs share this folder under documents, so its name changes in both methods or
            // the two files part ways.
            return Path.Combine(documents, "Mount and Blade II Bannerlord", "JalleDex.log");
        }

        /// <summary>
        /// Everything the loader did along the way, and the exception that ended it if one did. A game can
        /// lose a Harmony patch to another mod's load order, and that is invisible without this file.
        /// </summary>
        public static string Debug(string documents)
        {
            // Same folder as Friendly; only the file name differs.
            return Path.Combine(documents, "Mount and Blade II Bannerlord", "JalleDex-debug.log");
        }
    }
}
