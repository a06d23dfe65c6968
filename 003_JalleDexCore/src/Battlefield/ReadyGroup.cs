namespace JalleDex.Core.Battlefield;

/// <summary>
/// One fielded group as the readiness command sees it — reduced to the handful of
/// facts that decide which order it should be given.
/// </summary>
/// <remarks>
/// Kept as plain data, with no reference to the engine or to the deployed group
/// it came from, so that <see cref="ReadyCommand.For"/> is a pure function any
/// test can drive. The game-side code is what translates a deployed group into
/// one of these.
/// </remarks>
/// <param name="Slot">The group's top-level column in the assault encounter, 0 through 7; any other value gets no order.</param>
/// <param name="AiControlled">True when the sergeants lead this group on their own.</param>
/// <param name="DelegatedByYou">The group is sergeant-led <i>because</i> you put it on the battlefield as one rather than under you, and so asked to be relieved of it.</param>
/// <param name="Archers">True when the group fires or throws rather than fighting at close quarters.</param>
/// <param name="WorksAnEngine">True when the group is under an engine's sergeancy and brings it to the wall.</param>
/// <param name="HoldsYou">True when the player character is in this group.</param>
public sealed record ReadyGroup(int Slot, bool AiControlled, bool DelegatedByYou, bool Archers,
    bool WorksAnEngine, bool HoldsYou = false);
