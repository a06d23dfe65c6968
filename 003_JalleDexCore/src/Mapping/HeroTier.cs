namespace JalleDex.Core.Mapping;

/// <summary>A champion rung: from this prowess up, the champion fights as this troop.</summary>
public sealed record HeroTier(int MinProwess, string TroopId);

/// <summary>A king's guard rung: from this level up, the guard fights as this troop.</summary>
public sealed record KingsGuardTier(int MinLevel, string TroopId);
