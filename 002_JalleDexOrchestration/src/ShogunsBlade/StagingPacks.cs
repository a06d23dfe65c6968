using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// What the Shogunate Edition makes of the packs for the staging log's end
/// piece, kept together.
/// </summary>
/// <param name="Packs">The reordered pack list, built exactly as the load
/// path orders it.</param>
/// <param name="Issues">The load's issues with the edition's own appended.</param>
/// <param name="Fielded">The packs with the edition's tabs laid over them, or
/// the same packs where the edition stands aside.</param>
/// <param name="Edition">The edition's tabs, or null where it stood aside.</param>
/// <param name="NotUsed">Why the line says the packs are not moved, or null.</param>
public sealed record StagingPacks(
    TroopPackSet Packs,
    IReadOnlyList<JalleDex.Core.Issue> Issues,
    TroopPackSet Fielded,
    ShogunateEditionTabs? Edition,
    string? NotUsed)
{
    /// <summary>The tabs the editor's own rows stand in.</summary>
    public IReadOnlyList<string> EditorTabs { get; init; } = [];

    /// <summary>Whether the ShōgunsBlade editor brought rows that are not
    /// fielded with the edition.</summary>
    public bool ShogunsEditorWaits { get; init; }

    /// <summary>
    /// The reading the end piece resolves date-blind packs through: where the
    /// edition stands aside this is <paramref name="forEra"/>, the era's packs
    /// as before; where it stands it is what the edition's tabs mean at
    /// <paramref name="year"/>.
    /// </summary>
    public TroopPackSet ResolveFrom(int year, TroopPackSet forEra)
    {
        // The year is read only when the edition stands; where it stands aside, the era's packs
        // come back untouched whatever the year.
        return Edition is null ? forEra : Fielded.ForYear(year);
    }

    /// <summary>
    /// The edition's regionings, or null where it stands aside.
    /// </summary>
    public Func<string, string?>? RegionOf =>
        Edition is { } edition ? new Func<string, string?>(edition.RegionOf) : null;

    /// <summary>
    /// The edition's troop books, or null where the edition stands aside.
    /// </summary>
    public IReadOnlyDictionary<string, ClanTroops>? Clans => Edition?.Clans;

    /// <summary>
    /// The edition's traits, or null where the edition stands aside.
    /// </summary>
    public TraitSets? TraitSets => Edition?.TraitSets;

    /// <summary>
    /// The edition's Sashimono for a battle at <paramref name="year"/>, or null
    /// where the edition fields none.
    /// </summary>
    public RequestSashimono? SashimonoFor(int year, int? share)
    {
        // Null either where the edition stands aside or where it stands without a Sashimono block;
        // both give no contract.
        ShogunateEditionSashimono? block = Edition?.Sashimono;
        if (block is null)
            return null;
        return JalleDex.Core.Battlefield.Sashimono.ForBattle(share, year, block.From, block.Riders, block.Foot);
    }
}

