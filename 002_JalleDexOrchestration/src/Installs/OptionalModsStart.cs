namespace JalleDex.Orchestration.Installs;

/// <summary>
/// What became of one module of an optional mod this launch: the copy that loads, if any, every copy installed, whether it was in the load
/// order, and the name of the module it needs, when that is why it does not load.
/// </summary>
public sealed record OptionalModPart(
    string ModuleId,
    OptionalModOutcome Outcome,
    ModuleCopy? Copy,
    IReadOnlyList<ModuleCopy> Installed,
    bool Ticked,
    string? Needing = null);

/// <summary>
/// Whether the game can bring this mod this launch, worked out from what became of each of its modules.
/// </summary>
public sealed record OptionalModChoice(OptionalMod Mod, IReadOnlyList<OptionalModPart> Parts)
{
    /// <summary>At least one of this mod's modules can be brought this launch.</summary>
    public bool Loads => Parts.Any(part => part.Outcome == OptionalModOutcome.Loads);

    /// <summary>A module of it was in the load order, but the mod is switched off.</summary>
    public bool TickedButSwitchedOff => Parts.Any(part => part.Outcome == OptionalModOutcome.SwitchedOff && part.Ticked);

    /// <summary>Nothing of it loads, and a copy of it is installed that is not made for this game.</summary>
    public bool NoCopyForThisGame => !Loads && Parts.Any(part => part.Outcome == OptionalModOutcome.NoCopyForThisGame);

    /// <summary>The module it cannot load without, when that is the reason it does not load.</summary>
    public string? Needing => Loads || NoCopyForThisGame ? null : Parts.FirstOrDefault(part => part.Outcome == OptionalModOutcome.NeedsAMod)?
        .Needing;
}

/// <summary>
/// The load order for a launch with the optional mods settled, what became of each of them, and the modules put in for them.
/// </summary>
public sealed record OptionalModsStart(
    IReadOnlyList<string> Ids,
    IReadOnlyList<OptionalModChoice> Choices,
    IReadOnlyList<ModuleCopy> PutInForThem);
