/*
 * Enums for a person's fate, prison type and the outcome of reading a live coat of arms; House is
 * an alias of HouseArrest, and an unset read outcome holds NotAttempted, the zero value.
 */
namespace JalleDex.Core.Ck3
{
    // DisplayedArmsRoute is built from Ck3DisplayedArms.cs, DuelButtonState from Duel.cs.

    public enum FateState
    {
      Unhurt,
      Wounded1,
      Wounded2,
      Wounded3,
      Maimed,
      Killed,
      Incapable
    }

    public enum PrisonType { HouseArrest, Dungeon, House = HouseArrest }

    public enum LiveCoatOfArmsReadOutcome
    {
      NotAttempted,
      Read,
      Unreadable,
      Incomplete,
      Refused,
      Corrupt,
      CharacterHasNoHouseRecord,
      NotFound
    }
}
