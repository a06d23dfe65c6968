/*
 * Carries what a horse archer wing sees each tick, with optional cohesion, charging and front.
 */
using System;

namespace JalleDex.Core.Battlefield;

public readonly record struct HorseArcherSituation(
    WingBody Wing,
    WingEnemy? Target,
    WingEnemy? Threat,
    float MissileRange,
    Func<Spot, Spot?> Ground,
    bool Cohesive = true,
    bool ThreatCharging = false,
    Spot? Front = null);
