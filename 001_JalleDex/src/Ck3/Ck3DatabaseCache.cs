using System.Text.Json;

using JalleDex.Core;

namespace JalleDex.Ck3;

/// <summary>
/// The address of each database, and the virtual tables, remembered on disk.
/// </summary>
/// <remarks>
/// The virtual tables are keyed to the game's build and executable; the databases also to the
/// process and its module base. Another build or executable starts a fresh entry.
/// </remarks>
public sealed class Ck3DatabaseCache
{
    private readonly string _path;

    /// <summary>
    /// A missing hash is stored and compared as empty. The hash is compared regardless of case; the
    /// build is compared exactly.
    /// </summary>
    private static bool For(Entry entry, Ck3Layout layout) =>
        entry.Build == layout.Build &&
        string.Equals(entry.Executable, layout.Sha256 ?? string.Empty, StringComparison.OrdinalIgnoreCase);

	/// <summary>The device-wide file.</summary>
	public static string DefaultPath => JalleDexPaths.File("ck3-databases.json");

    /// <param name="path">Tests' file; <see langword="null"/> is the device-wide default.</param>
    public Ck3DatabaseCache(string path = null) => _path = path ?? DefaultPath;

	/// <summary>
	/// The file holds a single entry. Saving for another build or executable replaces it entirely.
	/// </summary>
	private sealed class Entry
	{
		public int Pid { get; set; }
		public long ModuleBase { get; set; }
		public string Build { get; set; } = string.Empty;
		public string Executable { get; set; } = string.Empty;

		public Dictionary<string, List<long>> Databases { get; set; } = new();

		/// <summary>The virtual tables, by name.</summary>
		public Dictionary<string, List<long>> Vtables { get; set; } = new();
	}

    /// <summary>The file this cache reads and writes.</summary>
    public string FilePath => _path;

    /// <summary>The databases this process and this executable had — or none.</summary>
    public Dictionary<string, IReadOnlyList<long>> Load(int pid, long moduleBase, Ck3Layout layout)
    {
        if (layout == null) throw new ArgumentNullException(nameof(layout));
        try
        {
            if (!File.Exists(_path)) return null;
            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(_path));
            // Database addresses hold only within the process and module base they were found in,
            // so any other pid or base gets nothing.
            if (entry == null || entry.Pid != pid || entry.ModuleBase != moduleBase || !For(entry, layout)) return null;

            var databases = new Dictionary<string, IReadOnlyList<long>>();
            foreach (var (name, value) in entry.Databases) databases[name] = value;
            return databases;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The virtual tables saved for this build and executable, or <see langword="null"/>. Needs no live process.</summary>
	public Dictionary<string, List<long>> LoadVtables(Ck3Layout layout)
    {
        if (layout == null) throw new ArgumentNullException(nameof(layout));
        var entry = Read();
        // An entry with no vtables counts as having none.
        return entry != null && For(entry, layout) && entry.Vtables.Count > 0 ? entry.Vtables : null;
    }

    public void SaveVtables(Ck3Layout layout, IReadOnlyDictionary<string, IReadOnlyList<long>> vtables)
    {
        if (layout == null) throw new ArgumentNullException(nameof(layout));
        var entry = Read() ?? new Entry();
        // A matching entry keeps its pid, base and databases. A mismatched entry is dropped, its
        // databases included.
        if (!For(entry, layout)) entry = New(layout);
        // The lists are copied, so later changes by the caller do not reach the stored entry.
        foreach (var (name, value) in vtables) entry.Vtables[name] = new List<long>(value);
        Write(entry);
    }

    public void Save(int pid, long moduleBase, Ck3Layout layout, IReadOnlyDictionary<string, IReadOnlyList<long>> databases)
    {
        if (layout == null) throw new ArgumentNullException(nameof(layout));
        var mine = Read();
        var entry = New(layout);
        entry.Pid = pid;
        entry.ModuleBase = moduleBase;
        // Save replaces the databases outright but keeps any vtables saved for the same build and
        // executable.
        if (mine != null && For(mine, layout)) entry.Vtables = mine.Vtables;
        foreach (var (name, value) in databases) entry.Databases[name] = new List<long>(value);
        Write(entry);
    }

    private static Entry New(Ck3Layout layout) => new() { Build = layout.Build, Executable = layout.Sha256 ?? string.Empty };

    private Entry Read()
    {
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<Entry>(File.ReadAllText(_path)) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private void Write(Entry entry)
    {
        try { AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
