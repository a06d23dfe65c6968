using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>The inputs CK3's map snow is drawn from. <see cref="Look"/> holds the snow settings and the
/// winter defines. <see cref="Noise"/> is the noise that gfx/map/textures/snow_mask.dds carries at its mip
/// level 3. <see cref="Spot"/> gives one battle place's position, height and snow cover, as read from the
/// mask's red channel.</summary>
public sealed class Ck3MapSnowGround
{
  /// <summary>
  /// One entry per install key. An entry holds either a loaded ground with an empty problem or a
  /// null ground with the read's error message, so a failed read is kept like a good one.
  /// </summary>
  private static readonly Ck3TableCache<(Ck3MapSnowGround Ground, string Problem)> Cached = new(2);

  /// <summary>snow.settings: one <c>"name" = number</c> per line.</summary>
  private static readonly Regex Setting = new("^\\s*\"([^\"]+)\"\\s*=\\s*(-?[0-9.]+)", RegexOptions.Multiline | RegexOptions.Compiled);

  /// <summary>
  /// Of the three position numbers, the first and third are kept as X and Y, and the middle one is
  /// skipped.
  /// </summary>
  private static readonly Regex Locator = new("\\bid\\s*=\\s*(\\d+)\\s+position\\s*=\\s*\\{\\s*(-?[0-9.]+)\\s+-?[0-9.]+\\s+(-?[0-9.]+)\\s*\\}", RegexOptions.Compiled);

  private readonly Dictionary<int, Ck3SnowSpot> _spots;

  private Ck3MapSnowGround(MapSnowLook look, MapSnowNoise noise, int mapWidth, int mapHeight, Dictionary<int, Ck3SnowSpot> spots, TimeSpan readIn)
  {
    Look = look;
    Noise = noise;
    MapWidth = mapWidth;
    MapHeight = mapHeight;
    _spots = spots;
    ReadIn = readIn;
  }

  /// <summary>The settings the map draws with.</summary>
  public MapSnowLook Look { get; }

  /// <summary>What gfx/map/textures/snow_mask.dds's mip level three holds.</summary>
  public MapSnowNoise Noise { get; }

  /// <summary>The province map's width in pixels, the space the battle places' positions are in.</summary>
  public int MapWidth { get; }

  /// <summary>The province map's height in pixels.</summary>
  public int MapHeight { get; }

  /// <summary>How many battle places have a read of the snow mask.</summary>
  public int SpotCount => _spots.Count;

  /// <summary>How long the read took.</summary>
  public TimeSpan ReadIn { get; }

  /// <summary>One place's snow, or <see langword="null"/> where it has none.</summary>
  public Ck3SnowSpot? Spot(int province) => _spots.GetValueOrDefault(province);

  /// <summary>Load straight from a game folder, with no mods: what a test uses.</summary>
  public static Ck3MapSnowGround? LoadFrom(string game) => LoadFiles(Ck3Files.FromFolders(Path.Combine(game, "..", "binaries", "ck3.exe"), game, [], "a test"));

  /// <summary>Load from an install, once per install.</summary>
  /// <param name="files">The install.</param>
  /// <param name="problem">Why it could not be loaded, when it could not.</param>
  public static Ck3MapSnowGround? Load(Ck3Files? files, out string? problem)
  {
    if (files is null)
    {
      problem = "CK3's install is not known";
      return null;
    }

    (Ck3MapSnowGround Ground, string Problem) Read()
    {
      try
      {
        return (LoadFiles(files), string.Empty);
      }
      catch (Exception err) when (err is IOException or InvalidDataException or UnauthorizedAccessException)
      {
        // Only these three exception kinds become a problem. Any other exception passes out of
        // Load uncaught.
        return (null!, err.Message);
      }
    }

    (Ck3MapSnowGround Ground, string Problem) entry = Cached.GetOrAdd(files.Key, Read);
    // On success this is the empty string, not null.
    problem = entry.Problem;
    return entry.Ground;
  }

