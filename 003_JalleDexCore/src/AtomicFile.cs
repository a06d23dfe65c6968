using System;
using System.IO;
using System.Text;
using System.Threading;

namespace JalleDex.Core
{
    /// <summary>
    /// Whole-file writes that never leave the named path half written: the bytes go to a file of their own in the same folder, which takes the name once it
    /// is complete. A reader that polls sees either the old file or the new one, never a part of either.
    /// </summary>
    public static class AtomicFile
    {
        public static void WriteAllText(string path, string contents, Encoding encoding = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("a path is required", nameof(path));
            }

            // The full path is taken first, so a bare file name still yields its folder.
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Unique, so that two writers of one file never meet on the same temporary file.
            string temporary = path + "." + Guid.NewGuid().ToString("n").Substring(0, 8) + ".tmp";
            try
            {
                // Without an encoding, UTF-8 is written with no byte order mark.
                byte[] written = (encoding ?? new UTF8Encoding(false)).GetBytes(contents);
                // CreateNew fails rather than overwrite, should the name already exist.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(written, 0, written.Length);
                    // Flushed to disk before the rename, so a crash cannot publish a file whose
                    // bytes were never written.
                    stream.Flush(true);
                }

                Replace(temporary, path);
            }
            finally
            {
                // After a successful replace the temporary name is gone and this finds nothing.
                // After a failure it removes the leftover.
                TryDelete(temporary);
            }
        }

        private static void Replace(string temporary, string path)
        {
            // The destination may be momentarily locked by whoever is reading it at that instant, so a few retries get past that.
            const int Attempts = 5;
            // Waits 25, 50, 75 and 100 ms between tries. The fifth failure is thrown to the
            // caller.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        // No backup: the temporary carries everything worth keeping.
                        File.Replace(temporary, path, null);
                    }
                    else
                    {
                        File.Move(temporary, path);
                    }

                    return;
                }
                catch (Exception exception) when (attempt < Attempts - 1 && (exception is IOException || exception is UnauthorizedAccessException))
                {
                    Thread.Sleep(25 * (attempt + 1));
                }
                catch (PlatformNotSupportedException)
                {
                    // No atomic replace here; a reader may then see a moment with no file.
                    File.Delete(path);
                    File.Move(temporary, path);

                    return;
                }
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // Only the leftover of a failed write; nothing reads a name this process no longer publishes.
            }
        }
    }
}
