namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// The state of the gates and the ram at the moment a push at the gate is being called.
    /// </summary>
    public sealed record GateLook(
        float Now,
        bool OuterGateDown,
        bool InnerGateStands,
        float? InnerGateHitPoints,
        float? OuterGateHitPoints = null,
        bool NativeRamCanAct = true,
        bool RamStalled = false
    );
    /// <summary>
    /// One group as the gate push decision sees it.
    /// </summary>
    public sealed record GateGroup(
        int Team,
        int Slot,
        bool AiControlled,
        bool OnTheGateLane,
        float MetresFromTheGate,
        int Men,
        bool Melee = false,
        bool InsideCastle = false,
        bool Engaged = false,
        bool CanReachObjective = false,
        float MetresFromObjective = float.MaxValue,
        int CrossedGate = 0,
        float MetresFromRam = float.MaxValue,
        bool HasEntrySpace = true,
        bool HasApproachSpace = false,
        bool ApproachArrived = false,
        bool AtALadder = false,
        bool KeepsItsLadder = false,
        bool WallUnderAttack = false
    );

    /// <summary>
    /// The call made for one group: Team and Slot name the group, as they do in GateGroup, Move is
    /// the chosen push and Why holds the reason given for it.
    /// </summary>
    public sealed record GatePushCall(
        int Team,
        int Slot,
        GatePushMove Move,
        string Why);

}
