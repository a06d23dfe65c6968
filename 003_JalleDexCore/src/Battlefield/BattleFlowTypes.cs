/*
 * Enumerations for handing groups over, asking for a regiment's form, putting regiments back and
 * taking turns at reinforcements; ForEngines is an alias of WithItsEngine.
 */
namespace JalleDex.Core.Battlefield
{
    public enum ReadyHand { Yours, AlreadyYours, YouGaveItToTheSergeants, ArchersToTheCover, WithItsEngine, ForTheWalls, ForEngines = WithItsEngine }

    public enum RegimentFormRequest { Deep, Wide, Wider, Custom }

    public enum RegimentRestoreAction { PutBack, SplitPerWall, KeepAsDeployed }

    public enum ReinforcementTurn
    {
      Builds,
      WaitsForTheNextFrame,
      GivesWayToTheOther
    }
}
