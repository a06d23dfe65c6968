using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// What the army itself can see: its own regiments, the enemy, and the
    /// world's answers about the ground, handed in as delegates.
    /// </summary>
    public readonly record struct ArmySituation(
        IReadOnlyList<BrainRegiment> Own,
        IReadOnlyList<BrainEnemy> Enemies,
        IReadOnlyList<AdvanceBody>? Allies = null,
        bool UnderFire = false,
        float PowerRatio = 1f,
        int EnemyToCome = 0,
        Spot? EnemyEntry = null,
        bool LeftCovered = true,
        bool RightCovered = true,
        bool HorseInAFight = false,
        IReadOnlyList<AdvanceBody>? PhysicalObstacles = null,
        bool ElephantsSendItIn = false,
        SideCall? Side = null,
        Func<Spot, Spot, bool>? GroundClear = null,
        Func<Spot, bool>? CanStand = null,
        Func<int, Spot, bool>? CanReach = null);
}
