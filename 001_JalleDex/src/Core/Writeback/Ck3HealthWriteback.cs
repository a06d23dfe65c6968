/*
 * Outcome enums for a ledger watch, a character's fate and how that fate was applied; Killed
 * aliases Died.
 */
namespace JalleDex.Core.Writeback;

public enum LedgerWatchOutcome
{
    NothingMoved,
    SomethingMoved,
    Inconclusive,
}

public enum CharacterOutcome
{
    Unharmed,
    Survived,
    Wounded,
    Died,
    Killed = Died,
}

public enum FateApplication
{
    Unknown,

    RecordedNotApplied,

    AppliedVerified,

    Unrepresentable,

    Failed,
}
