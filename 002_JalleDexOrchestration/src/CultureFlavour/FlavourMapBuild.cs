using System.Text;
using System.Text.RegularExpressions;
using JalleDex.Orchestration.ShogunsBlade;
using static JalleDex.Orchestration.ShogunsBlade.ShogunsBladeMaps;

namespace JalleDex.Orchestration.CultureFlavour;

internal static partial class FlavourMapBuild
{
	public const string Folder = "SceneObj";

	public const string GamesOwn = "ShaderCache";

	private const string Scene = "scene.xscene";

	/* Files in a map's folder that are not carried into the pack. */
	private static readonly string[] NotCarried = ["terrain_ed.bin"];

	/* The files a map must have before it can be made. */
	private static readonly string[] Needed = ["scene.xscene", "atmosphere.xml", "terrain.bin", "navmesh.bin", "flora.bin"];

	/// <summary>The files a map carries, in name order, or none when the mod has not got it whole.</summary>
	public static IReadOnlyList<string> Files(string burningEmpires, FlavourMap map)
	{
		var folder = Path.Combine(burningEmpires, Folder, map.From);
		if (!Directory.Exists(folder))
		{
			return [];
		}

		// Ordering ignores case, so the order does not depend on what the file system returns.
		var files = Directory.EnumerateFiles(folder)
			.Where(path => !NotCarried.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
			.Order(StringComparer.OrdinalIgnoreCase)
			.ToList();

		// A map missing any needed file gives an empty list, and callers take zero files to mean
		// it cannot be made.
		return Needed.All(needed => files.Any(path => Is(path, needed))) ? files : [];
	}

	/// <summary>The art named by the maps that can be made, each once, in order.</summary>
	public static IReadOnlyList<string> Art(string burningEmpires) => FlavourMapList.Current.All
		.Where(map => map.Art is not null && Files(burningEmpires, map).Count > 0)
		.SelectMany(map => map.Art!)
		.Distinct(StringComparer.Ordinal)
		.Order(StringComparer.Ordinal)
		.ToList();

	/// <summary>The maps one Burning Empires keeps that can be made, into a staging folder, and what came of each.</summary>
	public static (IReadOnlyList<string> Written, IReadOnlyList<string> Unmade) Write(string bannerlordRoot, string burningEmpires, string staging, IProgress<double>? progress, CancellationToken cancellation)
	{
		var written = new List<string>();
		var unmade = new List<string>();

		/* The rules are read only once a map gets as far as needing them. */
		var rules = new Lazy<ShogunsBladeMaps.Rules>(() => new ShogunsBladeMaps.Rules(bannerlordRoot));

		/* Fields, then arenas, then sieges, each with its kind. */
		var maps = FlavourMapList.Current;
		var overall = maps.Fields.Select(map => (map, kind: MapKind.Field))
			.Concat(maps.Arenas.Select(map => (map, kind: MapKind.Arena)))
			.Concat(maps.Sieges.Select(map => (map, kind: MapKind.Siege)))
			.ToList();

		for (var flavourDone = 0; flavourDone < overall.Count; flavourDone++)
		{
			// Cancelling is checked between maps, and the files of maps already done stay in
			// staging.
			cancellation.ThrowIfCancellationRequested();
			var (map, kind) = overall[flavourDone];

			var files = Files(burningEmpires, map);
			if (files.Count == 0)
			{
				unmade.Add(map.From + ": the mod has not got it whole");
				continue;
			}

			byte[] scene;
			try
			{
				// The scene is rewritten before the check, so the rules see the new id and the
				// two-digit spawn paths.
				scene = Made(File.ReadAllBytes(files.First(path => Is(path, Scene))), map);
				/* The scene is checked against the rules for its kind of map. */
				var spoiled = rules.Value.Fault(EtElement.Parse(scene), kind);
				if (spoiled is not null)
				{
					unmade.Add(map.From + ": " + spoiled);
					continue;
				}
			}
			/* A scene that breaks the rules, or that is not XML at all. */
			catch (Exception exception) when (exception is ShogunsBladeBuildException or System.Xml.XmlException or FormatException or OverflowException)
			{
				unmade.Add(map.From + ": " + exception.Message);
				continue;
			}

			foreach (var source in files)
			{
				var made = $"{Folder}/{map.Id}/{Path.GetFileName(source).ToLowerInvariant()}";
				var onDisk = FlavourPackInstall.SafeFile(staging, made);
				Directory.CreateDirectory(Path.GetDirectoryName(onDisk)!);
				if (Is(source, Scene))
				{
					// The made scene is written instead of the mod's own bytes.
					File.WriteAllBytes(onDisk, scene);
				}
				else
				{
					File.Copy(source, onDisk);
				}
				written.Add(made);
			}
			// Every map on the list counts, made or not, so 3 maps done out of 12 reports 0.25 and
			// the last map reports 1.
			progress?.Report((double)(flavourDone + 1) / overall.Count);
		}

		return (written, unmade);
	}

	/// <summary>The mod's scene renamed to the map's id, with its one-digit spawn paths given two digits.</summary>
	internal static byte[] Made(byte[] scene, FlavourMap map)
	{
		var xml = Encoding.UTF8.GetString(ShogunsBladeMaps.Renamed(scene, map.From, map.Id));

		/* A spawn path numbered with one digit gets a leading zero; two paths left with one name are an error. */
		xml = ShortSpawnPath().Replace(xml, match => "<path name=\"spawn_path_0" + match.Groups[1].Value + "\"");
		if (SpawnPath().Matches(xml).Cast<Match>().GroupBy(match => match.Value, StringComparer.Ordinal).Any(same => same.Count() > 1))
		{
			throw new ShogunsBladeBuildException("two of its spawn paths have one name");
		}

		return Encoding.UTF8.GetBytes(xml);
	}

	private static bool Is(string path, string name) => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase);

	private static readonly Regex ShortSpawnPathPattern = new("<path name=\"spawn_path_([0-9])\"", RegexOptions.CultureInvariant);
	private static Regex ShortSpawnPath() => ShortSpawnPathPattern;

	private static readonly Regex SpawnPathPattern = new("<path name=\"spawn_path_[0-9]+\"", RegexOptions.CultureInvariant);
	private static Regex SpawnPath() => SpawnPathPattern;
}
