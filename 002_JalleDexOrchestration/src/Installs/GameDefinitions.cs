using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Linq;
using JalleDex.Core.Editor;
using JalleDex.Orchestration.CultureFlavour;

namespace JalleDex.Orchestration.Installs;

/// <summary>The item and troop ids the loaded modules define, read from their folders.</summary>
public static class GameDefinitions
{
	/// <summary>
	/// What every loaded module defines, read from the '&lt;Items&gt;' and '&lt;NPCCharacters&gt;' files of its
	/// folder, plus the items built from campaign-only item files for modules that take from another armoury.
	/// Ids are counted case-sensitively.
	/// </summary>
	/// <param name="bannerlordRoot">Bannerlord's install root, or null for the libraries alone.</param>
	/// <param name="libraries">Further folders holding module copies, or null for none.</param>
	/// <param name="moduleIds">The loaded module ids, in any order.</param>
	public static GameDefined Loaded(string? bannerlordRoot, IEnumerable<string>? libraries,
		IEnumerable<string>? moduleIds)
	{
		var copies = FirstCopies(bannerlordRoot, libraries);
		var items = new HashSet<string>(StringComparer.Ordinal);
		var troops = new HashSet<string>(StringComparer.Ordinal);
		var unread = new List<string>();

		var modules = (moduleIds ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		foreach (var module in modules)
		{
			// Only a module's own files are read here. Items built from other armouries are added
			// in the next pass, once every module's own items are known.
			if (!copies.TryGetValue(module, out var copy) ||
				!Defines(copy.Folder, items, troops))
			{
				// A module with no copy or a folder that cannot be read is reported rather than
				// assumed to define nothing.
				unread.Add(module);
			}
		}

		// The crafting parts of every loaded folder, read only once some module needs them.
		HashSet<string>? files = null;
		// Modules already unread are skipped, so each failure is reported once.
		foreach (var module in modules
			.Where(id => copies.ContainsKey(id) && !unread.Contains(id)).ToList())
		{
			var folder = copies[module].Folder;
			try
			{
				if (!Takes(folder, module))
				{
					continue;
				}

				// Parts come from every loaded module with a copy, including unread ones, and are
				// read once for all modules.
				files ??= CraftingParts(modules
					.Where(copies.ContainsKey).Select(copied => copies[copied].Folder));
				// items.Contains is read live, so a module later in the list also sees the items
				// built for earlier ones.
				items.UnionWith(OtherArmouries.Build(CampaignOnlyItems(folder), items.Contains, Array.Empty<string>(),
					files.Contains).Ids);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
				or XmlException or InvalidDataException)
			{
				// Ids this module already added stay in the sets; only Whole turns false.
				unread.Add(module);
			}
		}

		return new GameDefined(items, troops, unread);
	}

	/// <summary>
	/// Which modules define each of the given ids, keyed by the exact ids passed in. Every module copy found is
	/// read; an id no module defines gets an empty list.
	/// </summary>
	/// <param name="bannerlordRoot">Bannerlord's install root, or null for the libraries alone.</param>
	/// <param name="libraries">Further folders holding module copies, or null for none.</param>
	/// <param name="ids">The ids to find, matched case-sensitively.</param>
	public static IReadOnlyDictionary<string, IReadOnlyList<string>> Definers(string? bannerlordRoot,
		IEnumerable<string>? libraries, IEnumerable<string>? ids)
	{
		// Duplicate ids collapse to one key. With no ids left, no folder is read.
		var found = (ids ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal)
			.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
		if (found.Count == 0)
		{
			return found.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>) pair.Value,
				StringComparer.Ordinal);
		}

