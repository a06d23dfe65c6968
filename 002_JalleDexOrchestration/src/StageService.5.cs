using System.Globalization;
using JalleDex.Core;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Ck3;
using JalleDex.Orchestration.CultureFlavour;

namespace JalleDex.Orchestration;

/// <summary>
/// The headless battle-staging flow.
/// </summary>
public static partial class StageService
{
    /// <summary>
    /// Why a battle's sides cannot be staged, or <c>null</c> if they can: a side that names more
    /// armies than could be read, a regiment that appears more than once, or an army listed twice.
    /// </summary>
    /// <remarks>
    /// The number of armies is checked only when CK3 said one at all. A battle whose count it
    /// never wrote is the ordinary case, not a broken one.
    /// </remarks>
    public static string? WhyNotStageable(LiveBattle live)
    {
        if (live is null) throw new ArgumentNullException(nameof(live));
        foreach (var side in live.Sides)
        {
            var declared = side.RegimentMen;
            // A negative ArmiesClaimed means CK3 wrote no count, so the check is skipped. Reading
            // more armies than claimed is accepted; only reading fewer fails.
            if (side.ArmiesClaimed >= 0 && side.Armies.Count < side.ArmiesClaimed)
                return $"side {side.Index + 1} does not reconcile: it claims {side.ArmiesClaimed} army(ies) and only {side.Armies.Count}" +
                    " could be read, so the walk has missed one.";
            // Handles of -1 are left out, so several such regiments never count as repeats of one
            // another.
            var handles = side.Armies.SelectMany(a => a.Regiments).Select(r => r.Handle).Where(h => h != -1).ToList();
            var unique = handles.Distinct().Count();
            if (unique != handles.Count)
                return $"side {side.Index + 1} does not reconcile: {handles.Count - unique:N0} of its {handles.Count:N0} regiments" +
                    $" appear more than once, so its {declared:N0} men are being counted twice.";
            var armies = side.Armies.Select(a => a.Handle).ToList();
            if (armies.Distinct().Count() != armies.Count)
                return $"side {side.Index + 1} does not reconcile: it lists the same army more than once.";
        }
        return null;
    }

    private static string Describe(TroopPackSet chosen, TroopPackSet all)
    {
        // Bundled packs are not named for their eras. Say what the builder was actually handed, and
        // which other era was not.
        var selected = chosen.Packs.Select(p => p.Name).ToList();
        // Packs are matched by name, and eras are shown by display name with repeats removed.
        var leftOut = all.Packs.Where(p => !selected.Contains(p.Name)).Select(p => EquipmentEras.DisplayName(p.From)).Distinct().ToList();
        var used = chosen.Packs.Select(p => EquipmentEras.DisplayName(p.From)).Distinct().ToList();
        var which = used.Count == 0 ? "the built-in troop mapping (no eligible equipment pack)" : string.Join(" + ", used);
        // With one chosen era "A" and another era "B" left out, this reads "A  (not yet: B)". With
        // nothing left out, it is the era list alone.
        return leftOut.Count == 0 ? which : $"{which}  (not yet: {string.Join(", ", leftOut)})";
    }

    /// <summary>
    /// The place the battle is named for — the barony its province is in — or <c>null</c> to keep
    /// CK3's name.
    /// </summary>
    /// <remarks>
    /// Kept for something that wants to say where a battle happened (the console's disclosure).
    /// The <i>name</i> goes through <see cref="Named"/>, which knows the county too.
    /// </remarks>
    public static string? Place(Ck3Titles? titles, LiveBattle live, string? nameList = null)
    {
        if (live.Province is not { } province) return null;
        return titles?.PlaceOfProvince(province, nameList);
    }

