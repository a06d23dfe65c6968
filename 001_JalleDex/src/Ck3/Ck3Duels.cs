namespace JalleDex.Ck3;

public enum Ck3DuelStatus
{
    Open,
    NoDuel,
    Busy,
    Ambiguous,
    Unreadable,
    SelfCheckFailed,
    Read = Open,
    Live = Open,
    ReadFailed = SelfCheckFailed,
    NotReachable = Unreadable,
}

/// <summary>
/// Which kind of tournament bout the acting player is in.
/// </summary>
public enum Ck3TournamentBoutKind
{
    /// <summary>
    /// Duel is zero, so a default value reads as a duel.
    /// </summary>
    Duel,

    Joust,

    Jousting = Joust,

    SoloLifestyle,
}
