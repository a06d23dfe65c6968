namespace JalleDex.Core.Contract;

/// <summary>One hero's post-engagement state: hero_state + personal_tally.</summary>
public sealed record ResultHero(
    string Id,
    string Name,
    HeroState State,
    int? Kills = null,
    int? WoundRank = null,
    string? Maim = null,
    bool Decapitated = false,
    bool? Deployed = null,
    bool? Captured = null);

/// <summary>One troop's flat-totals outcome: human_tally.</summary>
public sealed record ResultTroop(
    string TroopId,
    int Deployed,
    int Survivors,
    int Killed,
    int Wounded,
    int Routed = 0);

/// <summary>A contributing pool that won: ability_fired.</summary>
public sealed record ResultSpeechTrait(string Name, int Points);
