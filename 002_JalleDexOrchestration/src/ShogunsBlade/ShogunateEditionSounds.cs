using System.IO;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// A verified wav of the source: its relative path, the file it is copied from, and its hash.
/// </summary>
internal sealed record ShogunateEditionWav(string Path, string Source, string Sha256);

/// <summary>
/// Shokuho's music lock: the wav files the edition has to copy.
/// </summary>
public static class ShogunateEditionSounds
{
    /// <summary>The folder the wavs go to, beside Shokuho's banks.</summary>
    public const string Folder = "ModuleSounds";

    /// <summary>The sound lock the wavs are taken to be.</summary>
    public static PyDict Lock(string shokuho, string version, IEnumerable<string> wavs) => new()
    {
        ["schema_version"] = 1L,
        ["module_id"] = "Shokuho",
        ["workshop_id"] = "3496296180",
        ["version"] = version,
        ["files"] = wavs.Distinct(StringComparer.Ordinal).OrderBy(w => w, StringComparer.Ordinal)
            .Select(wav =>
            {
                string path = Path.Combine(shokuho, Folder, wav);
                return (object)new PyDict
                {
                    // The key always uses a forward slash, whatever the platform, to match the key
                    // Verify looks up. The wavs are deduplicated above because ReadLock refuses a
                    // repeated path.
                    ["path"] = "ModuleSounds/" + wav,
                    ["bytes"] = new FileInfo(path).Length,
                    ["sha256"] = ShokuhoLock.HashFile(path, null),
                };
            }).ToList(),
    };

    /// <summary>The wavs a sound lock names, indexed by path.</summary>
    internal static Dictionary<string, PyDict> ReadLock(PyDict data, ShokuhoSource source)
    {
        // A lock of another module or workshop item is refused before any of its files are read.
        if (!PyValue.Equal(data["schema_version"], 1L) || (data["module_id"] as string) != "Shokuho" ||
            (data["workshop_id"] as string) != source.WorkshopId)
        {
            throw ShogunateEditionBuilder.Refuse("The sound lock is not one of Shokuho's.");
        }
        // A lock written for another Shokuho version is refused even if its files would still
        // match.
        if ((data["version"] as string) != source.Version)
        {
            throw ShogunateEditionBuilder.Refuse(
                $"The sound lock is of Shokuho {data["version"]}, the source lock of {source.Version}.");
        }
        var locked = new Dictionary<string, PyDict>(StringComparer.Ordinal);
        foreach (PyDict entry in (data["files"] as List<object>
            ?? throw ShogunateEditionBuilder.Refuse("The sound lock lists no files.")).Cast<PyDict>())
        {
            string path = entry["path"] as string;
            // TryAdd fails on a repeated path, so duplicates end the read just as a missing path
            // does.
            if (path == null || !locked.TryAdd(path, entry))
            {
                throw ShogunateEditionBuilder.Refuse("The sound lock names a file twice, or a file with no path.");
            }
        }
        return locked;
    }

    /// <summary>
    /// Settles the wavs against the sound lock: the files, sized and hashed.
    /// </summary>
    internal static List<ShogunateEditionWav> Verify(string shokuho, IEnumerable<string> wavs,
        Dictionary<string, PyDict> locked)
    {
        var found = new List<ShogunateEditionWav>();
        var changed = new List<string>();
        foreach (string relative in wavs)
        {
            string path = "ModuleSounds/" + relative;
            string file = Path.Combine(shokuho, Folder, relative);
            // A wav outside the lock stops at once, since there is nothing to check it against.
            if (!locked.TryGetValue(path, out PyDict lockedFile))
            {
                throw ShogunateEditionBuilder.Refuse(
                    $"{path} is not in the edition's sound lock: a JalleDex update is needed to copy it.");
            }
            // Missing and changed files are gathered, not thrown one by one, so a single exception
            // lists them all.
            if (!File.Exists(file))
            {
                changed.Add("missing: " + path);
                continue;
            }
            string sha256 = ShokuhoLock.HashFile(file, null);
            if (!PyValue.Equal(lockedFile["bytes"], new FileInfo(file).Length) ||
                (lockedFile["sha256"] as string) != sha256)
            {
                changed.Add("changed: " + path);
                continue;
            }
            found.Add(new ShogunateEditionWav(relative, file, sha256));
        }
        // One bad file fails the whole set, and no partial list is returned.
        if (changed.Count > 0)
        {
            throw new ShokuhoChangedException(changed);
        }
        return found;
    }
}
