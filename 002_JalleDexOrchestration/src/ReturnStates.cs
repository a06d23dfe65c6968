namespace JalleDex.Orchestration;

/// <summary>Where a prepared archery podium return stands in CK3.</summary>
public enum ArcheryReturnState { Unavailable, Prepared, Armed, Consuming, Consumed, Cancelled, Refused, Acknowledged }

/// <summary>Where a prepared melee return stands in CK3.</summary>
public enum MeleeReturnState { Unavailable, Prepared, Armed, Consuming, Consumed, Cancelled, Refused, Acknowledged }

public enum ApplyPresentationKind
{
    EffectApplied, EffectPosted, EffectFailed, EffectsUnavailable, LegacyWound, LegacyWoundOmitted,
    CaptureTaken, CaptureFailed, CaptiveTaken, CaptiveNotConfirmed,
}

/// <summary>What a melee return's native state reads as, against its token.</summary>
public sealed record MeleeReturnReading(ulong Token, MeleeReturnState State, string Why);

/// <summary>An armed melee return: its token, the activity and phase it is for, whether the arming read back as taken, and whether that commit stayed uncertain.</summary>
public sealed record MeleeReturnTicket(ulong Token, int Activity, int PhaseIndex, bool Armed, bool CommitUncertain);
