namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// Shogun's Blade selection. A stem chooses its items, its crafting pieces and the templates that carry them;
/// the holsters and the models those need follow.
/// </summary>
public static class ShokuhoSelection
{
  /// <summary>The source's holster file.</summary>
  public const string HolsterSource = "ModuleData/item_holsters_mods.xml";

  /// <summary>The vanilla file the mod's own is read beside.</summary>
  public const string NativeHolsters = "Modules/Native/ModuleData/item_holsters.xml";

  /// <summary>
  /// The items chosen by id, with the crafting pieces, templates and weapon descriptions they reach.
  /// A template left with no description for the chosen pieces is refused.
  /// </summary>
  public static ShokuhoChosen Select(ShokuhoXml xml, PyDict policy, IEnumerable<string> ids)
  {
    ShokuhoAudit.Check(xml, policy);
    var items = ShokuhoAudit.Index(ShokuhoAudit.Definitions(xml, "ModuleData/items/", ["Item", "CraftedItem"]));
    var pieces = ShokuhoAudit.Index(ShokuhoAudit.Definitions(xml, "ModuleData/CraftingPieces/", ["CraftingPiece"]));
    var templates = ShokuhoAudit.Index(ShokuhoAudit.Definitions(xml, "ModuleData/CraftingTemplates/", ["CraftingTemplate"]));
    var descriptions = ShokuhoAudit.Index(ShokuhoAudit.Definitions(xml, "ModuleData/weapon_descriptions.xml", ["WeaponDescription"]));

    var chosen = new ShokuhoChosen();
    var chosenPieces = new List<string>();
    var chosenTemplates = new List<(string Id, HashSet<string> Pieces)>();

    foreach (string id in ids)
    {
      EtElement element = ShokuhoAudit.Unique(items, id, "Candidate item").Element;
      // The category is stripped from a copy, so the indexed definition stays unchanged.
      if ((element.Get("item_category") ?? "").StartsWith("sho_", StringComparison.Ordinal))
      {
        element = Without(element, "item_category");
      }

      // Every candidate is added, crafted or not. Only crafted items go on to reach pieces and
      // templates.
      chosen.Items.Add(WithKnownBodies(element));
      if (element.Tag != "CraftedItem")
      {
        continue;
      }
      List<string> made = element.FindAll("./Pieces/Piece").Select(p => p.Get("id")).ToList();
      foreach (string piece in made)
      {
        ShokuhoAudit.Unique(pieces, piece, "Crafting piece");
        // A list rather than a set, so pieces keep the order items first reach them. A piece named
        // twice is kept once.
        if (!chosenPieces.Contains(piece))
        {
          chosenPieces.Add(piece);
        }
      }
      string template = element.Get("crafting_template")!;
      // Templates keep their first-reached order. Items sharing a template pool their pieces: item
      // A with p1 and p2 and item B with p3 give that template p1, p2 and p3.
      int index = chosenTemplates.FindIndex(t => t.Id == template);
      if (index < 0)
      {
        chosenTemplates.Add((template, new HashSet<string>(StringComparer.Ordinal)));
        index = chosenTemplates.Count - 1;
      }
      chosenTemplates[index].Pieces.UnionWith(made);
    }

    foreach (string piece in chosenPieces)
    {
      // Pieces takes its first definition, and the culture attribute is dropped from the copy.
      chosen.Pieces.Add(WithKnownBodies(Without(pieces[piece][0].Element, "culture")));
    }

    // A description no chosen piece reaches is not carried.
    var descriptionsWanted = new List<(string Id, HashSet<string> Pieces)>();
    foreach ((string id, HashSet<string> made) in chosenTemplates)
    {
      EtElement template = ShokuhoAudit.Unique(templates, id, "Crafting template").Element;
      chosen.Templates.Add(Trimmed(template, "UsablePieces", "piece_id", made));
      foreach (EtElement description in template.FindAll("./WeaponDescriptions/WeaponDescription"))
      {
        string needed = description.Get("id")!;
        ShokuhoAudit.Unique(descriptions, needed, "Weapon description");
        // A description named by several templates gets the union of those templates' pieces.
        int index = descriptionsWanted.FindIndex(t => t.Id == needed);
        if (index < 0)
        {
          descriptionsWanted.Add((needed, new HashSet<string>(StringComparer.Ordinal)));
          index = descriptionsWanted.Count - 1;
        }
        descriptionsWanted[index].Pieces.UnionWith(made);
      }
    }
    var unused = new HashSet<string>(StringComparer.Ordinal);
    foreach ((string id, HashSet<string> made) in descriptionsWanted)
    {
      EtElement description = Trimmed(descriptions[id][0].Element, "AvailablePieces", "id", made);
      // Only the pieces chosen here count. A description left with none is dropped, and its id is
      // struck from the templates below.
      if (description.Find("./AvailablePieces/AvailablePiece") == null)
      {
        unused.Add(id);
      }
      else
      {
        chosen.Descriptions.Add(description);
      }
    }
    // This pass runs only after every description is settled, because a description shared by
    // several templates is judged on the union of all their pieces. These are the trimmed copies,
    // so the indexed templates keep their full lists.
    foreach (EtElement template in chosen.Templates)
    {
      EtElement wanted = template.Find("./WeaponDescriptions")!;
      foreach (EtElement child in wanted.Children.ToList())
      {
        if (unused.Contains(child.Get("id")!))
        {
          wanted.Remove(child);
        }
      }
      // A template whose every description lost all its pieces would ship with nothing usable, so
      // the build stops here.
      if (wanted.Count == 0)
      {
        throw new ShogunsBladeBuildException(
            $"Crafting template {template.Get("id")} has no use left for the chosen pieces.");
      }
    }
    return chosen;
  }

