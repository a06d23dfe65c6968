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
