/*
 * Enums naming a champion's kind, whether court grandeur was read, and a side's role in battle.
 */
namespace JalleDex.Core.Ck3
{
    public enum ChampionKind { Knight, Commander, Player }

    public enum CourtGrandeurKind
    {
      Unknown,
      Read,
      None
    }

    public enum SideRole { Unknown, Attacker, Defender }
}
