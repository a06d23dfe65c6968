namespace JalleDex.Core;

/// <summary>
/// The siege a NOW switch fights, or none, with the reason.
/// </summary>
/// <param name="Handle">
/// The siege to fight, or null for nothing to be done with the switch.
/// </param>
/// <param name="Why">What to say onward; never null.</param>
public sealed record SiegeChoice(int? Handle, string Why);
