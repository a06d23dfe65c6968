namespace JalleDex.Core.Contract;

/// <summary>The side that proved better in the melee.</summary>
public sealed record MeleeResult(string WinnerTeamId);
