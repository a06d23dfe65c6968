using System.Globalization;
using System.Text.RegularExpressions;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// The game's terrain assignment — <c>common/province_terrain/00_province_terrain.txt</c>.
/// Numbered lines assign a terrain to a province, and <c>default_</c>
/// keys give the fallbacks. Where an ID is assigned more than once,
/// the last line read wins.
/// </summary>
public sealed class Ck3ProvinceTerrain
{
    private const string TerrainFile = "00_province_terrain.txt";

    /// <summary>
    /// Anchored at line start, with lowercase names only. Anything after the terrain name on the
    /// line is ignored.
    /// </summary>
    private static readonly Regex Entry = new(
        @"^\s*(\d+)\s*=\s*([a-z_]+)", RegexOptions.Compiled);
    private static readonly Regex Default = new(
        @"^\s*(default_[a-z_]+)\s*=\s*([a-z_]+)", RegexOptions.Compiled);

    private readonly Dictionary<int, string> _byProvince;
    private readonly Dictionary<string, string> _defaults;

    private Ck3ProvinceTerrain(
        Dictionary<int, string> byProvince, Dictionary<string, string> defaults)
    {
        _byProvince = byProvince;
        _defaults = defaults;
    }

    /// <summary>How many provinces carry an assignment.</summary>
    public int Count => _byProvince.Count;

    /// <summary>The provinces with an assignment, for audit.</summary>
    public IReadOnlyCollection<int> ProvinceIds => _byProvince.Keys;

    /// <summary>
    /// The fallback for land provinces named by no assignment.
    /// </summary>
    public string DefaultLand =>
        _defaults.TryGetValue("default_land", out string land) ? land : null;
    /// <summary>The sea fallback.</summary>
    public string DefaultSea =>
        _defaults.TryGetValue("default_sea", out string sea) ? sea : null;

    /// <summary>
    /// The assignment CK3 gives this generation, or <c>null</c> where
    /// the install has none.
    /// </summary>
    public static Ck3ProvinceTerrain Load(Ck3Files files)
    {
        if (files is null || !files.HasFolder("common/province_terrain"))
        {
            return null;
        }
        return LoadFile(files.File(
            @"common/province_terrain/00_province_terrain.txt"));
    }

    /// <summary>Reads the assignment from a directory, for tests.</summary>
    public static Ck3ProvinceTerrain LoadFrom(string directory) =>
        LoadFile(Path.Combine(directory, TerrainFile));

    private static Ck3ProvinceTerrain LoadFile(string path)
    {
        var byProvince = new Dictionary<int, string>();
        // Default keys are looked up case-insensitively.
        var defaults =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing file gives an empty assignment, not null. Load returns null only when the
        // folder itself is absent.
        if (path is null || !File.Exists(path))
        {
            return new(byProvince, defaults);
        }

        foreach (string raw in File.ReadAllLines(path))
        {
            // Comments are stripped line by line, so each assignment must sit on one line to be
            // read.
            string line = Ck3Script.WithoutComments(raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }
            Match m = Default.Match(line);
            if (m.Success)
            {
                defaults[m.Groups[1].Value] = m.Groups[2].Value;
                continue;
            }
            m = Entry.Match(line);
            // The pattern allows only digits. An ID too large for int fails TryParse, and its line
            // is dropped.
            if (m.Success && int.TryParse(m.Groups[1].Value,
                NumberStyles.Integer, CultureInfo.InvariantCulture,
                out int id))
            {
                // Indexer assignment means a later line for the same ID replaces the earlier one.
                byProvince[id] = m.Groups[2].Value;
            }
        }
        return new(byProvince, defaults);
    }

    /// <summary>The assigned terrain name, or <c>null</c> for an unlisted ID.</summary>
    public string TerrainOf(int province) =>
        _byProvince.TryGetValue(province, out string name) ? name : null;

    /// <summary>
    /// The province's battle-relevant class, mapped from the game's
    /// terrain name.
    /// </summary>
    public TerrainKind KindOf(int province) =>
        Ck3Terrain.Of(TerrainOf(province));
}
