namespace JalleDex.Ck3;

/// <summary>A picture of a run while it works: the stage it is in, and how much of that stage is done
/// out of how many.</summary>
public readonly record struct Ck3HeraldryProgress(Ck3HeraldryStage Stage, int Done, int Total);
