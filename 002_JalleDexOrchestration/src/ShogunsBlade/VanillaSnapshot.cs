/*
 * Reads reference data from a Bannerlord install. NativeEngineData.Read loads five XML tables from
 * Native's ModuleData into case-sensitive sets of ids, and refuses when any table is missing.
 * ShokuhoClips indexes every .tpac package in one folder by resource name on first use. Has checks
 * that a name is present, and Names scans the metadata bytes of every resource with that name for
 * runs of ASCII identifier characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalleDex.Orchestration.ShogunsBlade;

/// The engine's name tables, read from the install: ids (case-sensitive) for the usage sets,
/// the movement sets, the actions and the sound tags.
internal sealed class NativeEngineData {
    /// <summary>
    /// The constants it lists are declared further down, which is fine because const values are
    /// fixed at compile time.
    /// </summary>
    public static readonly IReadOnlyList<string> Files = Array.AsReadOnly(new[]{UsageSetsFile, FullMovementSetsFile, MovementSetsFile, ActionTypesFile, SoundsFile});

    public required HashSet<string> UsageSets { get; init; }
    public required HashSet<string> FullMovementSets { get; init; }
    public required HashSet<string> MovementSets { get; init; }
    public required HashSet<string> Actions { get; init; }
    public required HashSet<string> Sounds { get; init; }

    private const string UsageSetsFile = "item_usage_sets.xml";
    private const string FullMovementSetsFile = "full_movement_sets.xml";
    private const string MovementSetsFile = "movement_sets.xml";
    private const string ActionTypesFile = "action_types.xml";
    private const string SoundsFile = "module_sounds.xml";

    public static NativeEngineData Read(string bannerlord) {
        string folder = Path.Combine(bannerlord, "Modules", "Native", "ModuleData");
        // Throws on the first missing table, so no partial NativeEngineData is ever built.
        HashSet<string> Ids(string file, string tag, string key) {
            string path = Path.Combine(folder, file);
            if (!File.Exists(path))
                throw ShogunateEditionBuilder.Refuse($"Bannerlord's Native has no ModuleData/{file}.");
            // Elements whose key attribute is absent or empty are dropped, and duplicate ids
            // collapse into one set entry.
            return EtElement.ParseFile(path).Iter(tag).Select(e => e.Get(key)).Where(v => !string.IsNullOrEmpty(v)).Select(v => v!).ToHashSet(StringComparer.Ordinal);
        }
        return new NativeEngineData {
            UsageSets = Ids(UsageSetsFile, "item_usage_set", "id"),
            FullMovementSets = Ids(FullMovementSetsFile, "full_movement_set", "id"),
            MovementSets = Ids(MovementSetsFile, "movement_set", "id"),
            Actions = Ids(ActionTypesFile, "action", "name"),
            Sounds = Ids(SoundsFile, "module_sound", "name"),
        };
    }
}

/// The named resources that the game's own asset packages carry.
internal sealed class ShokuhoClips {
    private readonly string _packages;
    /// <summary>
    /// Stays null until the first Has or Names call builds it.
    /// </summary>
    private Dictionary<string, List<TpacExtractor.Resource>>? _byName;

    public ShokuhoClips(string packages) => _packages = packages;

    public bool Has(string name) => ByName().ContainsKey(name);

    /// Identifier-shaped strings (three or more word characters) riding in a resource's metadata.
    public IReadOnlyList<string> Names(string name) {
        // An unknown name gives an empty list instead of an error.
        if (!ByName().TryGetValue(name, out List<TpacExtractor.Resource>? records)) return Array.Empty<string>();
        var found = new List<string>();
        foreach (TpacExtractor.Resource record in records) {
            ReadOnlySpan<byte> m = record.Metadata;
            int at = -1;
            // Running one past the end flushes a run that reaches the last byte.
            for (int i = 0; i <= m.Length; i++) {
                // The `is` pattern binds before `&&`, so only m[i] is tested against digits,
                // letters and underscore.
                bool word = i < m.Length && m[i] is (>= 0x30 and <= 0x39) or (>= 0x41 and <= 0x5A) or (>= 0x61 and <= 0x7A) or 0x5F;
                if (word) { if (at < 0) at = i; continue; }
                if (at >= 0) {
                    // For metadata bytes "ab_1,x", "ab_1" is kept and "x" is dropped for being
                    // shorter than three. Repeats are kept, in record order.
                    if (i - at >= 3) found.Add(System.Text.Encoding.ASCII.GetString(m.Slice(at, i - at)));
                    at = -1;
                }
            }
        }
        return found;
    }

    private Dictionary<string, List<TpacExtractor.Resource>> ByName() {
        if (_byName is null) {
            _byName = new Dictionary<string, List<TpacExtractor.Resource>>(StringComparer.Ordinal);
            // Sorting the package paths fixes the order of resources within each name's list.
            foreach (TpacExtractor.Resource r in PyPaths.Sorted(PyPaths.Glob(_packages, "*.tpac")).SelectMany(TpacExtractor.ReadTable)) {
                // The same name in several packages gathers every record under one key.
                if (!_byName.TryGetValue(r.Name, out List<TpacExtractor.Resource>? list)) _byName[r.Name] = list = new List<TpacExtractor.Resource>();
                list.Add(r);
            }
        }
        return _byName;
    }
}