    /// <summary>
    /// The name list the place is named in: that of the culture of whoever holds its barony, or
    /// failing that its county. <c>null</c> keeps CK3's base name.
    /// </summary>
    private static string? PlaceTongue(Ck3Session session, Ck3Titles? titles, LiveBattle live, out string why)
    {
        if (titles is null || live.Province is not { } province)
        {
            why = titles is null
                ? "the titles were not loaded, so the place keeps CK3's base name"
                : "the battle has no province, so there is no place to name";
            return null;
        }

        var misses = new List<string>();
        // The barony is tried before the county, and the first title with a readable holder ends
        // the search. A holder whose culture has no name list still returns null from here, and
        // the county is then not tried.
        foreach (var (key, level) in new (string?, string)[] { (titles.BaronyKeyOfProvince(province), "barony"), (titles.CountyOf(province), "county") })
        {
            if (key is null)
            {
                misses.Add($"CK3's files put province {province} in no {level}");
                continue;
            }
            if (HolderTongue(session, titles, key, "the place", out var nameList, out var read))
            {
                // A hit on the county still reports why the barony was passed over.
                why = misses.Count > 0 ? read + "; " + string.Join("; ", misses) : read;
                return nameList;
            }
            misses.Add(read);
        }
        why = "nobody holds the place, so it keeps CK3's base name (" + string.Join("; ", misses) + ")";
        return null;
    }

    /// <summary>
    /// The name list the county is named in: that of the culture of whoever holds it.
    /// <c>null</c> keeps CK3's base name.
    /// </summary>
    private static string? CountyTongue(Ck3Session session, Ck3Titles? titles, LiveBattle live, out string why)
    {
        if (titles is null || live.Province is not { } province)
        {
            why = titles is null
                ? "the titles were not loaded, so the county keeps CK3's base name"
                : "the battle has no province, so there is no county to name";
            return null;
        }

        var county = titles.CountyOf(province);
        if (county is null)
        {
            why = $"CK3's files put province {province} in no county";
            return null;
        }
        if (HolderTongue(session, titles, county, "the county", out var nameList, out why))
            return nameList;
        // why already holds HolderTongue's reason and is wrapped here, not replaced.
        why = "nobody holds the county, so it keeps CK3's base name (" + why + ")";
        return null;
    }

    /// <summary>
    /// Whether the title <paramref name="key"/> has a holder that could be read, and if so the name
    /// list of the holder's culture (<c>null</c> when the culture has none).
    /// </summary>
    private static bool HolderTongue(Ck3Session session, Ck3Titles titles, string key, string what, out string? nameList, out string read)
    {
        // nameList is set before any return, since both false paths leave it untouched.
        nameList = null;
        var held = session.Reader.HeldTitles.ByKey(key);
        if (held is null)
        {
            read = key + " is on no live title";
            return false;
        }
        var holding = session.Reader.HeldTitles.HolderOf(held.Id);
        if (!holding.Held)
        {
            read = key + " has no holder that could be read";
            return false;
        }
        var holder = session.Reader.ReadCharacterFull(holding.Holder);
        nameList = titles.Cultures?.NameListOf(holder.CultureKey);
        var name = holder.Name ?? $"character {holding.Holder}";
        read = nameList is not null
            ? $"named in the tongue of {key}'s holder {name}: {holder.CultureKey} ({nameList})"
            : $"{key}'s holder {name} is of culture {holder.CultureKey ?? "(unread)"}, which has no name list, so {what} keeps CK3's base name";
        // True means a holder was read, not that a name list was found. Callers stop looking on
        // true even when nameList is null.
        return true;
    }

    /// <summary>
    /// The name of the county the battle's province is in, or <c>null</c> when there is none.
    /// </summary>
    public static string? County(Ck3Titles? titles, LiveBattle live, string? countyNameList = null)
    {
        if (live.Province is not { } province || titles is null) return null;
        return titles.TitleName(titles.CountyOf(province), countyNameList);
    }

    /// <summary>
    /// The name the scene is staged under, and the one it is looked up by — so the console
    /// disclosure and the row staged always say the same thing.
    /// </summary>
    /// <remarks>
    /// A county's capital is named after the county; any other barony after itself.
    /// </remarks>
    public static string? Named(Ck3Titles? titles, LiveBattle live, string? nameList, string? countyNameList, out string why)
    {
        if (titles is null || live.Province is not { } province)
        {
            why = titles is null
                ? "the titles were not loaded, so CK3's name for the battle is not known"
                : "the battle has no province, so CK3 names it after nowhere";
            return null;
        }

        var barony = Place(titles, live, nameList);
        var county = County(titles, live, countyNameList);
        // The capital check runs first, so a capital barony with a county name is always named
        // after the county, even when the barony has a name of its own.
        if (titles.IsCountyCapital(province) && county is not null)
        {
            // When the barony has no name, the reason falls back to its raw key.
            why = $"CK3 calls it the Battle of {county}: {barony ?? titles.BaronyKeyOfProvince(province)} is the capital of {county}, and CK3 names a county's capital after the county";
            return county;
        }
        if (barony is not null)
        {
            why = titles.CountyOf(province) is null
                ? $"CK3 calls it the Battle of {barony}: the province is in no county"
                : $"CK3 calls it the Battle of {barony}: {barony} is not the capital of {county ?? titles.CountyOf(province)}, and CK3 names any other barony after itself";
            return barony;
        }
        why = $"province {province} has no name in CK3's files, so CK3's name for the battle is not known";
        return null;
    }

