namespace JalleDex.Ck3 {
  using System.Collections.Generic;

  /// <summary>What is due from the player this day, read out of the game.
  ///   Mine: battles going on that he is in and has not chosen one for (the
  ///   live battle collection carries one entry per side, and he fronts as
  ///   one army whatever the game's parcelling). Live: every battle going on,
  ///   to learn a decision has been overtaken.</summary>
  public sealed record PlayerBattles(IReadOnlyList<LiveBattle> Mine, int Live);
}
