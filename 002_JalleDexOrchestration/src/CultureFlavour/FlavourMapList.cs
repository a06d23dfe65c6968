using System.Text.Json;

namespace JalleDex.Orchestration.CultureFlavour;

/* A map of Burning Empires: its id here, the folder it comes from, and what the list says of it. */
internal sealed record FlavourMap(string Id, string From, string[]? At = null, string[]? Where = null, string[]? Terrains = null, string? Ground = null, string[]? Cultures = null, string[]? Heritages = null, int[]? Levels = null, string? Name = null, string[]? Art = null);

internal sealed record FlavourMapList(int Version, FlavourMap[] Fields, FlavourMap[] Arenas, FlavourMap[] Sieges)
{
	private static readonly Lazy<byte[]> Source = new(() =>
	{
		// A null stream means no resource has this name.
		using var source = typeof(FlavourMapList).Assembly.GetManifestResourceStream("JalleDex.BurningEmpiresMaps.json")
			?? throw new InvalidOperationException("The list of Burning Empires' maps is missing from this build.");
		using var copy = new MemoryStream();
		source.CopyTo(copy);
		return copy.ToArray();
	});

	/// <summary>
	/// Names match ignoring case; a null result or any version but 1 throws.
	/// </summary>
	private static readonly Lazy<FlavourMapList> Shipped = new(() =>
		JsonSerializer.Deserialize<FlavourMapList>(Source.Value, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
			is { Version: 1 } maps ? maps : throw new InvalidOperationException("The list of Burning Empires' maps in this build cannot be read."));

	public static FlavourMapList Current => Shipped.Value;

	/// <summary>The list as shipped with this build, as its raw bytes.</summary>
	public static byte[] Bytes => Source.Value;

	/// <summary>
	/// Fields, then arenas, then sieges, the same order the build works through them.
	/// </summary>
	public IEnumerable<FlavourMap> All => Fields.Concat(Arenas).Concat(Sieges);
}
