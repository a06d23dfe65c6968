namespace JalleDex.Orchestration;

// A duel's or a bout's fate in CK3 once its result was posted: not posted, seen to land, or posted but not seen within the watch.
public enum DuelReturnStatus
{
    NotPosted,
    Landed,
    NotSeen,
}
