using System;
using System.IO;

namespace JalleDex.Core
{
    /// <summary>
    /// Puts a marker file where it is asked and answers whether it is there, the same way for the setup
    /// notice and the friendly-fire switch.
    /// </summary>
    public static class MarkerFile
    {
        /// <summary>
        /// Whether the file is there. A message's existence is whatever the disk says; a failure to read
        /// the disk is not a reason to get in the way of the game.
        /// </summary>
        public static bool IsOn(string path)
        {
            try
            {
                // A path that cannot name a file reads as absent here.
                return File.Exists(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // A disk that cannot be read counts as no marker.
                return false;
            }
        }

        /// <summary>
        /// Puts the file beside the module's files, or takes it away; <paramref name="on"/> the text is
        /// the whole of what it says. Null or empty for "done"; the reason otherwise.
        /// </summary>
        /// <remarks>
        /// Left alone when it is already as asked: the setup notice's text is the setup tool's to
        /// write, and a screen that put the name back word for word would do nothing it could tell
        /// apart from nothing at all.
        /// </remarks>
        public static string Set(string path, bool on, string text)
        {
            try
            {
                if (on)
                {
                    string directory = Path.GetDirectoryName(path);
                    // A bare file name has no directory part, and an empty one is not handed to
                    // CreateDirectory.
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                    // A file already there keeps its own text; the text is written only when the
                    // file is made.
                    if (!File.Exists(path)) File.WriteAllText(path, text);
                }
                else if (File.Exists(path))
                {
                    // Taking away a file that is not there does nothing.
                    File.Delete(path);
                }
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // The message is handed back rather than thrown, so only null means done.
                return ex.Message;
            }
        }
    }
}
