/*
 * Mutable value record describing a regiment by id, formation kind, size, position and facing,
 * plus optional combat state.
 */
using System.Numerics;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Omitted arguments default to zero, false or null, except Ours, which defaults to true, and
/// ContactReadiness, which defaults to Unknown.
/// </summary>
public record struct BrainRegiment(int Id, ArrayKind Kind, int Men,
    float Width, float Depth, Spot Front, Spot Facing, float Pace,
    float Reach = 0f, bool Fighting = false, bool Held = false, bool Ours = true,
    Spot? Set = default, Spot? SetFacing = default,
    int Coming = 0, Spot ComingAt = default, bool Guard = false, bool AssaultFoot = false,
    bool Champions = false, InfantryContactReadiness ContactReadiness = InfantryContactReadiness.Unknown,
    InfantryContactSpan? ContactSpan = null, int? SupportedFootTarget = null, bool Square = false,
    float ArrowSpeed = 0f, float Shooting = 0f, float Power = 0f)
{
}
