namespace JalleDex.Orchestration;

/// <summary>What kind of unit a story tells of.</summary>
public enum StoryUnitKind { MenAtArms, Levies }
