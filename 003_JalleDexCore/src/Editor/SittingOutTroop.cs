/*
 * Holds one troop's id, display name and item list, all set once by the constructor and only read
 * afterwards.
 */
namespace JalleDex.Core.Editor;

/// <summary>Troop row within the SittingOut view.</summary>
public sealed class SittingOutTroop
{
    public SittingOutTroop(string troopId, string name, System.Collections.Generic.IReadOnlyList<string> items)
    {
        TroopId = troopId;
        Name = name;
        // The list reference is kept as passed, without being copied.
        Items = items;
    }

    public string TroopId { get; }
    public string Name { get; }
    public System.Collections.Generic.IReadOnlyList<string> Items { get; }
}
