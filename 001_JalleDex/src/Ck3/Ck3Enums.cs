/*
 * Status and category enums whose extra names are aliases that share a value with another member,
 * so an alias can never be told apart from the member it equals.
 */
namespace JalleDex.Ck3;

public enum Ck3PendingEventsStatus
{
    Read,
    Busy,
    Unreadable,
    Good = Read,
    Ok = Read,
    /// <summary>
    /// Good, Ok and Idle all equal Read, so an idle report compares equal to a successful read.
    /// </summary>
    Idle = Read,
    Unstable = Busy,
}

public enum CombatEntryOutcome
{
    Found,
    NotPresent,
    Unreadable,
    NoneFound = NotPresent,
    Unavailable = Unreadable,
}

public enum LedgerRowKind
{
    Unknown,
    Knight,
    MenAtArms,
    Levy,
}

public enum PlayerClaim
{
    None,
    Owns,
    Commands,
}

public enum RealmParticipantSource
{
    SideIdentity,
    ArmyOwner,
    ArmyCommander,
    LevyLord,
    MainParticipant = SideIdentity,
}

public enum RegimentKind
{
    MenAtArms,
    Levy,
    Champion,
    /// <summary>
    /// Knight and Knights alias Champion, and Levies aliases Levy.
    /// </summary>
    Knight = Champion,
    Knights = Champion,
    Levies = Levy,
}

public enum TitleTier
{
    Barony,
    County,
    Duchy,
    Kingdom,
    Empire,
}
