namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>A module the builds take content from, pinned by its id and the workshop item it comes as.</summary>
public sealed record LockedModule(string Id, string WorkshopId)
{
    public static LockedModule Shokuho { get; } = new("Shokuho", ShogunsBladeInstall.ShokuhoWorkshopId);

    // The workshop item of Dreams of Legends is not written anywhere in this source; only its module folder is.
    public static LockedModule DreamsOfLegends { get; } = new("ShokuhoLegends", string.Empty);
}

/// <summary>What a build takes from Shokuho (or Dreams of Legends): the items, crafting pieces, templates and weapon descriptions.</summary>
public sealed class ShokuhoChosen
{
    public List<EtElement> Items { get; } = [];
    public List<EtElement> Pieces { get; } = [];
    public List<EtElement> Templates { get; } = [];
    public List<EtElement> Descriptions { get; } = [];
}

/// <summary>The Shogunate Edition's further items: Shokuho's, Dreams of Legends', and those left out with why.</summary>
public sealed record ShogunateEditionExtras(IReadOnlyList<string> Shokuho, IReadOnlyList<string> Dreams, IReadOnlyList<string> LeftOut);