		foreach (var (module, copy) in FirstCopies(bannerlordRoot, libraries))
		{
			var items = new HashSet<string>(StringComparer.Ordinal);
			var troops = new HashSet<string>(StringComparer.Ordinal);
			// A module whose folder cannot be read is left out of every list rather than reported.
			if (Defines(copy.Folder, items, troops, module))
			{
				foreach (var id in found.Keys.Where(id => items.Contains(id) || troops.Contains(id)))
				{
					found[id].Add(module);
				}
			}
		}
		return found.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>) pair.Value,
			StringComparer.Ordinal);
	}

	/// <summary>The first copy found of each module id.</summary>
	private static Dictionary<string, ModuleCopy> FirstCopies(string? bannerlordRoot, IEnumerable<string>? libraries)
	{
		var copies = new Dictionary<string, ModuleCopy>(StringComparer.OrdinalIgnoreCase);
		foreach (var copy in ModuleCopies.Copies(bannerlordRoot, libraries))
		{
			// TryAdd keeps the first copy; a later copy of the same id, in any casing, is ignored.
			copies.TryAdd(copy.ModuleId, copy);
		}
		return copies;
	}

	/// <summary>
	/// Whether a module takes items from another armoury: the id is one that does, the folder is not an official
	/// one, and it has campaign-only item files.
	/// </summary>
	private static bool Takes(string folder, string id) =>
		OtherArmouries.Takes(id, false) &&
		!ModuleDefinitions.IsOfficial(folder) &&
		ModuleDefinitions.CampaignOnlyFiles(folder, "Items").Count != 0;

	/// <summary>The top-level elements of every existing campaign-only item file of a folder.</summary>
	private static List<XElement> CampaignOnlyItems(string folder) =>
		ModuleDefinitions.CampaignOnlyFiles(folder, "Items").Where(File.Exists)
			.SelectMany(file => ModuleDefinitions.Parse(File.ReadAllBytes(file)).Elements()).ToList();

	/// <summary>Every id in the '&lt;CraftingPieces&gt;' and '&lt;CraftingTemplates&gt;' files of the given folders.</summary>
	private static HashSet<string> CraftingParts(IEnumerable<string> folders)
	{
		var files = new HashSet<string>(StringComparer.Ordinal);
		foreach (var folder in folders)
		{
			foreach (var name in new[] { "CraftingPieces", "CraftingTemplates" })
			{
				foreach (var file in ModuleDefinitions.Files(folder, name, true))
				{
					files.UnionWith(Ids(file));
				}
			}
		}
		return files;
	}

	/// <summary>Adds every id one folder's '&lt;Items&gt;' and '&lt;NPCCharacters&gt;' define, false when a file cannot be read.</summary>
	/// <param name="othersOf">The module id to check for items taken from another armoury, or null to collect only
	/// what the folder's own files declare.</param>
	private static bool Defines(string module, HashSet<string> items, HashSet<string> troops,
		string? othersOf = null)
	{
		try
		{
			foreach (var file in ModuleDefinitions.Files(module, "Items", true))
			{
				items.UnionWith(Ids(file));
			}

			if (othersOf is not null && Takes(module, othersOf))
			{
				// The item check always answers no and the crafting-part check always yes, so what
				// is built does not depend on which modules are loaded.
				items.UnionWith(OtherArmouries.Build(CampaignOnlyItems(module), _ => false,
					Array.Empty<string>(), _ => true).Ids);
			}
			foreach (var file in ModuleDefinitions.Files(module, "NPCCharacters", true))
			{
				troops.UnionWith(Ids(file));
			}
			return true;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
			or XmlException or InvalidDataException)
		{
			return false;
		}
	}

	/// <summary>
	/// The non-empty 'id' of every top-level element of a file, in source order, cached per path until its length
	/// or last-write time changes.
	/// </summary>
	private static string[] Ids(string file)
	{
		var info = new FileInfo(file);
		if (!info.Exists)
		{
			// A missing file yields no ids and is not cached.
			return Array.Empty<string>();
		}
		// The cache is keyed by path, ignoring case, and reused only while both length and
		// last-write time match.
		if (Read.TryGetValue(file, out var cached) && cached.Length == info.Length &&
			cached.Modified == info.LastWriteTimeUtc)
		{
			return cached.Ids;
		}

		var ids = new List<string>();
		// DTDs are prohibited and nothing external is resolved.
		using var reader = XmlReader.Create(file, new XmlReaderSettings
		{
			DtdProcessing = DtdProcessing.Prohibit,
			XmlResolver = null,
		});
		// MoveToContent skips the declaration, comments and whitespace; an empty root element
		// yields no ids.
		if (reader.MoveToContent() == XmlNodeType.Element && !reader.IsEmptyElement)
		{
			reader.ReadStartElement();
			// Only direct children of the root are visited. Skip steps over each child's whole
			// subtree, so nested ids are never collected.
			while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
			{
				if (reader.NodeType != XmlNodeType.Element)
				{
					reader.Read();
					continue;
				}
				var id = reader.GetAttribute("id");
				if (id is { Length: > 0 })
				{
					ids.Add(id);
				}
				reader.Skip();
			}
		}
		var found = ids.ToArray();
		Read[file] = (info.Length, info.LastWriteTimeUtc, found);
		return found;
	}

	private static readonly ConcurrentDictionary<string, (long Length, DateTime Modified, string[] Ids)> Read =
		new(StringComparer.OrdinalIgnoreCase);
}