    /// <summary>
    /// Where the battle was fought: the place, followed by its county when the county is called
    /// something other than the place. <c>null</c> when there is no place.
    /// </summary>
    public static string? Region(Ck3Titles? titles, LiveBattle live, string? nameList = null, string? countyNameList = null)
    {
        if (titles is null || live.Province is not { } province) return null;
        var place = Place(titles, live, nameList);
        if (place is null) return null;

        // A county whose base name is the place's own adds nothing after it.
        var countyName = titles.TitleName(titles.CountyOf(province), null);
        // Both names here are base names, read without either name list, so whether the county is
        // appended never depends on the tongue. Only the returned text is rendered in the lists.
        // With place "X" in a county also called "X", only "X" comes back.
        if (countyName is null || string.Equals(countyName, Place(titles, live), StringComparison.Ordinal)) return place;

        var county = County(titles, live, countyNameList);
        return county is { Length: > 0 } ? $"{place}, {county}" : place;
    }

    /// <summary>
    /// The title the battle's province is <i>de jure</i> part of, as a country: its kingdom, else its
    /// empire, else its duchy. <c>null</c> when that has no name or is called the same as the
    /// province's county.
    /// </summary>
    public static string? Country(Ck3Titles? titles, LiveBattle live)
    {
        if (titles is null || live.Province is not { } province) return null;
        var chain = titles.DeJureOfProvince(province);
        static string? FirstOf(IEnumerable<string?> keys) => keys.FirstOrDefault(k => k is not null);
        // Kingdom beats empire beats duchy whatever order the chain is in. Within one rank, the
        // first such key in chain order wins.
        var country = titles.TitleName(
            FirstOf(chain.Where(k => k.StartsWith("k_", StringComparison.Ordinal))) ??
            FirstOf(chain.Where(k => k.StartsWith("e_", StringComparison.Ordinal))) ??
            FirstOf(chain.Where(k => k.StartsWith("d_", StringComparison.Ordinal))), null);
        var holder = titles.TitleName(titles.CountyOf(province), null);
        // The comparison is against the county's base name. A country spelled the same as the
        // county is dropped as adding nothing.
        return !string.IsNullOrWhiteSpace(country) && !string.Equals(country, holder, StringComparison.Ordinal) ? country : null;
    }

    /// <summary>
    /// What levies are called in CK3's own text, or "Levies" when its files say nothing.
    /// </summary>
    private static string? LevyName(Ck3Titles? titles)
        => titles?.Text("game_concept_levies") is { } levies && !string.IsNullOrWhiteSpace(levies) ? levies : "Levies";

    /// <summary>
    /// What the peasant militia is called in CK3's own text, or <c>null</c> when its files say
    /// nothing, so nothing is renamed.
    /// </summary>
    /// <remarks>
    /// A text holding a <c>$…$</c> or <c>[…]</c> macro is not a written name, so it is not used.
    /// </remarks>
    private static string? PeasantryName(Ck3Titles? titles)
        => titles?.Text("game_concept_peasant_militia") is { } peasants && !string.IsNullOrWhiteSpace(peasants) && peasants.IndexOf('$') < 0 && peasants.IndexOf('[') < 0
            ? peasants
            : null;

