using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// The way to CK3's player list: the static at <paramref name="StaticRva"/> holds
/// the handler, the handler the manager at <paramref name="Manager"/>, and the
/// manager the list at <paramref name="Players"/>, with its
/// <paramref name="Capacity"/> and <paramref name="Count"/> beside it.
/// </summary>
/// <param name="LocalId">The manager's own idea of which player is yours.</param>
/// <param name="PlayerId">Where a player's own id is stored, inside the player.</param>
public sealed record Ck3PlayerListRoute(
    long StaticRva,
    int Manager, int Players, int Capacity, int Count,
    int LocalId, int PlayerId);

/// <summary>
/// Finds which player is yours: the id the manager itself keeps, checked against
/// the id each player in its list stores.
/// </summary>
public static class Ck3PlayerList
{
    /// <summary>The most players a list is taken to hold.</summary>
    public const int MostPlayers = 64;

    private static readonly Dictionary<string, Ck3PlayerListRoute> Known = new(StringComparer.Ordinal)
    {
        ["1.19.0.6"] = new(StaticRva: 91289528, Manager: 24, Players: 472, Capacity: 480, Count: 484, LocalId: 496, PlayerId: 112),
        ["1.20.1"] = new(StaticRva: 96986104, Manager: 24, Players: 472, Capacity: 480, Count: 484, LocalId: 496, PlayerId: 112),
        ["1.20.1.1"] = new(StaticRva: 96985976, Manager: 24, Players: 472, Capacity: 480, Count: 484, LocalId: 496, PlayerId: 112),
        ["1.20.1.2"] = new(StaticRva: 96990392, Manager: 24, Players: 472, Capacity: 480, Count: 484, LocalId: 496, PlayerId: 112),
        ["1.21.0"] = new(StaticRva: 109787904, Manager: 24, Players: 472, Capacity: 480, Count: 484, LocalId: 496, PlayerId: 112),
        ["1.21.1.1"] = new(StaticRva: 110231944, Manager: 24, Players: 472, Capacity: 480, Count: 484, LocalId: 496, PlayerId: 112),
    };

    public static Ck3PlayerListRoute? For(string build, out string problem)
    {
        // A null or blank build never matches and gets the same problem text as an unknown one.
        if (!string.IsNullOrWhiteSpace(build) && Known.TryGetValue(build, out var route))
        {
            problem = string.Empty;
            return route;
        }
        problem = $"no player-list route is known for CK3 {build}";
        return null;
    }

    /// <summary>
    /// The handler's player list, read as <c>CKettlePlayerManager</c> means it:
    /// the local player's id from the manager itself, and each player's own id
    /// where the player holds it.
    /// </summary>
    /// <param name="playerVtableRvas">
    /// The RVAs of the vtables that are <c>CJominiPlayer</c> and the types that
    /// take it as a base, so a player is recognised by its own vtable.
    /// </param>
    public static long? LocalPlayer(ICk3Memory memory, Ck3PlayerListRoute route,
        IReadOnlyCollection<long> playerVtableRvas, out string? problem)
    {
        // With no vtables to compare against, every player would be rejected, so this stops early.
        if (playerVtableRvas.Count == 0)
        {
            problem = "the build's RTTI does not name CJominiPlayer, so nothing can be checked";
            return null;
        }
        long imageBase = memory.ModuleBase.ToInt64();
        var handler = memory.ReadInt64(imageBase + route.StaticRva);
        if (handler is not { } handlerAddress || !Plausible(handlerAddress))
        {
            // A zero read apart from a failed read: null never equals 0, so only a real zero gets
            // the between-states message.
            problem = handler == 0 ? "the static holds no handler (CK3 is between states)" : "the static could not be read as a handler";
            return null;
        }
        if (memory.ReadInt64(handlerAddress + route.Manager) is not { } manager || !Plausible(manager))
        {
            problem = "the handler has no readable player manager";
            return null;
        }

        var data = memory.ReadInt64(manager + route.Players);
        var capacity = memory.ReadInt32(manager + route.Capacity);
        var count = memory.ReadInt32(manager + route.Count);
        var localId = memory.ReadInt32(manager + route.LocalId);
        if (data is not { } players || capacity is not { } chunks || count is not { } list
            || localId is not { } mine)
        {
            problem = "the player list could not be read";
            return null;
        }
        // Checked before the shape test, so "no campaign yet" is reported apart from a corrupt
        // list.
        if (list == 0)
        {
            problem = "the player list is empty (no campaign yet)";
            return null;
        }
        // The count must not exceed the capacity or MostPlayers; either would mean a bad read, not
        // a real list.
        if (list < 0 || list > chunks || list > MostPlayers || !Plausible(players))
        {
            problem = $"the player list does not look like one (count {list}, capacity {chunks})";
            return null;
        }

        // The RVAs are rebased onto the loaded module so they can be compared with the vtable
        // pointer each player stores at offset 0.
        var recognised = new HashSet<long>(playerVtableRvas.Select(rva => imageBase + rva));
        long? yours = null;
        for (int i = 0; i < list; i++)
        {
            if (memory.ReadInt64(players + 8L * i) is not { } player || !Plausible(player))
            {
                problem = $"player {i} of {list} could not be read";
                return null;
            }
            // One entry that is not a player fails the whole lookup rather than being skipped.
            if (memory.ReadInt64(player) is not { } vtable || !recognised.Contains(vtable))
            {
                problem = $"player {i} of {list} does not carry CJominiPlayer's vtable";
                return null;
            }
            // An id that will not read never equals mine. The scan goes on after a match so that a
            // second match is caught.
            if (memory.ReadInt32(player + route.PlayerId) == mine)
            {
                if (yours is not null)
                {
                    problem = $"two players carry the local id {mine}";
                    return null;
                }
                yours = player;
            }
        }
        if (yours is null)
        {
            problem = $"no player carries the local id {mine}";
            return null;
        }
        problem = string.Empty;
        return yours;
    }

    /// <summary>
    /// Excludes the lowest 64 KiB and anything at or above 0x7FFFFFFFFFFF.
    /// </summary>
    private static bool Plausible(long address) => address is > 0x10000 and < 0x7FFFFFFFFFFF;
}
