namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>
/// A troop of a culture flavour pack: its id, name, tier and pieces.
/// </summary>
internal sealed record FlavourTroop(
    string Id,
    string Name,
    int Tier,
    IReadOnlyList<string> Pieces);