    /// <summary>
    /// The ground the battle's province is on, from CK3's terrain table, with CK3's own name for it.
    /// Anything that cannot be read leaves the default field.
    /// </summary>
    private static TerrainKind TerrainFor(Ck3ProvinceTerrain? table, LiveBattle live, string what, out string why, out string? ck3Terrain)
    {
        ck3Terrain = null;
        if (live.Province is not { } province)
        {
            why = $"the province could not be read, so the {what} is on the default field.";
            return TerrainKind.Unknown;
        }
        if (table is null)
        {
            why = $"the {what} is in province {province}, but CK3's terrain table could not be read, so it is on the default field.";
            return TerrainKind.Unknown;
        }
        var named = table.TerrainOf(province);
        if (named is null)
        {
            why = $"province {province} is not in CK3's terrain table, so the {what} is on the default field.";
            return TerrainKind.Unknown;
        }
        // ck3Terrain is set only when the table names the province; every other path leaves it
        // null with Unknown.
        ck3Terrain = named;
        var kind = Ck3Terrain.Of(named);
        why = $"the {what} is in province {province}, which CK3 calls {named} ({kind}).";
        return kind;
    }

    private static string Dump(Ck3Session session, LiveBattle live, string battleId, Ck3PersonStyler styler, Ck3ProvinceTerrain? terrain)
    {
        try
        {
            return Ck3CombatDump.Write(session, live, battleId, styler: styler, terrain: terrain);
        }
        catch (Exception e)
        {
            // Any failure in the dump becomes a message, so staging goes on without it.
            return $"the combat could not be dumped for later study ({e.Message}). The battle is unaffected.";
        }
    }

    private static string DescribeGarrison(LiveSide garrison)
    {
        var regiments = garrison.Armies.SelectMany(a => a.Regiments).ToList();
        // An empty garrison is shown as "NOBODY" rather than as an empty string.
        return regiments.Count == 0
            ? "NOBODY"
            : string.Join(" + ", regiments.Select(r => r.Kind switch
            {
                RegimentKind.Levies => $"{r.Men:N0} levy",
                RegimentKind.Knight => $"{r.KnightName ?? $"character {r.KnightHandle}"} (champion)",
                _ => $"{r.Men:N0} {r.TypeKey ?? "unknown"}{(r.Stationed ? " (stationed there)" : string.Empty)}",
            }));
    }

