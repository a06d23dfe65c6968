using JalleDex.Core.Ck3;

namespace JalleDex.Core.Ck3;

/// <summary>A battle as JalleDex reads it: the two combatants, and on which side the player sits.</summary>
/// <param name="SchemaVersion">the schema version stamped on the battle.</param>
/// <param name="Attacker">the side that drew steel.</param>
/// <param name="Defender">the side that was attacked.</param>
/// <param name="PlayerSide">which of the two the player stands on, or <see langword="null"/> when it is not known.</param>
/// <param name="PlayerCharacterName">the name of the player's own character, or <see langword="null"/> when it is absent.</param>
/// <param name="PlayerCharacterHandle">the player's own character's packed database handle, or <see langword="null"/> when it is not resolved.</param>
public sealed record Ck3Battle(string SchemaVersion, Ck3Side Attacker, Ck3Side Defender, SideRole? PlayerSide = null, string? PlayerCharacterName = null,
	int? PlayerCharacterHandle = null)
{
	/// <summary>Whether the player's side is known.</summary>
	public bool KnowsPlayerSide => PlayerSide is not null;

	/// <summary>Returns this with the court grandeur of each side's owned realms filled in.</summary>
	public Ck3Battle WithCourts(Func<int, CourtGrandeur> courtOf)
	{
		ArgumentNullException.ThrowIfNull(courtOf);
		return this with
		{
			Attacker = WithCourts(Attacker),
			Defender = WithCourts(Defender),
		};

		// ToList runs courtOf once per owned realm now, so later enumeration never calls it again;
		// unowned realms keep their grandeur.
		Ck3Side WithCourts(Ck3Side side) => side with
		{
			Realms = side.Realms.Select(realm => realm.OwnerHandle is { } owner ? realm with { CourtGrandeur = courtOf.Invoke(owner) } : realm).ToList(),
		};
	}

	/// <summary>Returns this with each side's primary heirs resolved.</summary>
	/// <remarks>An heir that is the owner itself, or that is not present, is recorded as <see langword="null"/>.</remarks>
	public Ck3Battle WithPrimaryHeirs(Func<int, int?> heirOf)
	{
		ArgumentNullException.ThrowIfNull(heirOf);
		return this with { Attacker = WithHeirs(Attacker), Defender = WithHeirs(Defender) };

		Ck3Side WithHeirs(Ck3Side side) => side with
		{
			Realms = side.Realms.Select(WithHeir).ToList(),
		};

		Ck3Realm WithHeir(Ck3Realm realm)
		{
			// Realms with no owner handle, or an absent one, keep their existing heir, and heirOf
			// is never called for them.
			if (realm.OwnerHandle is not { } owner || PackedHandle.IsAbsent(owner))
			{
				return realm;
			}
			var heir = heirOf.Invoke(owner);
			// An heir equal to the owner, or one PackedHandle does not count as present, is stored
			// as null; any other heir is kept.
			return realm with { PrimaryHeirHandle = heir == owner || !PackedHandle.IsPresent(heir) ? null : heir };
		}
	}

	/// <summary>Returns this with each side's war leaders named.</summary>
	public Ck3Battle WithWarLeaders(Ck3WarSides? war, int? attacker, int? defender)
	{
		// With no war, both sides keep their current leaders.
		if (war is null)
		{
			return this;
		}
		// A null role handle clears that side's war leader instead of keeping the old one.
		return this with { Attacker = Attacker with { WarLeaderHandle = attacker is { } a ? war.LeaderOf(a) : null }, Defender = Defender with { WarLeaderHandle = defender is { } b ? war.LeaderOf(b) : null } };
	}

	/// <summary>Each side once, attacker first.</summary>
	public IEnumerable<Ck3Side> Sides
	{
		get
		{
			yield return Attacker;
			yield return Defender;
		}
	}
}

public sealed record DatabaseHold(
	ulong DatabaseSlot,
	int SlotArray,
	int Bound,
	int FirstSlot,
	int SlotStride,
	ulong Object,
	int HandleOffset,
	int Handle);
