namespace JalleDex.Ck3 {
  /// <summary>The player-character as the dump sees it: the handle to feed
  ///   the write path, and what the choice needs to show (name and
  ///   prowess).</summary>
  public sealed record LivePlayer(int Handle, string Name, int? Prowess);
}
