namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>The edition's crafting game data: the pieces, the crafting templates, and the weapon
/// descriptions it adds.</summary>
/// <param name="Renamed">The game ids the edition had to rename.</param>
/// <param name="ReferencedPieces">Pieces that equal ShōgunsBlade's, so the edition refers to ShōgunsBlade's
/// instead of redefining it.</param>
internal sealed record ShogunateEditionCrafted(
	List<EtElement> Items,
	List<EtElement> Pieces,
	List<EtElement> Templates,
	List<EtElement> Descriptions,
	PyDict Renamed,
	int ReferencedPieces);

/// <summary>Moves the chosen crafting data under the edition's names, re-pointing the references that
/// follow.</summary>
internal static class ShogunateEditionCrafting
{
	public static ShogunateEditionCrafted Carry(ShokuhoChosen chosen, InstalledShogunsBlade shogunsBlade)
	{
		PyDict piecesRenamed = new PyDict();
		PyDict templatesRenamed = new PyDict();
		PyDict descriptionsRenamed = new PyDict();
		PyDict renamed = new PyDict
		{
			{ "crafting_pieces", piecesRenamed },
			{ "crafting_templates", templatesRenamed },
			{ "weapon_descriptions", descriptionsRenamed },
		};
		Dictionary<string, string> pieceIds = new(StringComparer.Ordinal);
		List<EtElement> pieces = new();
		int referenced = 0;
		foreach (EtElement part in chosen.Pieces)
		{
			string id = part.Get("id");
			EtElement installed = shogunsBlade.Find("CraftingPiece", id);
			/* Already in the game: the edition refers to it, defines nothing. */
			if (installed is not null && ShogunateEditionDefinitions.Same(installed, part))
			{
				referenced++;
				continue;
			}
			EtElement piece = part.DeepCopy();
			if (installed is not null)
			{
				/* A changed ShōgunsBlade part may only be presented under a new name. */
				pieceIds[id] = "sbse_" + id;
				piece.Set("id", pieceIds[id]);
				piecesRenamed.Add(id, pieceIds[id]);
			}
			pieces.Add(piece);
		}
		Dictionary<string, string> mappings = new(StringComparer.Ordinal);
		Dictionary<string, string> descriptionIds = new(StringComparer.Ordinal);
		List<EtElement> descriptions = new();
		foreach (EtElement description in chosen.Descriptions)
		{
			EtElement weaponDescription = description.DeepCopy();
			weaponDescription.Set(
				"id",
				Identified("WeaponDescription", description.Get("id"), descriptionIds, descriptionsRenamed, shogunsBlade)
			);
			foreach (EtElement available in weaponDescription.FindAll("./AvailablePieces/AvailablePiece"))
			{
				available.Set("id", Piece(available.Get("id"), pieceIds));
			}
			descriptions.Add(weaponDescription);
		}
		List<EtElement> templates = new();
		foreach (EtElement template in chosen.Templates)
		{
			EtElement copy = template.DeepCopy();
			copy.Set("id", Identified("CraftingTemplate", template.Get("id"), mappings, templatesRenamed, shogunsBlade));
			foreach (EtElement usable in copy.FindAll("./UsablePieces/UsablePiece"))
			{
				usable.Set("piece_id", Piece(usable.Get("piece_id"), pieceIds));
			}
			foreach (EtElement wpnDesc in copy.FindAll("./WeaponDescriptions/WeaponDescription"))
			{
				wpnDesc.Set("id", Description(wpnDesc.Get("id"), descriptionIds));
			}
			foreach (EtElement referring in from n in copy.Iter()
				where n.Get("weapon_description") is not null
				select n)
			{
				referring.Set("weapon_description", Description(referring.Get("weapon_description"), descriptionIds));
			}
			templates.Add(copy);
		}
		List<EtElement> items = new();
		foreach (EtElement source in chosen.Items)
		{
			EtElement item = source.DeepCopy();
			/* A crafted item follows its template's and its pieces' new ids. */
			if (item.Tag == "CraftedItem")
			{
				string craftingTemplate = item.Get("crafting_template");
				if (craftingTemplate is not null && mappings.TryGetValue(craftingTemplate, out var value))
				{
					item.Set("crafting_template", value);
				}
				foreach (EtElement piece2 in item.FindAll("./Pieces/Piece"))
				{
					piece2.Set("id", Piece(piece2.Get("id"), pieceIds));
				}
			}
			items.Add(item);
		}
		return new ShogunateEditionCrafted(items, pieces, templates, descriptions, renamed, referenced);
	}

	/// <summary>Renames a definition off ShōgunsBlade's id, recording it.</summary>
	private static string Identified(string kind, string id, Dictionary<string, string> map, PyDict report, InstalledShogunsBlade shogunsBlade)
	{
		if (!shogunsBlade.Defines(kind, id))
		{
			return id;
		}
		if (!map.ContainsKey(id))
		{
			map[id] = "sbse_" + id;
			report.Add(id, map[id]);
		}
		return map[id];
	}

	private static string Piece(string? id, Dictionary<string, string> ids)
	{
		return (id is not null && ids.TryGetValue(id, out var value)) ? value : (id ?? string.Empty);
	}

	private static string Description(string? id, Dictionary<string, string> ids)
	{
		return (id is not null && ids.TryGetValue(id, out var value)) ? value : (id ?? string.Empty);
	}
}
