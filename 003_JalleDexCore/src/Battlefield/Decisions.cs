namespace JalleDex.Core.Battlefield;

using System.Collections.Generic;

/// <summary>One of my groups as the battle sees it - its kind, this turn's strength, its peak,
/// and whether the foe is striking at it.</summary>
public sealed record AllyUnit(int Slot, PhysicalClass Kind, int Men, int PeakMen, bool Engaged,
    bool Closing = false, bool Knights = false, float Reach = 0, float EnemyApart = float.PositiveInfinity);

/// <summary>One of the foe's groups.</summary>
public sealed record HisGroup(int Slot, PhysicalClass Kind, int Men, int PeakMen, bool Engaged);

/// <summary>What the fight is doing round me.</summary>
public sealed record HisArmy(bool HasLine, bool Fighting, bool HasFoe, bool Breaking, bool Closing = false);

/// <summary>One of my groups's remembered part in the plan - the Role it was reached with,
/// since when it has held it, and whether it was pulled back.</summary>
public sealed record AllyMemory(AllyRole Role, float Since, bool PulledBack);

/// <summary>The order I've been keeping, for memory - the groups, the main foot's pick, the
/// held Reserve's, and whether the fight was already on when it was set.</summary>
public sealed record AllyPlanMemory(IReadOnlyDictionary<int, AllyMemory> Groups, int? MainFoot, int? Reserve,
    bool FightIsOn, int? KnightsBy = null);

/// <summary>One of my groups's slot, the role it serves and why.</summary>
public sealed record AllyOrder(int Slot, AllyRole Role, string Why);
