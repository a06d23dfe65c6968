using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Contract;

/// <summary>
/// One war, told in words: the titles at each end of it, what the war
/// was worth to each side, and whether it was a great holy war.
/// </summary>
/// <param name="Name">The war's name as the game names it.</param>
/// <param name="Attackers">Who raised the claim.</param>
/// <param name="Defenders">Who the claim was fought over with.</param>
/// <param name="Ledger">What the war was worth. Null when the keeper's version left it out.</param>
/// <param name="GreatHolyWar">
/// Whether the war is a great holy war. Null when it was not recorded.
/// </param>
public sealed record RequestWar(
	string Name,
	IReadOnlyList<RequestWarRealm> Attackers,
	IReadOnlyList<RequestWarRealm> Defenders,
	RequestWarLedger? Ledger = null,
	bool? GreatHolyWar = null)
{
	/// <summary>"Poland against England"</summary>
	public string Involves()
		=> $"{List(Attackers)} against {List(Defenders)}";

	/// <summary>"Poland"</summary>
	public string AttackersInWords() => List(Attackers);

	/// <summary>"England"</summary>
	public string DefendersInWords() => List(Defenders);

	/// <summary>
	/// Involves and both per-side methods build their text here, so a side is always spelled the
	/// same way in each of them.
	/// </summary>
	private static string List(IReadOnlyList<RequestWarRealm> realms)
	{
		// A null list counts as empty, and null realms and blank or whitespace-only names are
		// dropped before joining, so an unnamed realm never leaves an empty slot or a doubled
		// comma.
		var names = (realms ?? Array.Empty<RequestWarRealm>())
			.Select(r => r?.Name)
			.Where(n => !string.IsNullOrWhiteSpace(n))
			.Select(n => n!)
			.ToList();

		// The count is taken after filtering, so a side whose realms all lack names still reads
		// "nobody". Three names give "Poland, England and France", with no comma before "and", and
		// two give "Poland and England".
		return names.Count switch
		{
			0 => "nobody",
			1 => names[0],
			_ => string.Join(", ", names.Take(names.Count - 1))
				 + " and " + names[names.Count - 1],
		};
	}
}

/// <summary>
/// One title at one end of a war.
/// </summary>
/// <param name="Name">"PIRATES"</param>
/// <param name="Banner">
/// The coat of arms on the title, when the keeper's version had one to
/// give. Null when it did not.
/// </param>
/// <param name="TitleKey">
/// The key the title is stored under in the game, when the keeper's
/// version recorded one. It is a machine key, so the writer spells the
/// name of the realm from <see cref="Name"/>, not from this.
/// </param>
/// <param name="Tier">How big the realm is. Null where the keeper's version left it out.</param>
/// <param name="VassalOf">The title's direct liege's title, when the record carried one.</param>
/// <param name="Contribution">
/// The title's contribution to the war effort.
/// </param>
/// <param name="BattleLosses">
/// The title's tally of battle losses.
/// </param>
public sealed record RequestWarRealm(
	string Name,
	RequestRealmBanner? Banner = null,
	string? TitleKey = null,
	Ck3.RealmTier? Tier = null,
	string? VassalOf = null,
	int? Contribution = null,
	int? BattleLosses = null);

/// <summary>
/// The price each side paid, and the war score.
/// </summary>
public sealed record RequestWarLedger(
	RequestWarSideLedger Attackers,
	RequestWarSideLedger Defenders,
	RequestWarScore Score);

/// <summary>
/// One side's tallies.
/// </summary>
/// <param name="BattleLosses">How many battle losses this side has.</param>
/// <param name="Attrition">Men lost off the field.</param>
/// <param name="KnightsLost">Knights this side lost.</param>
/// <param name="CommandersLost">Commanders this side lost.</param>
/// <param name="DiedInSieges">Commanders this side had that died in sieges.</param>
/// <param name="BattlesWon">Battles this side won.</param>
public sealed record RequestWarSideLedger(
	int? BattleLosses,
	int? Attrition,
	int? KnightsLost,
	int? CommandersLost,
	int? DiedInSieges,
	int? BattlesWon)
{
	/// <summary>
	/// All six counts are present and not negative.
	/// </summary>
	public bool IsWhole() => new[]
	{
		BattleLosses, Attrition, KnightsLost,
		CommandersLost, DiedInSieges, BattlesWon,
	}.All(n => n is not null and >= 0);
}
