using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// The physical side of a map: which land provinces touch the sea, which connected body of land each of them belongs
/// to, how many river pixels each of them carries, and how many pixels each province has in every cell of a fixed grid.
///
/// All of it comes off `map_data/definition.csv`, `map_data/default.map` and the two images `map_data/provinces.png`
/// and `map_data/rivers.png`. The images are read in one pass, row by row, keeping only the previous row for the
/// neighbour tests. A pixel whose colour is not in the definitions is read as no province.
/// </summary>
public sealed class Ck3ProvinceGeography
{
    /// <summary>
    /// The side, in map pixels, of the square cells <see cref="InSnowCell"/> divides the map into.
    /// </summary>
    public const int SnowCellSize = 64;
    private readonly HashSet<int> _coastal;
    private readonly Dictionary<int, int> _landmass;
    private readonly Dictionary<int, int> _riverPixels;
    private readonly Dictionary<int, ValueTuple<int, int>[]> _snowCells;

    private Ck3ProvinceGeography(HashSet<int> coastal, Dictionary<int, int> landmass, Dictionary<int, int> riverPixels, Dictionary<int, ValueTuple<int, int>[]> snowCells, int mapWidth, int mapHeight, TimeSpan readIn)
    {
        _coastal = coastal;
        _landmass = landmass;
        _riverPixels = riverPixels;
        _snowCells = snowCells;
        MapWidth = mapWidth;
        MapHeight = mapHeight;
        ReadIn = readIn;
    }

    /// <summary>
    /// The time `LoadFiles` took, from reading the definitions to building the result.
    /// </summary>
    public TimeSpan ReadIn { get; }

    /// <summary>The width of the map both pixel maps are in, in pixels.</summary>
    public int MapWidth { get; }

    /// <summary>The height of the map both pixel maps are in, in pixels.</summary>
    public int MapHeight { get; }

    /// <summary>The number of whole cells across the map, which is <see cref="MapWidth"/> over <see cref="SnowCellSize"/>.</summary>
    public int SnowColumns => MapWidth / SnowCellSize;

    /// <summary>
    /// The number of whole cells down the map, which is <see cref="MapHeight"/> over <see cref="SnowCellSize"/>; a
    /// partial cell at the edge is left out.
    /// </summary>
    public int SnowRows => MapHeight / SnowCellSize;

    /// <summary>
    /// The provinces that have pixels in one cell, each as (province, pixel count) and ordered by province, or an
    /// empty list for a cell outside the grid or with none. Rows are counted from the bottom of the image.
    /// </summary>
    public IReadOnlyList<ValueTuple<int, int>> InSnowCell(int column, int row) =>
        (uint)column < SnowColumns && (uint)row < SnowRows && _snowCells.TryGetValue(row * SnowColumns + column, out var cell) ? cell : [];

    /// <summary>The number of land provinces that touch a sea province.</summary>
    public int CoastalCount => _coastal.Count;

    /// <summary>Whether a land province touches a sea province.</summary>
    public bool IsCoastal(int province) => _coastal.Contains(province);

    /// <summary>The number of land provinces in the same connected body of land as this one, or 0 for a province that is not land.</summary>
    /// <remarks>
    /// Land provinces and river provinces that touch join one body, so two banks of a river provinces count as one land.
    /// </remarks>
    public int LandmassOf(int province) => _landmass.GetValueOrDefault(province);

    /// <summary>The number of river pixels (indices 3 to 11 of `rivers.png`) drawn over a land province.</summary>
    public int RiverPixelsIn(int province) => _riverPixels.GetValueOrDefault(province);

    private static readonly Ck3TableCache<Ck3ProvinceGeography> Cached = new(2);

    public static Ck3ProvinceGeography? Load(Ck3Files files)
    {
        if (files is null)
        {
            return null;
        }

        // Only I/O, data and access errors become null; any other exception propagates.
        return Cached.GetOrAdd(files.Key, () =>
        {
            var definitions = files.File("map_data/definition.csv");
            var defaultMap = files.File("map_data/default.map");
            var provincesPng = files.File("map_data/provinces.png");
            var riversPng = files.File("map_data/rivers.png");

            if (definitions is null || defaultMap is null || provincesPng is null || riversPng is null)
            {
                return null;
            }

            try
            {
                return LoadFiles(definitions, defaultMap, provincesPng, riversPng);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                return null;
            }
        });
    }

    /// <summary>The same read against the four files of one `map_data` folder, for a test.</summary>
    public static Ck3ProvinceGeography? LoadFrom(string mapData) =>
        LoadFiles(Path.Combine(mapData, "definition.csv"), Path.Combine(mapData, "default.map"), Path.Combine(mapData, "provinces.png"), Path.Combine(mapData, "rivers.png"));

