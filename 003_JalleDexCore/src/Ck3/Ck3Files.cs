using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JalleDex.Core.Ck3
{
    /// <summary>
    /// Everything the game reads as a path relative to its own folder, looked up
    /// in layers: the base game first, then each enabled mod over the one before,
    /// in the order the launcher lists them. A mod's file of the same path
    /// REPLACES the one below it; a mod's replace_path folder removes the files
    /// the layers below had in that folder before the mod's own are added.
    /// Nothing here changes a file on disk.
    ///
    /// Found or not is decided by File.Exists, so an empty file is a file.
    /// </summary>
    public sealed class Ck3Files
    {
        private static (string stamp, Ck3Files files)? _mounted;
        private readonly string[] _roots;
        private readonly HashSet<string>[] _replaced;

        private Ck3Files(string exePath, string game, IReadOnlyList<Ck3Mod> mods, string source, IReadOnlyList<string> problems)
        {
            ExePath = exePath;
            Game = game;
            Mods  = mods;
            Source = source;
            Problems = problems;
            // Index 0 is the game and index i is mod i-1. _replaced keeps the same indices, with
            // an empty set at 0 because the base game replaces nothing. SourceOf and IsReplace
            // rely on this.
            _roots = new[] { game }.Concat(mods.Select(m => m.Root)).ToArray();
            _replaced = new[] { new HashSet<string>(StringComparer.OrdinalIgnoreCase) }
                .Concat(mods.Select(m => new HashSet<string>(m.ReplacePaths.Select(Normal), StringComparer.OrdinalIgnoreCase)))
                .ToArray();
            // The key joins the full paths, versions and replace_paths in load order and
            // lowercases them. Reordering the mods, or changing a version, gives a different key.
            Key = string.Join("|", new[] { "game", Path.GetFullPath(game) }
                .Concat(mods.SelectMany(m => new[] { "mod", Path.GetFullPath(m.Root), m.Version ?? string.Empty }
                    .Concat(ReplacedForKey(m))))).ToLowerInvariant();
        }

        /// <summary>Replace_path names the game starts over on, so they ride with
        /// the list's identity, and the invariant count is what keeps a path this
        /// list does not name from matching one that carries the separator.</summary>
        private static IEnumerable<string> ReplacedForKey(Ck3Mod mod)
        {
            var paths = mod.ReplacePaths.Select(Normal).Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            // A mod replacing "common/traits" and "events" adds "replaces 2", then
            // "common/traits", then "events". Duplicates and case differences collapse first, so
            // the same set always gives the same text.
            return new[] { "replaces " + paths.Count.ToString(CultureInfo.InvariantCulture) }.Concat(paths);
        }

        /// <summary>The install itself, kept for the versions line.</summary>
        public string ExePath { get; }

        /// <summary>The base game's <c>game</c> folder, absolute.</summary>
        public string Game { get; }

        /// <summary>The mods enabled, in load order, bottom first.</summary>
        public IReadOnlyList<Ck3Mod> Mods { get; }

        /// <summary>Where the list came from.</summary>
        public string Source { get; }

        /// <summary>Things found wrong while reading the list: a named mod whose
        /// folder is not there, a descriptor that could not be read.</summary>
        public IReadOnlyList<string> Problems { get; }

        /// <summary>What would change any answer, to key a cache on.</summary>
        public string Key { get; }

        /// <summary>Whether any mod is in play at all.</summary>
        public bool HasMods => Mods.Count > 0;

        /// <summary>The base game alone.</summary>
        public static Ck3Files BaseGame(string exePath)
        {
            var game = GameFolder(exePath);
            return game is null ? null : new Ck3Files(exePath, game, Array.Empty<Ck3Mod>(), "the base game alone", Array.Empty<string>());
        }

        /// <summary>The list the launcher wrote beside the saves, which is what
        /// is in play now, unless the game was started some other way.</summary>
        public static Ck3Files Mounted(string exePath) => Mounted(exePath, UserFolder());

        /// <summary>
        /// The base game with the mods given, in the order given, without reading
        /// any list.
        /// </summary>
        public static Ck3Files FromFolders(string exePath, string game, IEnumerable<Ck3Mod> mods, string source = "a test")
            => new(exePath, game, mods.ToArray(), source, Array.Empty<string>());

        /// <summary>
        /// Reads the list and each enabled mod's descriptor, caching by what the
        /// disk shows of them, so asking again with nothing changed costs no read
        /// of the descriptors.
        /// </summary>
        public static Ck3Files Mounted(string exePath, string userFolder)
        {
            var game = GameFolder(exePath);
            if (game is null) return null;
            if (string.IsNullOrWhiteSpace(userFolder))
                return new Ck3Files(exePath, game, Array.Empty<Ck3Mod>(), "the base game alone", new[] { "CK3's own folder beside its saves was not found" });
            var list = Path.Combine(userFolder, "dlc_load.json");
            var stamp = Stamp(exePath, list);
            // The cache holds one answer. A call with another exe path or list replaces it. Read
            // runs outside the lock, so two callers with the same new stamp may both read; the
            // later store wins.
            lock (MountedLock) if (_mounted is { } kept && kept.stamp == stamp) return kept.files;
            var read = Read(exePath, game, userFolder, list);
            lock (MountedLock) _mounted = (stamp, read);
            return read;
        }

        /// <summary>
        /// The user folder beside CK3's saves, which is where the list lives:
        /// under the Documents folder, wherever Windows keeps it.
        /// </summary>
        public static string UserFolder()
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return string.IsNullOrWhiteSpace(documents) ? null : Path.Combine(documents, "Paradox Interactive", "Crusader Kings III");
        }

        /// <summary>
        /// The mods the game names in <c>logs/debug.log</c>: the lines after its
        /// <c>Mod:</c> line, up to a blank line or the next line starting with
        /// <c>[</c>. Null when the log is not there, cannot be read or names none.
        /// </summary>
        /// <remarks>
        /// Only the first 400 lines are read, and the log is opened so the game
        /// can go on writing it.
        /// </remarks>
        public static IReadOnlyList<string> ModsInGameLog(string userFolder)
        {
            if (string.IsNullOrWhiteSpace(userFolder)) return null;
            var log = Path.Combine(userFolder, "logs", "debug.log");
            try
            {
                if (!System.IO.File.Exists(log)) return null;
                using var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                List<string> mods = null; var read = 0;
                for (; read < 400; read++)
                {
                    var line = reader.ReadLine();
                    if (line is null) break;
                    if (mods is null)
                    {
                        // The Mod: header appears either after a bracketed prefix ending in "]:"
                        // or alone on its line.
                        if (line.TrimEnd().EndsWith("]: Mod:", StringComparison.Ordinal) || line.Trim() == "Mod:") mods = new List<string>();
                    }
                    else if (line.Trim().Length == 0 || line.StartsWith("[", StringComparison.Ordinal)) return mods;
                    else mods.Add(line.Trim());
                }
                return mods;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }

        // --- reading ---

        /// <summary>
        /// dlc_load.json is JSON, and the <c>enabled_mods</c> list in it holds
        /// the descriptors' paths, each a quoted string.
        /// </summary>
        public static IReadOnlyList<string> EnabledMods(string json)
        {
            var match = EnabledModsBlock.Match(json ?? string.Empty);
            if (!match.Success) return Array.Empty<string>();
            // Empty strings in the list are dropped rather than treated as a descriptor path.
            return JsonString.Matches(match.Groups["list"].Value).Cast<Match>()
                .Select(m => Unescape(m.Groups["s"].Value))
                .Where(s => s.Length > 0).ToArray();
        }

        /// <summary>One descriptor, by the same rule: a named folder is used, a
        /// zipped mod is not read. <paramref name="problem"/> is set when the file
        /// could not be made sense of, so a reader can say so rather than vanish.</summary>
        public static Ck3Mod ReadDescriptor(string descriptor, string userFolder, out string problem)
        {
            problem = null;
            string text;
            try { text = System.IO.File.ReadAllText(descriptor, Encoding.UTF8); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                problem = descriptor + " could not be read: " + e.Message;
                return null;
            }
            var entries = Entries(text);
            var name = First(entries, "name") ?? Path.GetFileNameWithoutExtension(descriptor);
            var root = RootNamed(entries, userFolder);
            if (root is null)
            {
                // When the descriptor names only an archive, the problem says so, instead of
                // reporting that no folder is named.
                problem = First(entries, "archive") is not null
                    ? name + " is a zipped mod, whose files are not read"
                    : descriptor + " names no folder";
                return null;
            }
            if (!Directory.Exists(root)) { problem = name + "'s folder " + root + " is not there"; return null; }
            var paths = All(entries, "replace_path");
            // The descriptor.mod inside the folder is consulted only when the list's descriptor
            // names no replace_path at all. If it names even one, the inner file's entries are
            // ignored.
            if (paths.Count == 0)
            {
                // When the list's entry names no replace_path, the descriptor.mod
                // inside the mod's folder may.
                var inside = Path.Combine(root, "descriptor.mod");
                try
                {
                    if (System.IO.File.Exists(inside))
                        paths = All(Entries(System.IO.File.ReadAllText(inside, Encoding.UTF8)), "replace_path");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // The mod is still used, without any replace_path.
                    problem = inside + " could not be read: " + e.Message;
                }
            }
            // A problem can be set while a mod is still returned, so callers check both; Read
            // does.
            return new Ck3Mod(
                name, root,
                paths.Select(Normal).Where(p => p.Length > 0).ToArray(),
                First(entries, "remote_file_id"), First(entries, "version"), descriptor);
        }

        /// <summary>
        /// A mod's own folder, whether or not the game has it in its list: the one
        /// holding a descriptor.mod at its top, read with that descriptor's name,
        /// version and replace_path.
        /// </summary>
        public static Ck3Mod ModInFolder(string root, out string problem)
        {
            problem = null;
            var descriptor = Path.Combine(root, "descriptor.mod");
            try
            {
                if (!System.IO.File.Exists(descriptor)) { problem = descriptor + " is not there"; return null; }
                var entries = Entries(System.IO.File.ReadAllText(descriptor, Encoding.UTF8));
                return new Ck3Mod(
                    First(entries, "name") ?? Path.GetFileName(root), Path.GetFullPath(root),
                    All(entries, "replace_path").Select(Normal).Where(p => p.Length > 0).ToArray(),
                    First(entries, "remote_file_id"), First(entries, "version"), descriptor);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                problem = descriptor + " could not be read: " + e.Message;
                return null;
            }
        }

        // --- merging ---

        /// <summary>
        /// Every file under a folder, the game's and each mod's, as absolute paths,
        /// one for each path relative to the game folder: the file of the highest
        /// layer that has it. Listed folder by folder, breadth first, and the files
        /// of each folder by name.
        /// </summary>
        /// <remarks>
        /// A mod's replace_path over a folder drops what the layers below had
        /// directly in it before the mod's own files are added.
        /// </remarks>
        public IReadOnlyList<string> Files(string folder, string pattern = "*.txt", bool recursive = false, bool includeMods = true)
        {
            var top = Normal(folder);
            var found = new Dictionary<string, (string absolute, string directory)>(StringComparer.OrdinalIgnoreCase);
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { top };

            // Without the mods only the game's own layer is listed.
            for (var source = 0; source < (includeMods ? _roots.Length : 1); source++)
            {
                // A layer's replace_path empties the folder before that layer's own files are
                // added, so the mod's files in it still count. Only files whose own folder equals
                // the replaced path go: replacing "common" keeps "common/traits/x.txt".
                if (_replaced[source].Count > 0)
                    foreach (var path in found.Where(f => _replaced[source].Contains(f.Value.directory)).Select(f => f.Key).ToList())
                        found.Remove(path);
                // With an empty top, this is the layer's root itself.
                var absolute = Path.Combine(_roots[source], OnDisk(top));
                if (!Directory.Exists(absolute)) continue;
                foreach (var file in Directory.EnumerateFiles(absolute, pattern,
                             recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                {
                    // The remainder starts with a separator, which Normal strips, so
                    // "common/x.txt" comes out the same from every layer.
                    var relative = Normal(file.Substring(absolute.Length));
                    var path = top.Length == 0 ? relative : top + "/" + relative;
                    var directory = DirectoryOf(path);
                    // A later layer's file of the same path, compared ignoring case, overwrites
                    // the earlier entry, which is how a mod's file replaces the game's.
                    found[path] = (file, directory);
                    // Every folder between the file and the top is recorded so the breadth-first
                    // walk below reaches folders that hold only subfolders. The loop stops at the
                    // first folder already known, because its parents were recorded with it. Under
                    // top "common", the file "common/a/b/x.txt" adds "common/a/b" and then
                    // "common/a".
                    for (var d = directory; d.Length > top.Length && known.Add(d); d = DirectoryOf(d)) { }
                }
            }

            // Files are ordered by name within each folder, ignoring case, to match the comparer
            // used everywhere else.
            var filesIn = found.GroupBy(f => f.Value.directory, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderBy(f => FileName(f.Key), StringComparer.OrdinalIgnoreCase)
                    .Select(f => f.Value.absolute).ToList(), StringComparer.OrdinalIgnoreCase);
            var foldersIn = known.Where(d => !string.Equals(d, top, StringComparison.OrdinalIgnoreCase))
                .GroupBy(DirectoryOf, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderBy(FileName, StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);

            var @out = new List<string>(found.Count);
            // The walk lists all of a folder's files before any subfolder's. Folders emptied by a
            // replace_path are still walked and add nothing.
            var queue = new Queue<string>(); queue.Enqueue(top);
            while (queue.Count > 0)
            {
                var directory = queue.Dequeue();
                if (filesIn.TryGetValue(directory, out var files)) @out.AddRange(files);
                if (foldersIn.TryGetValue(directory, out var below))
                    foreach (var d in below) queue.Enqueue(d);
            }
            return @out;
        }

        /// <summary>
        /// The language's localisation files as <see cref="Files"/> gives them,
        /// with the files in a <c>replace/</c> folder moved to the front.
        /// </summary>
        public IReadOnlyList<string> Localisation(string language, string pattern)
        {
            var all = Files("localization/" + language, pattern, recursive: true);
            // Replacement files first, the highest layer's before those below it,
            // each layer's in the order Files gave them.
            var ordered = all.Select((path, order) => (path, order, source: SourceOf(path)))
                .Where(f => IsReplace(f.path, f.source))
                .OrderByDescending(f => f.source).ThenBy(f => f.order).Select(f => f.path).ToList();
            var seen = new HashSet<string>(ordered, StringComparer.OrdinalIgnoreCase);
            // Matching ignores case, in the same way Files builds its keys, so no path appears
            // twice.
            return ordered.Concat(all.Where(p => !seen.Contains(p))).ToList();
        }

        /// <summary>
        /// Only the localisation files that sit in a <c>replace/</c> folder of
        /// their layer.
        /// </summary>
        public IReadOnlyList<string> ReplacingLocalisation(string language, string pattern)
            => Localisation(language, pattern).Where(path => IsReplace(path, SourceOf(path))).ToList();

        /// <summary>Whether a path in <see cref="Files"/>' answer is from a mod,
        /// which is what makes it worth naming to the player when it is wrong.</summary>
        public bool FromMod(string path) => SourceOf(path) > 0;

        // --- lookup ---

        /// <summary>The file at a path relative to the game folder, or null.
        /// A file absent from a mod's own folder does not take the game's away,
        /// and a mod's replace_path over the file's folder removes what the
        /// layers below had there.</summary>
        public string File(string relativePath)
        {
            var normal = Normal(relativePath);
            var directory = DirectoryOf(normal);
            string chosen = null;
            for (var source = 0; source < _roots.Length; source++)
            {
                // The reset comes before this layer's own check, so a layer that replaces a folder
                // and also has the file still answers. With the game and mod 1 both holding
                // "common/a.txt", and mod 2 replacing "common" without the file, the answer is
                // null.
                if (_replaced[source].Contains(directory)) chosen = null;
                var absolute = Path.Combine(_roots[source], OnDisk(normal));
                // A layer without the file leaves the lower layer's choice standing; only a
                // replace_path clears it.
                if (System.IO.File.Exists(absolute)) chosen = absolute;
            }
            return chosen;
        }

        /// <summary>Whether any layer has the folder.</summary>
        public bool HasFolder(string folder)
        {
            var relative = Normal(folder);
            return _roots.Any(root => Directory.Exists(Path.Combine(root, OnDisk(relative))));
        }

        /// <summary>The base game alone, or each mod's name, version and Workshop id, for the title.</summary>
        public string Describe()
            => Mods.Count == 0 ? "the base game alone"
                : "the base game and " + string.Join(", ", Mods.Select(m => m.Name + (string.IsNullOrWhiteSpace(m.Version) ? string.Empty : " " + m.Version)
                    + (string.IsNullOrWhiteSpace(m.RemoteId) ? string.Empty : " (Workshop " + m.RemoteId + ")")));

        // --- internals ---

        private static Ck3Files Read(string exePath, string game, string userFolder, string list)
        {
            string json;
            DateTime stamp;
            try
            {
                if (!System.IO.File.Exists(list))
                    return new Ck3Files(exePath, game, Array.Empty<Ck3Mod>(), "the base game alone", new[] { list + " is not there" });
                json = System.IO.File.ReadAllText(list, Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new Ck3Files(exePath, game, Array.Empty<Ck3Mod>(), "the base game alone", new[] { list + " could not be read: " + e.Message });
            }
            // This local time only labels Source. The cache goes by the stamp's UTC ticks.
            stamp = System.IO.File.GetLastWriteTime(list);

            var mods = new List<Ck3Mod>(); var problems = new List<string>();
            foreach (var path in EnabledMods(json))
            {
                // Relative descriptor paths in the list are resolved against the user folder.
                var found = ReadDescriptor(
                    Path.IsPathRooted(path) ? path : Path.Combine(userFolder, path), userFolder, out var problem);
                if (problem != null) problems.Add(problem);
                if (found != null) mods.Add(found);
            }
            return new Ck3Files(exePath, game, mods, "dlc_load.json, written " + stamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), problems);
        }

        /// <summary>
        /// What the disk shows of the list and of each mod named in it, by size
        /// and time: the same stamp is the same answer, so it is not worked out
        /// twice.
        /// </summary>
        private static string Stamp(string exePath, string list)
        {
            var stamp = new StringBuilder(exePath).Append('|').Append(list).Append('|');
            try
            {
                var file = new FileInfo(list);
                if (!file.Exists) return stamp.Append("none").ToString();
                // Size and UTC ticks both count, so a rewrite within the clock's resolution that
                // changes the length is still seen.
                stamp.Append(file.Length).Append('@').Append(file.LastWriteTimeUtc.Ticks);
                var directory = Path.GetDirectoryName(list) ?? string.Empty;
                foreach (var mod in EnabledMods(System.IO.File.ReadAllText(list, Encoding.UTF8)))
                {
                    var descriptor = Path.IsPathRooted(mod) ? mod : Path.Combine(directory, mod);
                    // Each descriptor's size and time count, so editing one mod's descriptor alone
                    // invalidates the cache.
                    stamp.Append('|').Append(mod).Append('@').Append(AsOnDisk(descriptor));
                    // The mod's folder and the descriptor.mod inside it count too,
                    // so a folder that appears or a changed descriptor is read again.
                    if (System.IO.File.Exists(descriptor))
                    {
                        // The descriptor's path is resolved against the list's folder, the same
                        // folder Read resolves against, so the stamp follows the same root Read
                        // will use.
                        var root = RootNamed(Entries(System.IO.File.ReadAllText(descriptor, Encoding.UTF8)), directory);
                        if (root is not null)
                            stamp.Append('|').Append(root).Append(Directory.Exists(root) ? "@there" : "@not there")
                                .Append('|').Append(AsOnDisk(Path.Combine(root, "descriptor.mod")));
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { stamp.Append("unreadable"); }
            return stamp.ToString();
        }

        private static string AsOnDisk(string path)
        {
            var file = new FileInfo(path);
            return !file.Exists ? "none" : file.Length.ToString(CultureInfo.InvariantCulture) + "@" + file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        private static string RootNamed(List<(string key, string value)> entries, string userFolder)
        {
            var path = First(entries, "path");
            if (string.IsNullOrWhiteSpace(path)) return null;
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(userFolder, path));
        }

        /// <summary>Which layer answers for a path: the game's is 0, and each
        /// mod is one above, in step with <see cref="_roots"/>.</summary>
        private int SourceOf(string path)
        {
            var full = Path.GetFullPath(path);
            for (var source = _roots.Length - 1; source >= 0; source--)
            {
                var root = Path.GetFullPath(_roots[source]).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                // The root gets a trailing separator, so a mod root "mods/a" does not claim
                // "mods/ab/x.txt". The search runs from the top layer down, so when one root sits
                // inside another, the higher layer is credited.
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return source;
            }
            return -1;
        }

        /// <summary>Whether a file is under a language's replace folder in its layer.</summary>
        private bool IsReplace(string path, int source)
        {
            if (source < 0) return false;
            var root = Path.GetFullPath(_roots[source]).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Relative to its layer, "localization/english/replace/x.yml" splits into four parts,
            // with "replace" third. Requiring more than three parts means only a file inside the
            // replace folder counts, not a file named "replace".
            var parts = Normal(Path.GetFullPath(path).Substring(root.Length)).Split('/');
            return parts.Length > 3 && string.Equals(parts[2], "replace", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The game's folder: <c>game</c> in the folder above the one the
        /// executable sits in.
        /// </summary>
        private static string GameFolder(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath)) return null;
            var binaries = Path.GetDirectoryName(exePath);
            // An exe at "<install>/binaries/<exe>" gives "<install>/game". A path without two
            // folder levels gives null.
            var install = binaries is null ? null : Path.GetDirectoryName(binaries);
            return install is null ? null : Path.Combine(install, "game");
        }

        /// <summary>The descriptor is a list of <c>key="value"</c> lines, read
        /// after the comments are dropped.</summary>
        private static List<(string key, string value)> Entries(string text)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n').Select(WithoutComment);
            return DescriptorEntry.Matches(string.Join("\n", lines)).Cast<Match>()
                .Select(m => (m.Groups["key"].Value, m.Groups["value"].Value)).ToList();
        }

        /// <summary>A <c>#</c> starts a comment outside a quoted value, which is
        /// where a path might hold one.</summary>
        private static string WithoutComment(string line)
        {
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                // Each quote flips the state, so a "#" inside a quoted path stays part of the
                // value.
                if (line[i] == '"') quoted = !quoted;
                else if (line[i] == '#' && !quoted) return line.Substring(0, i);
            }
            return line;
        }

        /// <summary>
        /// The first occurrence wins, and keys are compared with case.
        /// </summary>
        private static string First(List<(string key, string value)> entries, string key)
            => entries.Where(e => e.key == key).Select(e => e.value).FirstOrDefault();

        private static List<string> All(List<(string key, string value)> entries, string key)
            => entries.Where(e => e.key == key).Select(e => e.value).ToList();

        /// <summary>JSON string escapes: <c>\n</c> and <c>\t</c>, and any other
        /// escaped character as itself.</summary>
        private static string Unescape(string value)
        {
            var sb = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    i++;
                    // An escaped quote or backslash becomes the character itself. A lone backslash
                    // at the very end is kept as it is.
                    sb.Append(value[i] switch { 'n' => '\n', 't' => '\t', var c => c });
                }
                else sb.Append(value[i]);
            }
            return sb.ToString();
        }

        /// <summary>Forward slashes, no leading or trailing one: how a path relative
        /// to the game folder is written everywhere in it.</summary>
        private static string Normal(string path) => (path ?? string.Empty).Replace('\\', '/').Trim().Trim('/');

        /// <summary>A path relative to the game folder written with what this
        /// system uses to divide one folder from the next.</summary>
        private static string OnDisk(string relative) => relative.Replace('/', Path.DirectorySeparatorChar);

        private static string DirectoryOf(string relative)
        {
            var at = relative.LastIndexOf('/');
            // A path with no slash lies directly in the game folder, so its folder is the empty
            // string.
            return at < 0 ? string.Empty : relative.Substring(0, at);
        }

        private static string FileName(string relative)
        {
            var at = relative.LastIndexOf('/');
            return at < 0 ? relative : relative.Substring(at + 1);
        }

        private static readonly Regex EnabledModsBlock = new("\"enabled_mods\"\\s*:\\s*\\[(?<list>[^\\]]*)\\]", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex JsonString = new("\"(?<s>(?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);
        /// <summary>
        /// Only these keys match, and only at the start of a line with a quoted value on that same
        /// line. Blocks such as a list in braces give no entries.
        /// </summary>
        private static readonly Regex DescriptorEntry = new("^[ \\t]*(?<key>name|path|archive|version|remote_file_id|replace_path)[ \\t]*=[ \\t]*\"(?<value>[^\"]*)\"", RegexOptions.Compiled | RegexOptions.Multiline);
        private static readonly object MountedLock = new();
    }
}
