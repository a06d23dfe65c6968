using System.Collections.Generic;

namespace JalleDex.Core.Ck3;

/// <summary>One proven CK3 base-class participant owner.</summary>
/// <param name="SideOffset">Previous-slot side offset passed as arg1.</param>
/// <param name="Owner">Participant library id passed as arg2.</param>
public sealed record ParticipationOwner(int SideOffset, int Owner);

/// <summary>Proven CK3 Combat slot validation and state offsets.</summary>
public sealed record ParticipationGuard(
    ulong DatabaseSlot,
    int SlotArray,
    int Bound,
    int FirstSlot,
    int SlotStride,
    ulong Combat,
    int HandleOffset,
    int Handle,
    int IdOffset,
    int Id,
    int StateOffset,
    int Ongoing,
    int WinnerOffset,
    int NoWinner);

/// <summary>Complete proven one-side CK3 base-class invocation.</summary>
public sealed record ParticipationCall(
    ulong Function,
    ParticipationGuard Guard,
    IReadOnlyList<ParticipationOwner> Owners,
    ulong ResultSlot,
    ulong DoneSlot,
    ulong ReturnTo);