/// <summary>
/// Lays the Shogunate Edition's tabs over the packs: the load's order, the
/// source facet resolving it, and the end piece's words for it.
/// </summary>
public static class ShogunateEditionStaging
{
    /// <summary>Whether the edition is switched on, its mod loaded in CK3 and
    /// its add-on fielded.</summary>
    public static bool Offered(bool shogunateEdition, Ck3Files ck3, IReadOnlyList<string>? addOns)
    {
        // All three must hold. A null add-on list makes the last test null, and null == true is
        // false, so it is never offered without add-ons.
        return shogunateEdition
            && ShogunateMod.LoadedIn(ck3) is not null
            && addOns?.Contains("ShogunsBladeShogunate", StringComparer.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// The packs the battle resolves troop names through, built exactly as the
    /// load path orders it, plus the edition's tabs and the end piece's words
    /// for it: taken from the edition's own book where it stands, left where
    /// the edition stands aside, and stood aside with the reason where it
    /// should but cannot.
    /// </summary>
    /// <param name="shogunateEdition">The flavour switched on.</param>
    /// <param name="ck3">The CK3 install facet, whose mod list holds the
    /// edition's mod.</param>
    /// <param name="bannerlordInstallRoot">Where the add-ons' packs are read from.</param>
    /// <param name="addOns">This battle's add-on ids, in load order, or null.</param>
    /// <param name="sittingOut">Optional: the modules each editor receives but
    /// sits out this battle, keyed by its id, blanking the rows those packs
    /// contribute.</param>
    public static StagingPacks LoadPacks(
        bool shogunateEdition,
        Ck3Files ck3,
        string bannerlordInstallRoot,
        IReadOnlyList<string>? addOns,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>>? sittingOut = null)
    {
        // Marks the packs of an editor that sits modules out with what it sits out.
        List<TroopPack> Shed(IEnumerable<TroopPack> packs, string? editor = null) =>
            packs.Select(pack =>
                    sittingOut is not null
                    && (editor ?? pack.Module) is { } module
                    && BannerlordModuleFolder.IsEditor(module)
                    && sittingOut.TryGetValue(module, out IReadOnlyCollection<string>? sitting)
                    && sitting.Count > 0
                        ? pack.WithSittingOut(sitting)
                        : pack)
                .ToList();

        // Offered already fails for a null list, so the second test only lets the code below use
        // addOns as non-null.
        bool edition = Offered(shogunateEdition, ck3, addOns);
        if (!edition || addOns is null)
        {
            (TroopPackSet loaded, IReadOnlyList<JalleDex.Core.Issue> issues) = TroopPackLoader.LoadAll(
                MappingLoader.PackRoots(bannerlordInstallRoot, addOns));
            // Sitting packs are shed over what the load made; shedding only
            // removes, so it runs whether or not this edition stands.
            TroopPackSet packs = sittingOut is { Count: > 0 }
                ? TroopPackSet.Merge(Shed(loaded.Packs))
                : loaded;
            // Without the edition the fielded packs are the loaded packs themselves.
            return new StagingPacks(packs, issues, packs, Edition: null, NotUsed: null);
        }

        // The packs up to and including the edition's add-on are loaded together.
        int shogunate = addOns.ToList().FindIndex(id => string.Equals(id, "ShogunsBladeShogunate", StringComparison.OrdinalIgnoreCase));
        (TroopPackSet atShogunate, IReadOnlyList<JalleDex.Core.Issue> loadIssues) =
            TroopPackLoader.LoadAll(MappingLoader.PackRoots(bannerlordInstallRoot, addOns.Take(shogunate + 1)));
        // Shed keeps every pack and only marks some, so the merged set holds as many packs as the
        // load made.
        TroopPackSet overShogunate = sittingOut is { Count: > 0 } ? TroopPackSet.Merge(Shed(atShogunate.Packs)) : atShogunate;
        var editorParts = new List<(string Id, IReadOnlyList<TroopPack> Packs)>();
        var editorIssues = new List<JalleDex.Core.Issue>();
        // The packs of each add-on after the edition are read alone, in load order.
        foreach (string addOn in addOns.Skip(shogunate + 1))
        {
            // An add-on with no packs path adds neither packs nor issues.
            string? editorPacks = MappingLoader.AddOnPacksPath(bannerlordInstallRoot, addOn);
            if (editorPacks is null)
                continue;
            (TroopPackSet set, IReadOnlyList<JalleDex.Core.Issue> editorLoadIssues) = TroopPackLoader.LoadAll([editorPacks]);
            // No editor is named here, so each pack is matched against sittingOut by its own
            // module.
            editorParts.Add((addOn, Shed(set.Packs)));
            editorIssues.AddRange(editorLoadIssues);
        }
        // All packs in load order, as they stand without the edition's tabs.
        TroopPackSet overAll = TroopPackSet.Merge(overShogunate.Packs
            .Concat(editorParts.SelectMany(part => part.Packs))
            .ToList());
        // The load's issues come first, then each later add-on's in load order. This is a fresh
        // list, so what the edition adds below never reaches the loader's own lists.
        List<JalleDex.Core.Issue> allIssues = [.. loadIssues, .. editorIssues];
        // The edition's rows need ShōgunsBlade itself fielded. Without it the edition stands
        // aside, but every add-on's packs are still kept.
        if (!addOns.Contains("ShogunsBlade", StringComparer.OrdinalIgnoreCase))
        {
            // ShōgunsBlade is not fielded, so the edition has nothing to point its
            // rows at.
            const string skipped = "ShōgunsBlade is not fielded in this battle, and the edition's rows name its troops";
            return new StagingPacks(overAll, allIssues, overAll, Edition: null, NotUsed: skipped);
        }
        // The edition's files are read from its module data. With no such folder it stands aside.
        string? addOnModuleData = MappingLoader.AddOnModuleDataPath(bannerlordInstallRoot, "ShogunsBladeShogunate");
        if (addOnModuleData is null)
        {
            const string skipped = "Bannerlord was not found, so the edition's files could not be read";
            return new StagingPacks(overAll, allIssues, overAll, Edition: null, NotUsed: skipped);
        }
        // The edition's problems go in with the load's, so a tab file that would
        // not read can say why the edition stands aside.
        ShogunateEditionTabs? tabs = ShogunateEditionTabs.Read(addOnModuleData, out string why, allIssues);
        // The reason from Read goes into both the warning and NotUsed. For example, "X" becomes
        // "X, so this battle is fought as without it".
        if (tabs is null)
        {
            string skipped = $"{why}, so this battle is fought as without it";
            allIssues.Add(new JalleDex.Core.Issue(
                JalleDex.Core.IssueSeverity.Warning, 0,
                $"ShōgunsBlade: Shogunate Edition: {skipped}."));
            return new StagingPacks(overAll, allIssues, overAll, Edition: null, NotUsed: skipped);
        }
        // Shed never drops packs, so this counts the ShōgunsBlade editor's packs as loaded.
        bool editorsWaiting = editorParts.Any(part => IsShogunsEditor(part.Id) && part.Packs.Count > 0);
        // The editor's own tabs file, read through the edition's tabs and
        // blanked on the same baseline as the books.
        List<TroopPack> editor = addOns.Contains("ShogunsBladeShogunateEditor", StringComparer.OrdinalIgnoreCase)
            ? Shed(EditorRows(bannerlordInstallRoot, tabs, allIssues), "ShogunsBladeShogunateEditor")
            : [];
        // The ShōgunsBlade editor's packs are left out of the fielded set but stay in Packs.
        // ShogunsEditorWaits lets the log say so.
        TroopPackSet overEdition = tabs.Between(
            overShogunate.Packs,
            editorParts.Where(part => !IsShogunsEditor(part.Id)).SelectMany(part => part.Packs),
            editor);
        // Each tab name drops everything up to its first '/': "a/b" gives "b". A name without '/'
        // stays whole, because IndexOf gives -1 and the slice starts at 0.
        return new StagingPacks(overAll, allIssues, overEdition, tabs, NotUsed: null)
        {
            EditorTabs = [.. editor.Select(pack => pack.Name[(pack.Name.IndexOf('/') + 1)..])],
            ShogunsEditorWaits = editorsWaiting,
        };
    }

    /// <summary>Whether the add-on is the ShōgunsBlade editor.</summary>
    private static bool IsShogunsEditor(string id) =>
        string.Equals(id, "ShogunsBladeEditor", StringComparison.OrdinalIgnoreCase);

    /// <summary>The Sashimono's answer for a battle, or null where the edition
    /// fields none.</summary>
    /// <param name="staging">The reading whose books the defenders answer by.</param>
    /// <param name="year">The battle's year.</param>
    /// <param name="share">The contract's own percent, or null to follow the
    /// edition's default.</param>
    /// <param name="engagement">The battle's kind, which decides whether they
    /// are handed out at all.</param>
    public static string? SashimonoLine(StagingPacks staging, int year, int? share, EngagementKind engagement)
    {
        // No block means no line at all, whatever the engagement.
        ShogunateEditionSashimono? block = staging.Edition?.Sashimono;
        if (block is null)
            return null;
        // The engagement kind is tested first. Only after that does a missing contract split by
        // share: a share that clamps to nonzero means the year came before From. A null share, or
        // one that clamps to zero, reads as Off.
        string answer = KingsGuardPlan.TakesTheField(engagement)
            ? staging.SashimonoFor(year, share) is { } contract
                ? $"{contract.Share}% of the edition's men, riders {string.Join(", ", contract.Riders)}, on foot {string.Join(", ", contract.Foot)}"
                : share is { } asked && JalleDex.Core.Battlefield.Sashimono.ClampShare(asked) != 0
                    ? $"none: {year} is before {block.From}, when they start"
                    : "none: Sashimono is Off"
            : "none: only a field battle or a siege hands them out";
        return $"SASHIMONO:  {answer}.";
    }

    /// <summary>The editor's own tabs file, read through the edition's tabs so
    /// the rows land in the tabs they name; empty when the editor is not
    /// installed where Bannerlord looks.</summary>
    private static IReadOnlyList<TroopPack> EditorRows(
        string bannerlordInstallRoot,
        ShogunateEditionTabs edition,
        List<JalleDex.Core.Issue> said)
    {
        // An editor not installed where Bannerlord looks gives no rows, so no editor tabs.
        string? moduleData = MappingLoader.AddOnModuleDataPath(bannerlordInstallRoot, "ShogunsBladeShogunateEditor");
        if (moduleData is null)
            return [];
        // Only each tab's id and start year are handed to the loader.
        var tabs = edition.Tabs.Select(tab => new EditionTab(tab.Id, tab.From)).ToList();
        // Every row is restamped with the editor's id as its module, keeping name, cultures,
        // start, remaps and sitting-out.
        return EditionTabFiles.LoadEditorPacks(
            Path.Combine(moduleData, "sbse_custom_tabs"), tabs, "sbse_custom_tabs", said)
          .Select(pack => new TroopPack(pack.Name, pack.Cultures, pack.From, pack.DatesRemaps, "ShogunsBladeShogunateEditor", pack.SittingOut))
          .ToList();
    }

    /// <summary>The staging log's own line for the edition, or null where it was
    /// not asked for.</summary>
    public static string? Line(StagingPacks staging, int year, IEnumerable<(string Culture, SideCulture Realm)> realms)
    {
        ShogunateEditionTabs? tabs = staging.Edition;
        if (tabs is null)
        {
            string? note = staging.NotUsed;
            // A stand-aside with no reason writes no line. One with a reason says why.
            return note is null ? null : $"SHOGUNATE EDITION:  not fielded: {note}.";
        }
        // The cultures the realms fight as Japanese, with their regions, each once.
        var overlaid = realms
            .Where(realm => !string.IsNullOrWhiteSpace(realm.Culture)
                         && string.Equals(realm.Realm.FightsAs, "japanese", StringComparison.OrdinalIgnoreCase))
            .Select(realm => $"{realm.Culture} {realm.Realm.Region ?? "none"}")
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Each culture and region pair appears once, compared ordinally. A realm with no region
        // shows as "none".
        string regions = overlaid.Count == 0
            ? $"no realm here fights as Japanese through it"
            : $"regions {string.Join(", ", overlaid)}";
        // The first tab is named only when no tab reaches the year.
        var first = tabs.Tabs[0];
        string editors = (staging.EditorTabs.Count == 0 ? string.Empty
                : $"; the Shogunate Editor's own rows in tabs {string.Join(", ", staging.EditorTabs)}")
            + (staging.ShogunsEditorWaits ? "; the ShōgunsBlade Editor's rows are not fielded with the edition" : string.Empty);
        // No tab reaching the year means the fielded packs answer as without the edition.
        if (tabs.ForYear(year) is not { } tab)
            return $"SHOGUNATE EDITION:  no tab reaches {year} (the first, {first.Id}, is from {first.From}), so the packs answer as without it; {regions}{editors}.";
        return $"SHOGUNATE EDITION:  tab {tab.Id}, from {tab.From}, answers {year} over ShōgunsBlade's packs; {regions}{editors}.";
    }
}