    private static Ck3ProvinceGeography LoadFiles(string definitions, string defaultMap, string provincesPng, string riversPng)
    {
        var clock = Stopwatch.StartNew();
        var byRgb = ReadDefinitions(definitions);
        var (sea, lakes, rivers) = ReadDeclarations(File.ReadAllText(defaultMap));
        var maxId = 0;
        foreach (var id in byRgb.Values)
        {
            maxId = Math.Max(maxId, id);
        }

        // Every id that `Pair` and `Find` see comes from `byRgb`, so an array sized to the largest
        // defined id is enough. Id 0 is the "no province" slot.
        var parent = new int[maxId + 1];
        for (var i = 0; i < parent.Length; i++)
        {
            parent[i] = i;
        }

        var coastal = new HashSet<int>();
        int Find(int id)
        {
            while (parent[id] != id)
            {
                // Path halving: each step points a node at its grandparent, which keeps later
                // lookups short.
                parent[id] = parent[parent[id]];
                id = parent[id];
            }

            return id;
        }

        // 0 stands for a pixel whose colour is not defined.
        bool IsLand(int id) => id > 0 && !sea.Contains(id) && !lakes.Contains(id) && !rivers.Contains(id);
        bool Connects(int id) => IsLand(id) || rivers.Contains(id);

        void Pair(int a, int b)
        {
            // Pixels of the same province and undefined colours pair with nothing.
            if (a == b || a == 0 || b == 0)
            {
                return;
            }

            // A land and sea pair only marks the land province as coastal and returns, so sea
            // never joins a body. Lakes neither join nor mark coast.
            if (IsLand(a) && sea.Contains(b))
            {
                coastal.Add(a);
                return;
            }

            if (IsLand(b) && sea.Contains(a))
            {
                coastal.Add(b);
                return;
            }

            // River provinces join too, so land on both banks of a river ends up under one root.
            if (Connects(a) && Connects(b))
            {
                var ra = Find(a);
                var rb = Find(b);
                if (ra != rb)
                {
                    parent[ra] = rb;
                }
            }
        }

        var riverPixels = new Dictionary<int, int>();
        // Pixel counts per (cell, province): the cell in the high half of the key, the province in the low half.
        var progress = new Dictionary<long, int>();
        using var provinces = Ck3Png.Open(provincesPng);
        using var riverMap = Ck3Png.Open(riversPng);
        // The river map has to be paletted and the same size as the province map, because both are
        // indexed by the same x.
        if (!provinces.IsTruecolour || riverMap.ColourType != 3 || provinces.Width != riverMap.Width || provinces.Height != riverMap.Height)
        {
            throw new InvalidDataException("provinces.png and rivers.png are not the maps this reads");
        }

        var width = provinces.Width;
        var bpp = provinces.BytesPerPixel;
        var previous = new int[width];
        var current = new int[width];
        var columns = width / SnowCellSize;
        var rows = provinces.Height / SnowCellSize;
        for (var y = 0; y < provinces.Height; y++)
        {
            var prow = provinces.NextRow();
            var rrow = riverMap.NextRow();
            // -1 never equals a 24-bit colour, so the first pixel of a row is always looked up.
            // After that, a run of the same colour skips the dictionary.
            var lastColour = -1;
            var last = 0;
            for (var x = 0; x < width; x++)
            {
                // This is packed the same way as in `ReadDefinitions`, so the colour keys match.
                var rgb = (prow[x * bpp] << 16) | (prow[(x * bpp) + 1] << 8) | prow[(x * bpp) + 2];
                if (rgb != lastColour)
                {
                    last = byRgb.TryGetValue(rgb, out var id) ? id : 0;
                    lastColour = rgb;
                }

                current[x] = last;
                // `rrow` is read one byte per pixel as a palette index. Only land provinces
                // collect river pixels.
                if (rrow[x] >= 3 && rrow[x] <= 11 && IsLand(last))
                {
                    riverPixels[last] = riverPixels.GetValueOrDefault(last) + 1;
                }
            }

            // This runs only after the whole row is decoded, so `current[x + 1]` is already
            // filled. Each pixel is paired with its right and upper neighbours, which covers every
            // edge-sharing pair once. Diagonal neighbours are never paired.
            for (var x = 0; x < width; x++)
            {
                var id = current[x];
                if (x + 1 < width)
                {
                    Pair(id, current[x + 1]);
                }

                if (y > 0)
                {
                    Pair(id, previous[x]);
                }
            }

            // Cell rows are counted from the bottom of the image, and the pixels past the last whole cell in either
            // direction are left out. Each row is read in runs of one province, split at the cell edges.
            var cell = (provinces.Height - 1 - y) / SnowCellSize;
            if (cell < rows)
            {
                for (var x = 0; x < columns * SnowCellSize;)
                {
                    var id = current[x];
                    // This is the first pixel of the next cell column, so a run never crosses a
                    // cell edge. At x = 70 it is 128.
                    var run = (x / SnowCellSize + 1) * SnowCellSize;
                    var end = x + 1;
                    while (end < run && current[end] == id)
                    {
                        end++;
                    }

                    if (id > 0)
                    {
                        // The cell index goes in the high 32 bits and the province in the low 32.
                        // Cell 5 and province 1234 give (5 << 32) | 1234. The `(uint)` cast keeps
                        // the id from sign-extending into the cell half.
                        var key = (long)((cell * columns) + (x / SnowCellSize)) << 32 | (uint)id;
                        progress[key] = progress.GetValueOrDefault(key) + (end - x);
                    }

                    x = end;
                }
            }

            (previous, current) = (current, previous);
        }

        // This counts land provinces, not pixels, per root. It must run after every `Pair` call,
        // because roots can still change until then. River provinces connect bodies but are not
        // counted.
        var landBodyPixels = new Dictionary<int, int>();
        foreach (var id in byRgb.Values)
        {
            if (IsLand(id))
            {
                var body = Find(id);
                landBodyPixels[body] = landBodyPixels.GetValueOrDefault(body) + 1;
            }
        }

        var landmass = new Dictionary<int, int>();
        foreach (var id in byRgb.Values)
        {
            if (IsLand(id))
            {
                landmass[id] = landBodyPixels[Find(id)];
            }
        }

        // One array of (province, pixels) per cell, ordered by province.
        var snowCells = progress.GroupBy(kv => (int)(kv.Key >> 32)).ToDictionary(g => g.Key, g => g.Select(run => new ValueTuple<int, int>((int)unchecked((uint)run.Key), run.Value)).OrderBy(p => p.Item1).ToArray());
        return new Ck3ProvinceGeography(coastal, landmass, riverPixels, snowCells, width, provinces.Height, clock.Elapsed);
    }

