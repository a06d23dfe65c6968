namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>The definitions the installed ShōgunsBlade makes, read from its ModuleData XML files,
/// by kind and id. The first definition of an id is kept.</summary>
internal sealed class InstalledShogunsBlade
{
	private readonly Dictionary<string, Dictionary<string, EtElement>> _byKind;

	private InstalledShogunsBlade(string folder, byte[] buildRecord, Dictionary<string, Dictionary<string, EtElement>> byKind)
	{
		Folder = folder;
		BuildRecord = buildRecord;
		_byKind = byKind;
	}

	/// <summary>The installed game folder of ShōgunsBlade.</summary>
	public string Folder { get; }

	/// <summary>The build record ShōgunsBlade's build writes next to its data.</summary>
	public byte[] BuildRecord { get; }

	/// <summary>The asset package, <i>AssetPackages/shogunsblade.tpac</i> in its folder.</summary>
	public string Package => Path.Combine(Folder, "AssetPackages", "shogunsblade.tpac");

	public bool Defines(string kind, string id)
	{
		return _byKind.TryGetValue(kind, out var value) && value.ContainsKey(id);
	}

	/// <summary>The definition ShōgunsBlade makes of it, or null.</summary>
	public EtElement? Find(string kind, string id)
	{
		if (!_byKind.TryGetValue(kind, out var value) || !value.TryGetValue(id, out var value2))
		{
			return null;
		}
		return value2;
	}

	public IEnumerable<(string Kind, string Id)> All()
	{
		return from pair in _byKind
			from id in pair.Value.Keys
			select (Kind: pair.Key, Id: id);
	}

	public static InstalledShogunsBlade Read(string bannerlord)
	{
		string folder = ShogunsBladeInstall.ModuleFolder(bannerlord);
		string record = Path.Combine(folder, "ModuleData/shogunsblade-build.json");
		/* The edition is built on ShōgunsBlade's build, so require its record. */
		if (!File.Exists(record))
		{
			throw ShogunateEditionBuilder.Refuse("ShōgunsBlade is not built in this Bannerlord (" + record + " is missing): the Shogunate Edition is built on it.");
		}
		Dictionary<string, Dictionary<string, EtElement>> dictionary = new(StringComparer.Ordinal);
		foreach (string file in PyPaths.Sorted(PyPaths.Glob(Path.Combine(folder, "ModuleData"), "*.xml")).Where(File.Exists))
		{
			EtElement root;
			try
			{
				/* A file is a game's definitions in a container, or in containers under a base. */
				root = EtElement.ParseFile(file);
			}
			catch (System.Xml.XmlException ex)
			{
				throw ShogunateEditionBuilder.Refuse("The installed ShōgunsBlade's " + Path.GetFileName(file) + " does not read: " + ex.Message);
			}
			foreach (var (kind, id, element) in ShogunateEditionDefinitions.Of(root))
			{
				if (!dictionary.TryGetValue(kind, out var value2))
				{
					value2 = (dictionary[kind] = new Dictionary<string, EtElement>(StringComparer.Ordinal));
				}
				value2.TryAdd(id, element);
			}
		}
		return new InstalledShogunsBlade(folder, File.ReadAllBytes(record), dictionary);
	}
}
