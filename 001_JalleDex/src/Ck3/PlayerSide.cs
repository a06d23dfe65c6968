namespace JalleDex.Ck3 {
  /// <summary>For a pending battle the player leads: which of the game's two
  ///   sides is his, and why that side was settled on.</summary>
  public sealed record PlayerSide(int? SideIndex, string Why) {
    /// <summary>
    /// The side counts as settled only when SideIndex holds a value.
    /// </summary>
    public bool Decided => this.SideIndex != null;
  }
}
