namespace JalleDex.Ck3;

/// <summary>What a war's occupation score is worked from: the game state, the casus belli's sides, flags, scales and caps, and the defines.</summary>
internal sealed record OccupationWar(long GameState, int Attacker, int Defender, int Flags,
    long AttackerScale, long DefenderScale, int AttackerCap, int DefenderCap,
    long PerBarony, int CapitalScore, Dictionary<int, bool> ForcedDefenders, bool LiegeAgainstVassal);