  /// <summary>Read everything: the settings, the mask's noise, the map's size, and each battle place's
  /// snow and height.</summary>
  private static Ck3MapSnowGround LoadFiles(Ck3Files files)
  {
    Stopwatch timer = Stopwatch.StartNew();
    MapSnowLook look = ReadLook(files, need);

    // The world's extent from common/defines, 50 where none sets it.
    double half = Define(files.Files("common/defines", "*.txt", recursive: false), "WORLD_EXTENTS_Y") ?? 50.0;

    // The map's size is map_data/provinces.png's; the battle locators' positions are in its pixels.
    int provincesWidth, provincesHeight;
    using (Ck3Png provinces = Ck3Png.Open(need("map_data/provinces.png")))
    {
      provincesWidth = provinces.Width;
      provincesHeight = provinces.Height;
    }

    Dictionary<int, (double X, double Y)> spots = [];
    string combatLocators = need("gfx/map/map_object_data/combat_locators.txt");
    // A repeated id keeps its last position.
    foreach (Match found in Locator.Matches(File.ReadAllText(combatLocators)))
      spots[int.Parse(found.Groups[1].Value, CultureInfo.InvariantCulture)] = (Number(found.Groups[2].Value), Number(found.Groups[3].Value));
    // Heights relies on this: with no places, wanted.Keys.Max() would throw.
    if (spots.Count == 0)
      throw new InvalidDataException(combatLocators + ": no battle spots in it");

    // snow_mask.dds, and the noise from its mip level three.
    SnowMask mask = SnowMask.Open(need("gfx/map/textures/snow_mask.dds"));
    MapSnowNoise noise = mask.Noise();

    // The extent is also the height scale: the brightest grey gives it in full. With the default
    // of 50, a 16-bit grey of 32768 reads as about 25.0.
    Dictionary<int, double> heights = Heights(need("map_data/heightmap.png"), spots, provincesWidth, provincesHeight, half);

    Dictionary<int, Ck3SnowSpot> read = [];
    // A place whose mask texels do not all decode is left out, so Spot returns null for it.
    // heights always has every place, because Heights throws rather than skip one.
    foreach ((int place, (double x, double y)) in spots)
    {
      // A position over the map's size, V flipped, is the mask's (U, V).
      if (mask.Red(x / provincesWidth, 1.0 - y / provincesHeight) is double coverage)
        read[place] = new Ck3SnowSpot(x, y, heights[place], 1.0 - coverage);
    }

    return new Ck3MapSnowGround(look, noise, provincesWidth, provincesHeight, read, timer.Elapsed);

    string need(string relative)
    {
      return files.File(relative) ?? throw new FileNotFoundException(relative + " is in none of the files CK3 reads", relative);
    }
  }

