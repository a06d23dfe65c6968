/*
 * Immutable snapshot of enemies, friends, herds, a forward spot and a pace that defaults to zero.
 */
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

public readonly record struct HerdField(
    IReadOnlyList<WingEnemy> Enemies, IReadOnlyList<WingBody> Friends,
    IReadOnlyList<WingBody> Herds, Spot Forward, float Pace = 0f)
{
    /// <summary>
    /// Copy of this snapshot with Friends set to null, so readers of Friends must allow null.
    /// </summary>
    public HerdField WithoutTheirOwn => this with { Friends = null };
}
