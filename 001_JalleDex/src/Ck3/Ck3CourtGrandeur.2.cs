namespace JalleDex.Ck3;

/// <summary>
/// The outcome of reading the court grandeur number a character carries.
/// </summary>
public enum Ck3CourtGrandeurStatus
{
    /// <summary>This character has a court and a grandeur number.</summary>
    Read,

    /// <summary>The character has no court. Not an error.</summary>
    NoCourt,

    /// <summary>The royal court DLC is not loaded.</summary>
    NoRoyalCourtDlc,

    /// <summary>A read failed. This is the report path and never a guessed number.</summary>
    Unreadable,

    /// <summary>A hard guard refused the read.</summary>
    SelfCheckFailed,
}

/// <summary>
/// The outcome of reading the game's own current date.
/// </summary>
public enum Ck3CurrentDateStatus
{
    /// <summary>The date was read.</summary>
    Read,

    /// <summary>A read failed.</summary>
    Unreadable,

    /// <summary>A hard guard refused the read rather than a read coming back unreadable.</summary>
    SelfCheckFailed,
}
