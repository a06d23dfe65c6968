namespace JalleDex.Ck3 {
  using System;
  using System.Collections.Generic;
  using System.Linq;

  /// <summary>One besieged fort as it stands now: where it is and how strong,
  ///   and how far the siege itself has got.</summary>
  public sealed record LiveSiege(int Handle, long Address, int Province,
                                 int FortLevel, int GarrisonMen,
                                 int GarrisonMaxMen, int GarrisonState,
                                 LiveArmy Besieger, int BesiegerHandle,
                                 double Progress, double PhaseDays,
                                 int PhaseDay, int BreachLevel,
                                 IReadOnlyList<int> ActionLevels,
                                 bool AssaultOrdered,
                                 int BaronyTitle = -1,
                                 int Occupant = -1,
                                 IReadOnlyList<LiveArmy> OtherBesiegers = null,
                                 string BesiegersNote = null,
                                 int GarrisonRegiment = -1,
                                 long GarrisonAddress = 0,
                                 long GarrisonVtable = 0,
                                 int GarrisonRaw = -1,
                                 double ProgressNext = 0) {
    /// <summary>Every besieger, the named one first and then the others;
    ///   empty when no besieger is named.</summary>
    public IReadOnlyList<LiveArmy> Besiegers => this.Besieger == null
      ? Array.Empty<LiveArmy>()
      : new[] { this.Besieger }.Concat(this.OtherBesiegers
        ?? Array.Empty<LiveArmy>()).ToList();

    /// <summary>Whether any besieging army fronts the player — tested against
    ///   every one, the named ones included.</summary>
    public bool IsPlayers(LivePlayer player) => this.Besieger != null
      && Ck3PlayerSide.Claim(this.Besiegers, player) != default;

    /// <summary>
    /// A negative men count comes out as null rather than as a number, so callers get no garrison
    /// figure instead of a negative one. Zero stays zero, so an empty garrison is still a known
    /// count. For example, GarrisonMen of -1 gives null, 0 gives 0 and 350 gives 350.
    /// GarrisonMaxMen is passed through without this check.
    /// </summary>
    public int? Garrison => this.GarrisonMen < 0 ? (int?)null
      : this.GarrisonMen;
  }
}