  private static readonly string[] MeshKeys = ["mesh", "holster_mesh", "holster_mesh_with_weapon", "flying_mesh"];

  // The suffixes of an armour mesh's named variants.
  private static readonly string[] ArmourVariants = ["_converted", "_converted_slim", "_slim", "_male", "_female"];

  private static readonly HashSet<string> ArmourTypes = new(StringComparer.Ordinal)
  {
    "BodyArmor", "HeadArmor", "HandArmor", "LegArmor", "Cape", "HorseHarness",
  };

  /// <summary>
  /// Bodies an element may not reference, each repointed at the body shipped in its place.
  /// </summary>
  private static readonly Dictionary<string, string> BodySubstitutes = new(StringComparer.Ordinal)
  {
    ["bo_composite_longbow_g"] = "bo_longbow_a",
  };

  /// <summary>
  /// Every item definition of the edition's items files.
  /// </summary>
  public static List<ShokuhoRow> DreamsOfLegendsItems(ShokuhoXml xml)
  {
    return ShokuhoAudit.Definitions(xml, "ModuleData/items", ["Item", "CraftedItem"]);
  }

  /// <summary>
  /// The armour a Dreams of Legends stem chooses, its models spelled as the edition packaged them.
  /// An item that is not armour is refused.
  /// </summary>
  public static ShokuhoChosen SelectDreamsOfLegends(ShokuhoXml xml, IEnumerable<string> ids,
    IReadOnlyCollection<string> models)
  {
    var held = models.ToHashSet(StringComparer.Ordinal);
    // Held names grouped without regard to case. With "Helm_A" and "helm_a" both held, an item
    // naming "HELM_A" matches a group of two and is refused. An item naming "helm_a" exactly is
    // left alone because the exact name is held.
    var spellings = held.GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.OrderBy(n => n, StringComparer.Ordinal).ToList(), StringComparer.OrdinalIgnoreCase);
    var items = ShokuhoAudit.Index(DreamsOfLegendsItems(xml));
    var chosen = new ShokuhoChosen();
    foreach (string id in ids)
    {
      EtElement element = ShokuhoAudit.Unique(items, id, "Dreams of Legends item").Element;
      // A crafted item is refused even when its Type names an armour.
      if (element.Tag == "CraftedItem" || !ArmourTypes.Contains(element.Get("Type") ?? ""))
      {
        throw new ShogunsBladeBuildException(
            $"Dreams of Legends item {id} is not armour; the edition carries only its armour.");
      }
      // Bodies are repointed before models are respelled, and both work on copies.
      chosen.Items.Add(SpelledAsPackaged(WithKnownBodies(element), held, spellings));
    }
    return chosen;
  }

  /// <summary>
  /// An item's models respelled where the edition packaged them: a model held under its own name stays, and one
  /// held under another spelling gets that spelling. A model held under more than one spelling is refused.
  /// </summary>
  static EtElement SpelledAsPackaged(EtElement element, HashSet<string> held,
    Dictionary<string, List<string>> spellings)
  {
    EtElement result = element;
    foreach (string key in MeshKeys)
    {
      string? name = element.Get(key);
      if (name is null || name.Length == 0 || held.Contains(name)
          || !spellings.TryGetValue(name, out List<string>? packaged))
      {
        continue;
      }
      if (packaged.Count > 1)
      {
        throw new ShogunsBladeBuildException(
            $"Dreams of Legends item {element.Get("id")} names the model {name}, which its packages hold as " +
            $"{string.Join(" and ", packaged)}.");
      }
      // The copy is made once, at the first change. An item needing no respelling is returned as
      // the same instance.
      if (ReferenceEquals(result, element))
      {
        result = element.DeepCopy();
      }
      result.Set(key, packaged[0]);
    }
    return result;
  }

  /// <summary>Each holster named by a chosen item or its templates, at the source's copy where the source holds it.</summary>
  public static (List<EtElement> Extry, PyDict Log) Holsters(ShokuhoChosen chosen, byte[] source, byte[] native)
  {
    var nativeHolsters = HolsterDefinitions(native);
    var sourceHolsters = HolsterDefinitions(source);
    // Distinct and ordinally sorted, so the log and the carried list come out in a stable order.
    List<string> named = chosen.Items.Concat(chosen.Templates).SelectMany(HolsterIds)
        .Distinct(StringComparer.Ordinal).OrderBy(h => h, StringComparer.Ordinal).ToList();
    var extry = new List<EtElement>();
    var log = new PyDict();
    foreach (string id in named)
    {
      bool inNative = nativeHolsters.ContainsKey(id);
      bool inSource = sourceHolsters.TryGetValue(id, out EtElement? copy);
      if (inNative && inSource)
      {
        throw new ShogunsBladeBuildException($"Holster {id} is defined by both Native and the source; refusing to pick one.");
      }
      if (inNative)
      {
        log.Add(id, "native");
      }
      else if (inSource)
      {
        log.Add(id, "carried_from_source");
        extry.Add(copy!);
      }
      else
      {
        throw new ShogunsBladeBuildException($"Holster {id} is defined neither by Native nor by the source.");
      }
    }
    return (extry, log);
  }

  static Dictionary<string, EtElement> HolsterDefinitions(byte[] data)
  {
    var result = new Dictionary<string, EtElement>(StringComparer.Ordinal);
    foreach (EtElement holster in EtElement.Parse(data).Iter("item_holster"))
    {
      // A holster with no id is keyed "None", so two such holsters in one file count as a
      // duplicate.
      string id = holster.Get("id") ?? "None";
      if (!result.TryAdd(id, holster))
      {
        throw new ShogunsBladeBuildException($"Holster {id} is defined twice in one file.");
      }
    }
    return result;
  }

  static IEnumerable<string> HolsterIds(EtElement element)
  {
    // The attribute is a colon-separated list, and empty segments are dropped: "a::b:" gives a and
    // b.
    return (element.Get("item_holsters") ?? "").Split(':').Where(h => h.Length > 0);
  }

  /// <summary>
  /// The model names each chosen item reaches: its own meshes and those of its crafting pieces with their
  /// holster meshes, ordered.
  /// </summary>
  public static SortedDictionary<string, List<string>> Meshes(ShokuhoChosen chosen)
  {
    var byId = PiecesById(chosen);
    var result = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
    foreach (EtElement item in chosen.Items)
    {
      List<string> closure = MeshKeys.Select(k => item.Get(k))
          .Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();
      foreach (EtElement piece in item.FindAll("./Pieces/Piece"))
      {
        // This relies on every piece an item names being among the chosen pieces, which Select
        // ensures for crafted items.
        EtElement blade = byId[piece.Get("id")!];
        // A piece with no mesh adds an empty name, which the filter below drops.
        closure.Add(blade.Get("mesh") ?? "");
        EtElement? bladeData = blade.Find("BladeData");
        if (!string.IsNullOrEmpty(bladeData?.Get("holster_mesh")))
        {
          closure.Add(bladeData.Get("holster_mesh")!);
        }
      }
      result[item.Get("id")!] = Set(closure.Where(n => n.Length > 0));
    }
    return result;
  }

  /// <summary>
  /// The named variants each chosen item reaches: an armour mesh under each variant suffix, and each piece's
  /// holster skeleton. An item without one has no entry.
  /// </summary>
  public static SortedDictionary<string, List<string>> NamedVariants(ShokuhoChosen chosen)
  {
    var byId = PiecesById(chosen);
    var result = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
    foreach (EtElement item in chosen.Items)
    {
      var names = new List<string>();
      if (ArmourTypes.Contains(item.Get("Type") ?? "") && !string.IsNullOrEmpty(item.Get("mesh")))
      {
        // A mesh "m" gives m_converted, m_converted_slim, m_slim, m_male and m_female.
        names.AddRange(ArmourVariants.Select(suffix => item.Get("mesh") + suffix));
      }

      foreach (EtElement piece in item.FindAll("./Pieces/Piece"))
      {
        EtElement blade = byId[piece.Get("id")!];
        EtElement? bladeData = blade.Find("BladeData");
        if (!string.IsNullOrEmpty(bladeData?.Get("holster_mesh")))
        {
          // A holster mesh "h" gives "h_skeleton".
          names.Add(bladeData.Get("holster_mesh") + "_skeleton");
        }
      }
      if (names.Count > 0)
      {
        result[item.Get("id")!] = Set(names);
      }
    }
    return result;
  }

  /// <summary>
  /// The body names each chosen item reaches, its own and those of its pieces' blade data.
  /// An item with none has no entry.
  /// </summary>
  public static SortedDictionary<string, List<string>> Bodies(ShokuhoChosen chosen)
  {
    var byId = PiecesById(chosen);
    var result = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
    foreach (EtElement item in chosen.Items)
    {
      List<string> closure = new[] { "body_name", "holster_body_name" }.Select(k => item.Get(k))
          .Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();
      foreach (EtElement piece in item.FindAll("./Pieces/Piece"))
      {
        EtElement? blade = byId[piece.Get("id")!].Find("BladeData");
        if (blade is not null)
        {
          closure.AddRange(new[] { "body_name", "holster_body_name" }.Select(k => blade.Get(k))
              .Where(n => !string.IsNullOrEmpty(n)).Select(n => n!));
        }
      }
      if (closure.Count > 0)
      {
        result[item.Get("id")!] = Set(closure);
      }
    }
    return result;
  }

  /// <summary>
  /// The material names each chosen item's Material elements give. An item with none has no entry.
  /// </summary>
  public static SortedDictionary<string, List<string>> Materials(ShokuhoChosen chosen)
  {
    var result = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
    foreach (EtElement item in chosen.Items)
    {
      List<string> names = item.Iter("Material").Select(m => m.Get("name"))
          .Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();
      if (names.Count > 0)
      {
        result[item.Get("id")!] = Set(names);
      }
    }
    return result;
  }

  static Dictionary<string, EtElement> PiecesById(ShokuhoChosen chosen)
  {
    var result = new Dictionary<string, EtElement>(StringComparer.Ordinal);
    foreach (EtElement piece in chosen.Pieces)
    {
      // A later piece with the same id would replace an earlier one. Select adds each id once.
      result[piece.Get("id")!] = piece;
    }
    return result;
  }

  static List<string> Set(IEnumerable<string> names)
  {
    return names.Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
  }

  /// <summary>A copy keeping, under each element of the given tag, only the children whose attribute is kept.</summary>
  static EtElement Trimmed(EtElement element, string childTag, string attribute, HashSet<string> keep)
  {
    EtElement result = element.DeepCopy();
    // The walk is materialised before anything is removed, so removals cannot disturb it. It
    // includes the root itself.
    foreach (EtElement parent in result.Iter(null).Where(p => p.Tag == childTag).ToList())
    {
      foreach (EtElement child in parent.Children.ToList())
      {
        // A child lacking the attribute is never in the keep set, so it is removed.
        if (!keep.Contains(child.Get(attribute)!))
        {
          parent.Remove(child);
        }
      }
    }
    return result;
  }

  /// <summary>The copy without these attributes; the element itself is left untouched.</summary>
  static EtElement Without(EtElement element, params string[] attributes)
  {
    EtElement result = element.DeepCopy();
    foreach (string attribute in attributes)
    {
      result.RemoveAttribute(attribute);
    }
    return result;
  }

  /// <summary>
  /// An element naming a substituted body gets a copy naming the substitute; one naming none is returned as is.
  /// </summary>
  static EtElement WithKnownBodies(EtElement element)
  {
    string[] bodyAttributes = ["body_name", "holster_body_name"];
    // The whole subtree is checked first, so an element naming no substituted body is shared
    // rather than copied.
    bool reaching = element.Iter(null).Any(node => bodyAttributes.Any(a =>
    {
      string? body = node.Get(a);
      return body is not null && BodySubstitutes.ContainsKey(body);
    }));
    if (!reaching)
    {
      return element;
    }
    // The copy leaves the indexed definition naming the original body.
    EtElement result = element.DeepCopy();
    foreach (EtElement node in result.Iter(null))
    {
      foreach (string attribute in bodyAttributes)
      {
        string? body = node.Get(attribute);
        if (body is not null && BodySubstitutes.TryGetValue(body, out string? substitute))
        {
          node.Set(attribute, substitute);
        }
      }
    }
    return result;
  }
}
