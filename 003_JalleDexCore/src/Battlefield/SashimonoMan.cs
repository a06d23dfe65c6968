namespace JalleDex.Core.Battlefield {
	/// <summary>
	/// What is known about a warrior when deciding his battle banner.
	/// </summary>
	public sealed record SashimonoMan(
		bool IsHero,
		int BattleTier,
		bool IsBandit,
		bool HasArrows,
		bool HasShield,
		int? FreeSlot,
		bool CarriesABanner);
}
