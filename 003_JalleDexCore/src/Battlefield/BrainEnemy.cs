/*
 * Immutable value record pairing an AdvanceBody with optional reach, flags and power.
 */
using System.Numerics;

namespace JalleDex.Core.Battlefield;

public readonly record struct BrainEnemy(AdvanceBody Body,
    float Reach = 0f, bool HorseArchers = false, bool MenAtArms = false,
    float Power = 0f)
{
}
