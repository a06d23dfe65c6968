using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Ck3;

/// <summary>One war during an assault, with its besieger and defender and its participants.
/// <para/><see cref="BesiegerAttacks"/> tells whether the besieger is on the attacking side of the war.</summary>
public sealed record AssaultWar(
    long Address,
    int Handle,
    string? Name,
    int Besieger,
    long BesiegerAddress,
    int Defender,
    long DefenderAddress,
    bool BesiegerAttacks,
    IReadOnlyList<AssaultParticipant> Participants,
    long? BattleParticipationMult) {

    /// <summary>The participant of this war for a given character: the attacking one if there is one, else the
    /// defending one.</summary>
    public AssaultParticipant? Find(int character) =>
        Participants.FirstOrDefault(p => p.Attacking && p.Character == character)
            ?? Participants.FirstOrDefault(p => !p.Attacking && p.Character == character);

    /// <summary>The war, phrased as the disclosure reads: "the war between characters A and B ("name")".</summary>
    public string Said => $"the war between characters {Besieger} and {Defender}" + (Name is { Length: > 0 } n ? $" (\"{n}\")" : string.Empty);
}

/// <summary>One side in a stand-in battle.</summary>
/// <param name="Brought">The brought troop count.</param>
/// <param name="Dead">The dead.</param>
public sealed record AssaultSide(int Brought, int Dead);

/// <summary>Which side won a stand-in battle, where it was fought, and what each side brought and lost.</summary>
public sealed record AssaultStandInSpec(int Besieger, int Defender, bool BesiegersWon, long Location, AssaultSide Besiegers, AssaultSide Garrison);

/// <summary>One participant on a winning side: his own stand-in dead and his own abstract-battle contribution.</summary>
public sealed record AssaultCredit(AssaultParticipant Participant, int Dead, int Contribution);

/// <summary>A pending assault change.</summary>
/// <param name="War">The war as it is from then on.</param>
/// <param name="StandIn">Who actually fights then.</param>
/// <param name="AttackerWon">Whether the attacker side wins the abstract battle.</param>
/// <param name="AttackerInitiated">Whether the attacker side started the assault.</param>
public sealed record PendingAssaultRecord(AssaultWar War, AssaultStandInSpec StandIn, bool AttackerWon, bool AttackerInitiated);
