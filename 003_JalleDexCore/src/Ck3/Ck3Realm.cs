/*
 * Enums for a realm's tier, rising from Barony to Empire after Unknown, and for where a realm name
 * came from, where each of the six aliases equals ExactPrimaryTitle or
 * HighestTierHeldApproximation.
 */
namespace JalleDex.Core.Ck3
{
    public enum RealmTier
    {
      Unknown,
      Barony,
      County,
      Duchy,
      Kingdom,
      Empire
    }

    public enum RealmNameSource
    {
      Unknown,
      ExactPrimaryTitle,
      HighestTierHeldApproximation,
      ExactRealm = ExactPrimaryTitle,
      TitleApproximation = HighestTierHeldApproximation,
      HeldTitle = HighestTierHeldApproximation,
      RealmPointer = ExactPrimaryTitle,
      LandedRealm = ExactPrimaryTitle,
      Achievement = HighestTierHeldApproximation
    }
}
