namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// No is 0, so a default value means nothing has to be read again.
    /// </summary>
    public enum ReadAfresh { No, HeTookHisLine, HeHandedItBack }

    public enum ReadyHand { Yours, AlreadyYours, YouGaveItToTheSergeants, ArchersToTheCover, WithItsEngine }

    public enum RegimentFormRequest { Deep, Wide, Wider, Custom }

    public enum RegimentRestoreAction { PutBack, SplitPerWall, KeepAsDeployed }

    /// <summary>
    /// Builds is 0 and is what an unset turn holds.
    /// </summary>
    public enum ReinforcementTurn
    {
      Builds,
      WaitsForTheNextFrame,
      GivesWayToTheOther
    }
}
