namespace JalleDex.Core.Battlefield;

// ADR-027, Cavalry a commanders who is not with them (#690). A wing's posting, and the order sent
// to one out of a player's UI, turn the one picked map-style order of 0.88.1 into three (ADR-012) and
// a pair of others for the cavalry that is out at first sight of a battle rather than walking in:
//
//   Standfast      -- hold where the battle starts, facing the enemy -- no order sent
//   MoveToLocation -- walk to a place, and stand there facing one -- chosen when the player already
//                     had his cavalry out, walking over as the orders are given, no order needed
//   ChargeEnemy    -- attack until the target goes down -- chosen instead of MoveToLocation once the
//                     player says "going out of sight" on DefendingKingdoms / Dukedoms' banner

/// <summary>
/// What the player ordered to one cavalry wing. A value, what to do -- each parameter its own
/// meaning. <see cref="Place"/> and <see cref="Facing"/> are the spot to reach and the spot the
/// rider stands facing once there; a charge takes its target from <see cref="Target"/> instead and
/// so needs neither. A Riding order wants the men booked from the commander's Commander.Cavalry
/// force rather than his office force.
/// </summary>
public readonly record struct WingOrder(WingOrderKind Kind, Spot Place, Spot Facing, int Target, bool Riding, float OpensTo = 0f, bool Broad = false, bool Close = false, bool Through = false)
{
    /// <summary>
    /// No order sent -- the wing is held where the battle starts, facing the enemy, and is not
    /// pulled back when the cavalry is called in.
    /// </summary>
    public static readonly WingOrder Keep = new WingOrder(WingOrderKind.Keep, default, default, -1, default);
}
