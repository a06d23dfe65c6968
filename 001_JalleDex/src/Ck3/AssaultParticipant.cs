namespace JalleDex.Ck3;

/// <summary>One participant of a war's side, as an assault reads it: its object, the character, which side, and its battle contribution and losses.</summary>
public sealed record AssaultParticipant(long Address, int Character, bool Attacking, int Battles, int Casualties);