    private static Dictionary<int, int> ReadDefinitions(string path)
    {
        var byRgb = new Dictionary<int, int>();
        foreach (var raw in File.ReadLines(path))
        {
            var trimmed = raw.Trim();
            if (trimmed.Length == 0 || trimmed[0] == '#')
            {
                continue;
            }

            var fields = trimmed.Split(';');
            // Ids of 0 or below are dropped because 0 means no province.
            if (fields.Length < 4 || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id <= 0)
            {
                continue;
            }

            // `byte.TryParse` rejects a channel above 255, which skips the line.
            if (!byte.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) || !byte.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g) || !byte.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b))
            {
                continue;
            }

            // When two lines share a colour, the later one wins.
            byRgb[(r << 16) | (g << 8) | b] = id;
        }

        return byRgb;
    }

    private static readonly Regex Declared = new(
        @"^\s*(sea_zones|lakes|impassable_seas|river_provinces)\s*=\s*(RANGE|LIST)\s*\{([^}]*)\}", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <remarks>
    /// `sea_zones` and `impassable_seas` are both read as sea; `river_provinces` are kept apart from the sea and the lakes.
    /// </remarks>
    private static ValueTuple<HashSet<int>, HashSet<int>, HashSet<int>> ReadDeclarations(string text)
    {
        var sea = new HashSet<int>();
        var lakes = new HashSet<int>();
        var rivers = new HashSet<int>();
        // Comments are stripped first, so a commented-out declaration is ignored.
        foreach (Match m in Declared.Matches(Ck3Script.WithoutComments(text)))
        {
            var set = m.Groups[1].Value switch
            {
                "lakes" => lakes,
                "river_provinces" => rivers,
                _ => sea,
            };

            var numbers = new List<int>();
            foreach (var token in m.Groups[3].Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                {
                    numbers.Add(n);
                }
            }

            // RANGE is inclusive: `RANGE { 5 8 }` adds 5, 6, 7 and 8. A RANGE without exactly two
            // numbers is read as a list.
            if (m.Groups[2].Value == "RANGE" && numbers.Count == 2)
            {
                for (var id = numbers[0]; id <= numbers[1]; id++)
                {
                    set.Add(id);
                }
            }
            else
            {
                set.UnionWith(numbers);
            }
        }

        return (sea, lakes, rivers);
    }
}
