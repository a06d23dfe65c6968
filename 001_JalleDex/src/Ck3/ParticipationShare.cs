namespace JalleDex.Ck3;

/// <summary>Losses recorded on a participant row.</summary>
public sealed record ParticipationRow(long Address, int Owner, int Weight, long Losses);

/// <summary>One belligerent side's loss share.</summary>
public sealed record ParticipationShare(int SideIndex, int Owner, int Losses, int Weight);