  /// <summary>The snow look: snow.settings' values, the winter defines of common/defines/graphic, and
  /// settings.terrain's detail_blend_range, each falling back to the default look where none is set.</summary>
  private static MapSnowLook ReadLook(Ck3Files files, Func<string, string> need)
  {
    // Keys are matched exactly and case-sensitively. A name set twice keeps its last value.
    Dictionary<string, double> settings = new(StringComparer.Ordinal);
    foreach (Match found in Setting.Matches(File.ReadAllText(need("gfx/map/environment/snow.settings"))))
      settings[found.Groups[1].Value] = Number(found.Groups[2].Value);

    IReadOnlyList<string> defines = files.Files("common/defines/graphic", "*.txt", recursive: false);

    // settings.terrain's detail_blend_range, where the file is there and sets it.
    string? terrain = files.File("gfx/map/terrain/settings.terrain");
    // Null when the file is absent or does not set the value, so the default applies.
    double? detailBlendRange = terrain is not null
               && Regex.Match(Ck3Script.WithoutComments(File.ReadAllText(terrain)), "\\bdetail_blend_range\\s*=\\s*(-?[0-9.]+)") is { Success: true } block
      ? Number(block.Groups[1].Value)
      : null;

    MapSnowLook defaults = new();
    return defaults with
    {
      SnowStartDay = Define(defines, "WINTER_GRAPHICS_SNOW_START_DAY") ?? defaults.SnowStartDay,
      SnowPeakDay = Define(defines, "WINTER_GRAPHICS_SNOW_PEAK_DAY") ?? defaults.SnowPeakDay,
      WinterLevels = DefineList(defines, "WINTER_GRAPHICS_WINTER_LEVELS") ?? defaults.WinterLevels,

      Extent = Get("Snow.Extent", defaults.Extent),
      DebugWinterValue = Get("Debug.Winter_Value", defaults.DebugWinterValue),
      SnowHemispherePosition = Get("Snow.Hemisphere_Position", defaults.SnowHemispherePosition),
      SnowHemisphereContrast = Get("Snow.Hemisphere_Constrast", defaults.SnowHemisphereContrast),
      SnowAreaPosition = Get("Snow.Terrain_Area_Position", defaults.SnowAreaPosition),
      SnowAreaContrast = Get("Snow.Terrain_Area_Constrast", defaults.SnowAreaContrast),
      FrostHemispherePosition = Get("Frost.Hemisphere_Position", defaults.FrostHemispherePosition),
      FrostHemisphereContrast = Get("Frost.Hemisphere_Constrast", defaults.FrostHemisphereContrast),
      FrostAreaPosition = Get("Frost.Terrain_Area_Position", defaults.FrostAreaPosition),
      FrostAreaContrast = Get("Frost.Terrain_Area_Constrast", defaults.FrostAreaContrast),
      FrostMultiplier = Get("Frost.Multiplier", defaults.FrostMultiplier),
      GameMaskImpact = Get("Snow.GameMaskImpact", defaults.GameMaskImpact),
      GameMaskMin = Get("Snow.GameMaskMin", defaults.GameMaskMin),
      GameMaskMax = Get("Snow.GameMaskMax", defaults.GameMaskMax),
      HeightWeight = Get("Snow.Height_Weight", defaults.HeightWeight),
      HeightContrast = Get("Snow.Height_Contrast", defaults.HeightContrast),
      TerrainHeightAdd = Get("Snow.TerrainHeight_Add", defaults.TerrainHeightAdd),
      TerrainHeightMin = Get("Snow.TerrainHeight_Min", defaults.TerrainHeightMin),
      TerrainHeightMax = Get("Snow.TerrainHeight_Max", defaults.TerrainHeightMax),
      DetailBlendRange = detailBlendRange ?? defaults.DetailBlendRange,
    };

    // One setting, or its default where snow.settings has none.
    double Get(string key, double shipped) => settings.GetValueOrDefault(key, shipped);
  }

  /// <summary>One <c>name = number</c> define, or <see langword="null"/> when no file in the folder sets it
  /// to a number.</summary>
  private static double? Define(IReadOnlyList<string> folder, string name)
  {
    string? text = DefineText(folder, name);
    // A value that is not a plain number, such as a brace list, counts as unset.
    return text is not null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;
  }

  /// <summary>One <c>name = { a b c }</c> define's numbers, or <see langword="null"/> when no file in the
  /// folder sets it to a brace list.</summary>
  private static IReadOnlyList<double>? DefineList(IReadOnlyList<string> folder, string name)
  {
    string? text = DefineText(folder, name);
    // Splitting on whitespace: "{ 0.2 0.6 }" gives [0.2, 0.6]. An empty "{}" gives an empty list,
    // not null.
    return text is null || !text.StartsWith("{", StringComparison.Ordinal)
      ? null
      : text.Trim('{', '}').Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
  }

