namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>The definitions a game's ModuleData XML files carry, and the checks shared by every file
/// the builder writes. A definition is the element carrying a game id: an <c>id</c>, or else its
/// <c>name</c>. A crafted item counts as an Item.</summary>
internal static class ShogunateEditionDefinitions
{
	/// <summary>The (kind, id, element) each definition of a file makes: a file is definitions in a
	/// container, or in containers under a base.</summary>
	public static IEnumerable<(string Kind, string Id, EtElement Element)> Of(EtElement root)
	{
		IEnumerable<EtElement> of = ((!(root.Tag == "base")) ? root.Children : root.Children.SelectMany((EtElement container) => container.Children));
		foreach (EtElement element in of)
		{
			string id;
			if (element.Tag == "action_set")
			{
				foreach (EtElement item in element.Children.Where((EtElement c) => c.Tag == "action"))
				{
					yield return ("action_set_entry", element.Get("id") + "/" + item.Get("type"), item);
				}
			}
			else
			{
				id = element.Get("id") ?? element.Get("name");
				if (!string.IsNullOrEmpty(id))
				{
					yield return ((element.Tag == "CraftedItem") ? "Item" : element.Tag, id, element);
				}
			}
		}
	}

	/// <summary>Refuses a definition the files write twice, or one the installed ShōgunsBlade defines.</summary>
	public static void RefuseClashes(IEnumerable<KeyValuePair<string, byte[]>> files, InstalledShogunsBlade shogunsBlade)
	{
		HashSet<(string, string)> seen = new();
		List<string> twice = new();
		List<string> defined = new();
		foreach (var (path, file) in files)
		{
			if (!path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || path == "SubModule.xml" || path.StartsWith("ModuleData/sbse_tabs/", StringComparison.Ordinal))
			{
				continue;
			}
			foreach (var (kind, id, _) in Of(EtElement.Parse(file)))
			{
				if (!seen.Add((kind, id)))
				{
					twice.Add(kind + " " + id);
				}
				if (shogunsBlade.Defines(kind, id))
				{
					defined.Add(kind + " " + id);
				}
			}
		}
		if (defined.Count > 0)
		{
			throw ShogunateEditionBuilder.Refuse("The edition would write what ShōgunsBlade already defines: " + string.Join(", ", defined));
		}
		if (twice.Count > 0)
		{
			throw ShogunateEditionBuilder.Refuse("The edition would write these twice: " + string.Join(", ", twice));
		}
	}

	/// <summary>Whether two definitions are the same XML: tag, attributes, text, and children.</summary>
	public static bool Same(EtElement a, EtElement b)
	{
		if (a.Tag != b.Tag || a.Attributes.Count != b.Attributes.Count || a.Count != b.Count || (a.Text ?? string.Empty).Trim() != (b.Text ?? string.Empty).Trim())
		{
			return false;
		}
		foreach (KeyValuePair<string, string> attribute in a.Attributes)
		{
			if (b.Get(attribute.Key) != attribute.Value)
			{
				return false;
			}
		}
		for (int i = 0; i < a.Count; i++)
		{
			if (!Same(a[i], b[i]))
			{
				return false;
			}
		}
		return true;
	}
}
