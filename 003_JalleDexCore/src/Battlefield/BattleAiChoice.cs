namespace JalleDex.Core.Battlefield
{
  public enum BattleAiStop
  {
    Bannerlord,
    JalleDex,
    Rbm
  }

  /// <summary>
  /// JalleDex is first, so an unset choice reads as JalleDex.
  /// </summary>
  public enum BattleAiChoice
  {
    JalleDex,
    Bannerlord,
    Rbm,
    JalleDexV2,
    JalleDexV3,
    RankSpacing = Rbm
  }
}
