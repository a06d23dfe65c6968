using System;
using System.Collections.Generic;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The participants grouped by side, assembled incrementally.
/// </summary>
public sealed class ActiveSideRoster<T> where T : class
{
    /// <summary>
    /// Each member's single role. An item sits in at most one of the two sets, and in one exactly
    /// when it is a key here.
    /// </summary>
    private readonly Dictionary<T, SideRole> _side = new();
    private readonly HashSet<T> _attackers = new();
    private readonly HashSet<T> _defenders = new();

    /// <summary>How many members are known.</summary>
    public int Count => _side.Count;

    /// <summary>The members currently known as belonging to one side.</summary>
    public IReadOnlyCollection<T> For(SideRole side) => Set(side);

    /// <summary>
    /// Record a member's side, retiring any earlier assignment.
    /// <para>
    /// A <c>null</c> side retires the member without recording a new one.
    /// </para>
    /// </summary>
    public void Assign(T item, SideRole? side)
    {
        if (item is null) throw new ArgumentNullException(nameof(item));

        // Reject an unknown side before anything changes.
        if (side is { } known) Set(known);

        if (_side.TryGetValue(item, out var previous))
        {
            // Same side again is a no-op, so nothing is removed and re-added.
            if (side is { } incoming && incoming == previous) return;

            Set(previous).Remove(item);
            _side.Remove(item);
        }

        if (side is { } settled)
        {
            Set(settled).Add(item);
            _side.Add(item, settled);
        }
    }

    /// <summary>
    /// Removing an unknown item does nothing.
    /// </summary>
    public void Remove(T item) => Assign(item, null);

    private HashSet<T> Set(SideRole side) => side switch
    {
        SideRole.Attacker => _attackers,
        SideRole.Defender => _defenders,
        _ => throw new ArgumentOutOfRangeException(nameof(side)),
    };
}
