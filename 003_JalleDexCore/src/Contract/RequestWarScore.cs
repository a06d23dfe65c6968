namespace JalleDex.Core.Contract;

/// <summary>
/// A war's score, split into the parts it is made of: battles,
/// objectives, prisoners and occupation, with the total when known.
/// </summary>
public sealed record RequestWarScore(
	int? Battles,
	int? Objectives,
	int? Prisoners,
	int? Occupation = null,
	int? Total = null);