    /// <summary>
    /// The scene a siege is fought on: a hand-catalogued one first, then an add-on's regional map,
    /// then the flavoured siege map for the garrison's culture, with the keep it falls back to.
    /// </summary>
    private static RequestScene ChooseSiegeScene(
        LiveSiege siege, string battleId,
        string? bannerlordInstallRoot, Ck3Side garrison, TroopResolver resolver, IReadOnlyList<string> addOns, Ck3DataTables tables,
        IReadOnlyCollection<string> loadedModules, int regionalShare, out string why, out string? sceneName)
    {
        sceneName = null;
        var levels = SiegeGround.UpgradeLevelFor(siege.FortLevel);
        // A breach level above 2 is staged as 2. A BreachLevel of 3 gives 2 walls breached.
        var breaches = Math.Min(siege.BreachLevel, 2);
        var scale = $"Castle level {levels} from fort level {siege.FortLevel}; {breaches} wall(s) breached.";

        // A hand catalogue of siege scenes is tried first.
        var extra = ExtraSceneCatalogue.Load(bannerlordInstallRoot, out var extraWhy)?.ChooseSiege(
            siege.Province, tables.Terrain?.TerrainOf(siege.Province), tables.Regions, tables.Titles,
            id => BannerlordScenes.ModuleOfScene(bannerlordInstallRoot, id),
            loadedModules, battleId, upgradeLevel: levels, features: ProvinceFeaturesOf(tables, siege.Province));
        // The catalogue wins only when it yields a scene. Otherwise its reasons ride along after
        // the later choices.
        if (extra is { Scene: { } chosenExtra })
        {
            sceneName = chosenExtra.Name;
            why = extra.Why + "  " + scale;
            return new RequestScene(Terrain: null, SceneId: chosenExtra.Id, SceneUpgradeLevel: levels, BreachedWalls: breaches, TowerLanes: chosenExtra.TowerLanes);
        }

        // Blank reasons are dropped, so a catalogue that loaded but chose nothing adds only its
        // own reason.
        var extraPart = string.Join("  ", new[] { extraWhy, extra?.Why }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var region = RegionalScene(addOns, siege.Province, tables, battleId, bannerlordInstallRoot, siege: true, share: regionalShare, out var regionPart);
        if (region is not null)
        {
            why = $"{regionPart}  {scale}{(extraPart.Length > 0 ? "  " + extraPart : string.Empty)}" +
                (region.TowerLanes is { } lanes ? $"  It has {lanes} lane(s) for a siege tower." : string.Empty);
            return new RequestScene(Terrain: null, SceneId: region.Id, SceneUpgradeLevel: levels, BreachedWalls: breaches, TowerLanes: region.TowerLanes);
        }

        // The culture comes from the first of the garrison's realms only.
        var liegeRealm = garrison.Realms.FirstOrDefault();
        var liegeNation = liegeRealm is null ? null : resolver.ResolveCulture(liegeRealm.CultureKey, liegeRealm.CultureName, liegeRealm.HeritageKey);
        var liegeInBannerlord = liegeNation?.Bannerlord;
        var why2 = liegeRealm is null || liegeNation is null ? "no garrison realm to take a culture from" : $"garrison culture {liegeRealm.CultureName} -> {liegeInBannerlord}{(liegeNation.Matched ? string.Empty : " (unmapped, the default)")}";
        var scenes = BannerlordScenes.Load(bannerlordInstallRoot);
        var (sieged, defence) = FlavourMaps.For(bannerlordInstallRoot, addOns).Siege(
            scenes, battleId, liegeInBannerlord, liegeRealm?.CultureKey, liegeRealm?.HeritageKey, levels, siege.Province, tables.Titles);
        sceneName = sieged.SceneName;
        why = $"{sieged.Why}  ({why2}.)  {scale}{(regionPart.Length > 0 ? "  " + regionPart : string.Empty)}{(extraPart.Length > 0 ? "  " + extraPart : string.Empty)}";
        // The keep: looked up for the map chosen, then for the defence map. Null where Bannerlord
        // has no keep for either.
        var keepSlot = BannerlordKeeps.OnDisk(bannerlordInstallRoot, sieged.SceneId, levels)
            ?? BannerlordKeeps.OnDisk(bannerlordInstallRoot, defence.SceneId, levels);
        why += keepSlot is not null ? "  Its keep is " + keepSlot + "." : "  Bannerlord names no keep for it, so a lord at home is not stormed in one.";
        // Only this path sets KeepSceneId. The catalogue and regional paths stage without a keep,
        // and only those two pass TowerLanes.
        return new RequestScene(Terrain: null, SceneId: sieged.SceneId, SceneUpgradeLevel: levels, BreachedWalls: breaches, KeepSceneId: keepSlot);
    }

    /// <summary>A closure answering "is this province — the one the battle is fought in — in the region?".</summary>
    private static Func<string, bool>? RegionsOf(int? province, Ck3DataTables tables, out string regionsWhy)
    {
        regionsWhy = string.Empty;
        if (tables.Regions is not { } regions)
        {
            // The reason starts with "; " so callers can append it straight after their own text.
            regionsWhy = "; CK3's regions did not load, so nowhere is in one";
            return _ => false;
        }
        // Regions are known here, but a missing or non-positive province is placed in none of
        // them.
        if (province is null or <= 0) return _ => false;
        // The province's de jure titles, so a region written in terms of any of them is matched.
        var lieges = tables.Titles?.DeJureOfProvince(province.Value) ?? Array.Empty<string>();
        return region => regions.Knows(region) && regions.Contains(region, province.Value, lieges);
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark on any machine. Up to two decimals are
    /// shown, e.g. 1.5 gives "1.5" and 2 gives "2". Null gives "none".
    /// </summary>
    private static string Amount(float? amount) => amount?.ToString("0.##", CultureInfo.InvariantCulture) ?? "none";

    private static RequestScene ChooseScene(TerrainKind terrain, string battleId, string? bannerlordInstallRoot,
        IReadOnlyList<string> addOns, int? province, Ck3DataTables tables, int regionalShare, out string why, out string? sceneName, out string? sceneGround,
        Func<IReadOnlyList<string>, string?>? deal = null)
    {
        sceneName = null;
        sceneGround = null;
        // An add-on's regional map for the province's region, tried before the flavoured field maps.
        var region = RegionalScene(addOns, province, tables, battleId, bannerlordInstallRoot, siege: false, share: regionalShare, out var regionPart, deal);
        if (region is not null)
        {
            why = regionPart;
            sceneGround = region.Family;
            // Unknown terrain is sent as no terrain rather than as the name "Unknown".
            return new RequestScene(Terrain: terrain == TerrainKind.Unknown ? null : terrain.ToString(), SceneId: region.Id, Shogun2Ground: Shogun2SpeechFacts.GroundFromMap(region.Id, region.Family));
        }

        var flavoured = FlavourMaps.For(bannerlordInstallRoot, addOns);
        var scenes = BannerlordScenes.Load(bannerlordInstallRoot);
        var pick = flavoured.Field(scenes, terrain, province is { } p ? tables.Terrain?.TerrainOf(p) : null, battleId,
            province, tables.Regions, tables.Titles,
            deal is null ? null : fields =>
            {
                var dealt = deal(fields.Select(x => x.Id).ToList());
                // If the dealt id is not among the fields offered, or deal returns null, no field
                // is picked here.
                return fields.FirstOrDefault(f => string.Equals(f.Id, dealt, StringComparison.Ordinal));
            });
        sceneName = pick.SceneName;
        sceneGround = pick.Ground;
        why = pick.Why + (pick.Naval ? "  NAVAL — nothing fights at sea yet, so this is being staged on land." : string.Empty) + (regionPart.Length > 0 ? "  " + regionPart : string.Empty);
        return new RequestScene(Terrain: pick.Terrain == TerrainKind.Unknown ? null : pick.Terrain.ToString(), SceneId: pick.SceneId, Naval: pick.Naval);
    }

    /// <summary>
    /// The ground this battle was fought on, on an add-on's own map catalogue: whether the
    /// province's region is one the module has maps for, and which of its maps the battle's own
    /// id lands on. <c>null</c> when no add-on of the game's has a map for it.
    /// </summary>
    private static RegionalMap? RegionalScene(IReadOnlyList<string>? addOns, int? province,
        Ck3DataTables tables, string battleId, string? bannerlordInstallRoot, bool siege, int share, out string why,
        Func<IReadOnlyList<string>, string?>? deal = null)
    {
        // One pass over the game's own add-ons, in load order: the first with a map for the battle
        // is the game's ground for it.
        var reasons = new List<string>();
        foreach (var module in addOns ?? [])
        {
            var moduleName = BannerlordModuleFolder.DisplayName(module);
            var found = AddOnScenes.Load(bannerlordInstallRoot, module, out var missing);
            // A module with no catalogue adds a reason only when the load gave one.
            if (found is null) { if (missing.Length > 0) reasons.Add($"{missing} The ground is not {moduleName}'s."); continue; }
            if (found.Absent.Count > 0) reasons.Add($"{moduleName}'s catalogue names {found.Absent.Count} map(s) not installed, never chosen: {string.Join(", ", found.Absent)}.");
            // A module whose region cannot be placed is skipped rather than guessed at, so its
            // maps are never used for this battle.
            if (province is not { } here || tables.Regions is null || tables.Titles is null || !tables.Regions.Knows(found.Region))
            {
                reasons.Add($"Whether the battle is in {found.Region} could not be read, so {moduleName}'s maps are not used.");
                continue;
            }
            var inTheRegion = tables.Regions.Contains(found.Region, here, tables.Titles.DeJureOfProvince(here));
            // The siege choice does not look at geography or province features; only field maps
            // do.
            if (siege)
            {
                var decided = RegionalMaps.ChooseSiege(moduleName, found.Region, inTheRegion, found.Maps, battleId, share);
                reasons.Add(decided.Why);
                // A siege module that declines passes the choice on to the next module in load
                // order.
                if (decided.Map is null) continue;
                why = string.Join("  ", reasons);
                return decided.Map;
            }
            var geography = tables.Geography;
            var provinceFeatures = ProvinceFeaturesOf(tables, here);
            // This note is added only when the module has maps that need a feature and the
            // province is in its region.
            if (geography is null && inTheRegion && found.Maps.Any(map => map.Needs is not null))
                reasons.Add("CK3's map could not be read, so no coast, island or bridge map is chosen.");
            var chosen = RegionalMaps.Choose(moduleName, found.Region, inTheRegion, tables.Terrain?.TerrainOf(here), provinceFeatures, found.Maps, battleId, share, deal);
            reasons.Add(chosen.Why);
            if (chosen.Map is not null)
            {
                why = string.Join("  ", reasons);
                return chosen.Map;
            }
        }
        // When no module yields a map, why still carries every module's reasons, joined in load
        // order.
        why = string.Join("  ", reasons);
        return null;
    }
}