  /// <summary>The text one define's value is set to in a folder's files, read in file-name order, the
  /// later file winning.</summary>
  private static string? DefineText(IReadOnlyList<string> folder, string name)
  {
    string? set = null;
    // Within one file the first match counts. A brace value ends at the first '}', so it cannot
    // nest.
    Regex pattern = new("\\b" + Regex.Escape(name) + "\\s*=\\s*(\\{[^}]*\\}|-?[0-9.]+)");
    // Sorted case-insensitively by file name, so a later name overrides an earlier one.
    foreach (string file in folder.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
    {
      if (pattern.Match(Ck3Script.WithoutComments(File.ReadAllText(file))) is { Success: true } found)
        set = found.Groups[1].Value;
    }

    return set;
  }

  /// <summary>
  /// Invariant culture, so '.' is the decimal point whatever the machine's locale.
  /// </summary>
  private static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

  /// <summary>Every place's height, read out of map_data/heightmap.png at the place's position scaled to
  /// the image, V flipped, a row at a time: the grey value over its full range, times
  /// <paramref name="heightScale"/>.</summary>
  private static Dictionary<int, double> Heights(string path, Dictionary<int, (double X, double Y)> places, int mapWidth, int mapHeight, double heightScale)
  {
    using Ck3Png heightmap = Ck3Png.Open(path);
    // PNG colour type 0 is greyscale without alpha.
    if (heightmap.ColourType != 0)
      throw new InvalidDataException(path + ": not the grey heightmap this reads");
    // Any depth other than two bytes is read as one byte per pixel.
    bool sixteen = heightmap.BytesPerPixel == 2; // one channel, 8 or 16 bit

    Dictionary<int, List<(int Place, int Column)>> wanted = new(); // the image row -> the places in it, their column in it
    foreach ((int place, (double x, double y)) in places)
    {
      // The place's X is scaled into the heightmap's columns. X 4096 on an 8192-wide map lands in
      // column 2048 of a 4096-wide image.
      int column = Math.Clamp((int)(x / mapWidth * heightmap.Width), 0, heightmap.Width - 1);
      // Y counts up from the bottom, while image rows count down from the top. Y = 0 lands one
      // past the last row and is clamped to it.
      int row = Math.Clamp((int)((mapHeight - y) / mapHeight * heightmap.Height), 0, heightmap.Height - 1);
      (wanted.TryGetValue(row, out var at) ? at : wanted[row] = []).Add((place, column));
    }

    Dictionary<int, double> heights = [];
    // Reading stops after the lowest row any place needs.
    int last = wanted.Keys.Max();
    for (int row = 0; row <= last; row++)
    {
      // Every row up to the last is pulled in order, wanted or not, because rows are read one
      // after another.
      byte[] line = heightmap.NextRow() ?? throw new InvalidDataException(path + ": the image ends early");
      if (wanted.TryGetValue(row, out var at))
      {
        foreach ((int place, int column) in at)
          heights[place] = (sixteen ? BinaryPrimitives.ReadUInt16BigEndian(line.AsSpan(column * 2, 2)) / 65535.0 : line[column] / 255.0) * heightScale;
      }
    }

    return heights;
  }

  /// <summary>snow_mask.dds, read at a texture coordinate: a 4x4 block is decoded only when a texel in it is
  /// sampled.</summary>
  private sealed class SnowMask
  {
    /// <summary>
    /// Mip levels counted from zero, the full-size image.
    /// </summary>
    private const int NoiseLevel = 3;

    private readonly byte[] _file;
    private readonly string _path;
    private readonly int _width;
    private readonly int _height;
    private readonly Dictionary<int, byte[]?> _blocks = [];

    private SnowMask(byte[] file, string path, int width, int height)
    {
      _file = file;
      _path = path;
      _width = width;
      _height = height;
    }

    /// <summary>Open snow_mask.dds and read its header: a BC7 DDS with a DX10 header.</summary>
    public static SnowMask Open(string path)
    {
      byte[] file = File.ReadAllBytes(path);
      // 148 bytes: the 4-byte magic, the 124-byte header and the 20-byte DX10 header.
      if (file.Length < 148 || file[0] != 'D' || file[1] != 'D' || file[2] != 'S' || file[3] != ' ')
        throw new InvalidDataException(path + ": not a DDS");
      int height = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(12, 4));
      int width = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(16, 4));
      string fourCc = Encoding.ASCII.GetString(file, 84, 4);
      // Without a DX10 header the format reads as 0 and is refused.
      int dxgi = fourCc == "DX10" ? BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(128, 4)) : 0;
      if (dxgi != 98 && dxgi != 99) // DXGI_FORMAT_BC7_UNORM/_UNORM_SRGB
        throw new InvalidDataException($"{path}: not BC7 (DXGI format {dxgi}, {fourCc})");
      // Whole 4x4 blocks only, so block indexing and wrapping stay exact.
      if (width <= 0 || height <= 0 || (width % 4) != 0 || (height % 4) != 0)
        throw new InvalidDataException($"{path}: {width} by {height} is not a size this reads");
      return new SnowMask(file, path, width, height);
    }

    /// <summary>The red byte at (u, v): bilinear over the four texels round it (pixel centres), wrapping at
    /// the edges. Returns <see langword="null"/> wherever one of the four does not decode.</summary>
    public double? Red(double u, double v)
    {
      // The half-texel shift samples between texel centres. u = 0 gives x0 = -1, which wraps to
      // the last column.
      double px = u * _width - 0.5, py = v * _height - 0.5;
      int x0 = (int)Math.Floor(px), y0 = (int)Math.Floor(py);
      double fx = px - x0, fy = py - y0;
      if (Texel(x0, y0) is not byte a || Texel(x0 + 1, y0) is not byte b || Texel(x0, y0 + 1) is not byte c || Texel(x0 + 1, y0 + 1) is not byte d)
        return null;
      double top = a * (1 - fx) + b * fx, bottom = c * (1 - fx) + d * fx;
      return (top * (1 - fy) + bottom * fy) / 255.0;
    }

    /// <summary>One texel's red: its block decoded once and cached (a block that does not decode keeps its
    /// null).</summary>
    private byte? Texel(int x, int y)
    {
      // Wrapping that also holds for negative coordinates: -1 becomes _width - 1.
      x = ((x % _width) + _width) % _width;
      y = ((y % _height) + _height) % _height;
      // Blocks of the top level lie row by row, 16 bytes each, right after the 148-byte header.
      int index = (y / 4) * (_width / 4) + (x / 4);
      if (!_blocks.TryGetValue(index, out byte[]? block))
      {
        block = new byte[64]; // 4x4 texels, four bytes each
        if (!Ck3Bc7.TryDecode(_file.AsSpan(148 + (index * 16), 16), block))
          block = null;
        // A block that fails is cached as null too, so it is not decoded again.
        _blocks[index] = block;
      }

      // Red is the first of each texel's four bytes, texels row by row within the block.
      return block is null ? null : block[(((y % 4) * 4) + (x % 4)) * 4];
    }

    /// <summary>Mip level three's noise, read out of the file itself.</summary>
    public MapSnowNoise Noise()
    {
      long offset = 148;
      int width = _width, height = _height;
      for (int level = 0; level < NoiseLevel; level++)
      {
        // One level's bytes: its blocks, at least one each way, times 16. For 8192 by 4096 that is
        // 2048 x 1024 x 16 bytes.
        offset += (long)Math.Max(1, width / 4) * Math.Max(1, height / 4) * 16;
        // Sizes halve but never drop below one block, so a small level still takes a whole block.
        int next = Math.Max(4, width / 2);
        height = Math.Max(4, height / 2);
        width = next;
      }

      int blocksOfLevel = (width / 4) * (height / 4);
      // The level must lie wholly in the file before any block of it is read.
      if (offset + (blocksOfLevel * 16L) > _file.Length)
        throw new InvalidDataException(_path + ": it has no fourth level to sample its noise from");

      // Texels are appended block by block, each block's 16 in its own row order, not in image row
      // order.
      List<(byte, byte, byte)> texels = new(width * height); // each texel's third, second and fourth byte
      byte[] block = new byte[64];
      for (int at = 0; at < blocksOfLevel; at++)
      {
        // Unlike Red, one undecodable block here fails the whole load.
        if (!Ck3Bc7.TryDecode(_file.AsSpan((int)(offset + (at * 16)), 16), block))
          throw new InvalidDataException($"{_path}: block {at} of its fourth level is BC7 mode {Ck3Bc7.ModeOf(_file.AsSpan((int)(offset + (at * 16)), 16))}, which is not decoded here");
        for (int i = 0; i < 16; i++)
          texels.Add((block[(i * 4) + 2], block[(i * 4) + 1], block[(i * 4) + 3]));
      }

      return MapSnowNoise.FromTexels(texels, 1024, 16);
    }
  }
}
