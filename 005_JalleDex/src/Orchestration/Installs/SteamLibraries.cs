using System.Globalization;
using System.IO;
using System.Text;
using static System.Globalization.CultureInfo;
using static System.StringComparison;

namespace JalleDex.Orchestration.Installs;

/// <summary>Steam's library file format: nested quoted key/value tokens, one pair at a time.</summary>
public static class SteamLibraries
{
    /// <summary>Library folders Steam knows about, from each candidate Steam root and the libraries
    /// its <c>libraryfolders.vdf</c> lists.</summary>
    public static IReadOnlyList<string> Folders(IEnumerable<string> steamRootCandidates)
    {
        var found = new List<string>();
        // Case-insensitive, so a library reached both as a root and through a vdf is listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void addLibrary(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }
            string full;
            try
            {
                // Trailing separators are trimmed first so "D:\Steam\" and "D:\Steam" give the
                // same key.
                full = Path.GetFullPath(folder.TrimEnd('\\', '/'));
            }
            catch (Exception pathDanger) when (pathDanger is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return;
            }
            // Existence is checked before Add, so a folder without steamapps is never marked seen.
            if (!Directory.Exists(Path.Combine(full, "steamapps")) || !seen.Add(full))
            {
                return;
            }
            found.Add(full);
        }

        foreach (var root in steamRootCandidates)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }
            addLibrary(root);
            // Both vdf locations are read. Libraries they share are dropped by the seen set.
            foreach (var vdf in new[]
            {
                Path.Combine(root, "steamapps", "libraryfolders.vdf"),
                Path.Combine(root, "config", "libraryfolders.vdf"),
            })
            {
                foreach (var library in FoldersIn(vdf))
                {
                    addLibrary(library);
                }
            }
        }
        return found;
    }

    /// <summary>Reads the library folders listed in one <c>libraryfolders.vdf</c>.</summary>
    /// <param name="vdfPath">File to parse.</param>
    /// <returns>Library <c>path</c> values and legacy bare numeric-index path values.</returns>
    /// <remarks>A file that is missing or cannot be read lists no libraries.</remarks>
    public static IReadOnlyList<string> FoldersIn(string vdfPath)
    {
        var folders = new List<string>();
        foreach (var (key, value) in Pairs(vdfPath))
        {
            if (key.Equals("path", OrdinalIgnoreCase))
            {
                folders.Add(value);
            }
            else if (key.Length > 0 && key.All(char.IsDigit) && LooksRooted(value))
            {
                // Library index keyed by number: only a rooted absolute path beside a numeric key is
                // taken, so an unrelated section's quoted values are not mistaken for libraries.
                folders.Add(value);
            }
        }
        return folders;
    }

    /// <summary>
    /// Null when the manifest is missing, has no installdir, or its value holds a separator. Only
    /// the first installdir is used.
    /// </summary>
    public static string? InstallDirectory(string libraryFolder, int appId)
    {
        foreach (var (key, value) in Pairs(Path.Combine(
            libraryFolder, "steamapps", $"appmanifest_{appId.ToString(CultureInfo.InvariantCulture)}.acf")))
        {
            if (key.Equals("installdir", OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
            {
                // Steam records the bare folder name, but the VDF is plain text and may hold anything:
                // accept only a bare name, never a path with separators.
                return value.IndexOfAny(['\\', '/']) >= 0
                    ? null : Path.Combine(libraryFolder, "steamapps", "common", value);
            }
        }
        return null;
    }

    /// <summary>
    /// Braces are not tracked: pairs from every depth come out flat, in file order. The file is
    /// read only when enumeration starts, and a missing or unreadable file yields nothing.
    /// </summary>
    public static IEnumerable<(string Key, string Value)> Pairs(string path)
    {
        string text;
        try
        {
            if (!File.Exists(path))
            {
                yield break;
            }
            text = File.ReadAllText(path);
        }
        catch (Exception ioDanger) when (ioDanger is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        string? key = null;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '{' || text[i] == '}')
            {
                // A brace drops any pending key, so a section name followed by "{" is discarded
                // rather than paired with the first inner token.
                key = null;
                continue;
            }
            if (text[i] != '"')
            {
                continue;
            }
            var token = ReadQuoted(text, ref i);
            if (key is null)
            {
                key = token;
            }
            else
            {
                // A key left without a value at end of file is never yielded.
                yield return (key, token);
                key = null;
            }
        }
    }

    /// <summary>
    /// Starts at the opening quote and leaves index on the closing one, so the caller's i++ moves
    /// past it. An unterminated token takes the rest of the text and sets index to its length,
    /// which ends the caller's loop.
    /// </summary>
    private static string ReadQuoted(string text, ref int index)
    {
        var token = new StringBuilder();
        for (var i = index + 1; i < text.Length; i++)
        {
            var ch = text[i];
            // A backslash as the last character has nothing to escape and is kept as is.
            if (ch == '\\' && i + 1 < text.Length)
            {
                i++;
                // Steam writes backslashes doubled: unescaping keeps a single one, so a Windows
                // library path does not gain an extra separator.
                token.Append(text[i] switch { 'n' => '\n', 't' => '\t', var other => other });
                continue;
            }
            if (ch == '"')
            {
                index = i;
                return token.ToString();
            }
            token.Append(ch);
        }
        index = text.Length;
        return token.ToString();
    }

    /// <summary>
    /// Only the drive form such as "D:\Games" or "D:/Games" passes. A path starting with "/" beside
    /// a numeric key is not taken.
    /// </summary>
    private static bool LooksRooted(string value) =>
        value.Length >= 3 && value[1] == ':' && (value[2] == '\\' || value[2] == '/');
}
