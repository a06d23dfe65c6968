namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>A module the builds take content from, pinned by its id and the workshop item it comes as.</summary>
public sealed record LockedModule(string Id, string WorkshopId)
{
    public static LockedModule Shokuho { get; } = new("Shokuho", ShogunsBladeInstall.ShokuhoWorkshopId);

    // The workshop item of Dreams of Legends is not written anywhere in this source; only its module folder is.
    public static LockedModule DreamsOfLegends { get; } = new("ShokuhoLegends", string.Empty);
}

/// <summary>What a build takes from Shokuho (or Dreams of Legends): the items, crafting pieces, templates and weapon descriptions.</summary>
public sealed class ShokuhoChosen
{
    public List<EtElement> Items { get; } = [];
    public List<EtElement> Pieces { get; } = [];
    public List<EtElement> Templates { get; } = [];
    public List<EtElement> Descriptions { get; } = [];
}

/// <summary>The Shogunate Edition's further items: Shokuho's, Dreams of Legends', and those left out with why.</summary>
public sealed record ShogunateEditionExtras(IReadOnlyList<string> Shokuho, IReadOnlyList<string> Dreams, IReadOnlyList<string> LeftOut);

/// <summary>An installed Shokuho (or Dreams of Legends) as read: its version, its workshop item, its files as a lock would list them, and its XML.</summary>
public sealed record ShokuhoSource(string Version, string WorkshopId, PyDict Description, IReadOnlyDictionary<string, byte[]> Xml);

/// <summary>The installed Shokuho is not the one the lock pins.</summary>
public sealed class ShokuhoChangedException(IReadOnlyList<string> differences)
    : ShogunsBladeBuildException("Shokuho differs from its lock: " + string.Join("; ", differences.Take(5)))
{
    public IReadOnlyList<string> Differences { get; } = differences;
}

/// <summary>The installed Dreams of Legends is not the one its lock pins.</summary>
public sealed class DreamsOfLegendsChangedException(IReadOnlyList<string> differences)
    : ShogunsBladeBuildException("Dreams of Legends differs from its lock: " + string.Join("; ", differences.Take(5)))
{
    public IReadOnlyList<string> Differences { get; } = differences;
}

/// <summary>Reads an installed module the builds take from, and checks it against the lock that pins it.</summary>
public static class ShokuhoLock
{
    /// <summary>The lowercase SHA-256 of a file, telling <paramref name="read"/> each run of bytes read.</summary>
    public static string HashFile(string path, Action<int>? read = null)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var stream = File.OpenRead(path);
        var buffer = new byte[1 << 16];
        int n;
        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            sha.TransformBlock(buffer, 0, n, null, 0);
            read?.Invoke(n);
        }
        sha.TransformFinalBlock(buffer, 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    /// <summary>The module's XML files under ModuleData, by their '/'-separated path.</summary>
    public static IReadOnlyDictionary<string, byte[]> ReadXml(string source) =>
        PyPaths.Sorted(PyPaths.RGlob(Path.Combine(source, "ModuleData"), "*.xml").Where(File.Exists))
            .ToDictionary(path => PyPaths.RelativePosix(source, path), File.ReadAllBytes, StringComparer.Ordinal);

    public static ShokuhoSource Read(string source, Action<long, long> progress) => Read(source, LockedModule.Shokuho, progress);

    /// <summary>Reads the module at <paramref name="source"/>: its manifest's version and its ModuleData files, hashed.</summary>
    public static ShokuhoSource Read(string source, LockedModule module, Action<long, long> progress)
    {
        var manifest = EtElement.ParseFile(Path.Combine(source, "SubModule.xml"));
        if (manifest.Find("Id")?.Get("value") != module.Id)
            throw new ShogunsBladeBuildException($"{source} is not {module.Id}.");
        string version = manifest.Find("Version")?.Get("value") ?? string.Empty;
        var paths = PyPaths.Sorted(PyPaths.RGlob(Path.Combine(source, "ModuleData"), "*.xml").Where(File.Exists));
        long total = paths.Sum(path => new FileInfo(path).Length), done = 0;
        var files = new List<object?>();
        foreach (string path in paths)
        {
            var file = new PyDict
            {
                { "path", PyPaths.RelativePosix(source, path) },
                { "bytes", new FileInfo(path).Length },
                { "sha256", HashFile(path, read => progress(done += read, total)) },
            };
            files.Add(file);
        }
        var description = new PyDict
        {
            { "module_id", module.Id }, { "workshop_id", module.WorkshopId }, { "version", version }, { "files", files },
        };
        return new ShokuhoSource(version, module.WorkshopId, description, ReadXml(source));
    }

    /// <summary>How the installed module differs from its lock; empty when it is the one pinned.</summary>
    public static IReadOnlyList<string> Verify(PyDict locked, PyDict installed)
    {
        var differences = new List<string>();
        foreach (string field in new[] { "module_id", "version" })
            if (!PyValue.Equal(locked[field], installed[field]))
                differences.Add($"{field} is {installed[field]}, the lock's {locked[field]}");
        var have = ((installed["files"] as List<object?>) ?? []).OfType<PyDict>()
            .ToDictionary(file => (string)file["path"]!, StringComparer.Ordinal);
        foreach (PyDict file in ((locked["files"] as List<object?>) ?? []).OfType<PyDict>())
        {
            string path = file["path"] as string ?? string.Empty;
            if (!have.TryGetValue(path, out var found)) differences.Add(path + " is missing");
            else if (!PyValue.Equal(file["sha256"], found["sha256"]) || !PyValue.Equal(file["bytes"], found["bytes"]))
                differences.Add(path + " changed");
        }
        return differences;
    }
}

/// <summary>The game's own prefab set that a map build copies is not the one that was reviewed.</summary>
public sealed class NativeSetChangedException(string set, string file, string? found, string reviewed)
    : ShogunsBladeBuildException($"The game's {set} in {file} is not the one reviewed (found {found ?? "none"}, reviewed {reviewed}).")
{
    public string Set { get; } = set;
    public string File { get; } = file;
}
