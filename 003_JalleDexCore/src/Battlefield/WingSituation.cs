/*
 * Bundles, as one immutable value, a wing, its speed, the own, friendly and enemy bodies, and a
 * ground function, plus a long tail of optional flags, counts, callbacks and lists. Every optional
 * member defaults to zero, false, null, or 0.7 for ReturnLoss. As a readonly record struct it
 * compares by value and is changed only by copying.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
	/// <summary>
	/// Only the first seven parameters are required, so callers name just the optional values they
	/// have; callbacks and lists they omit stay null.
	/// </summary>
	public readonly record struct WingSituation(
		WingBody Wing, float Speed,
		IReadOnlyList<WingBody> OwnFoot, IReadOnlyList<WingBody> Friends,
		IReadOnlyList<WingEnemy> Enemies, float Outward,
		Func<Spot, Spot> Ground,
		float Back = 0,
		Spot? LineForward = null,
		WingPost? Kept = null,
		bool BetweenWaves = false,
		bool MoreToCome = false,
		bool Retires = false,
		float ReturnLoss = 0.7f,
		Func<float>? RidersPower = null,
		Spot? Front = null,
		Func<Spot, float, float>? Gathered = null,
		IReadOnlyList<int>? Taken = null,
		bool OtherWings = false,
		Dictionary<int, int>? Struck = null,
		float? LinePace = null,
		int MenInMelee = 0,
		bool FightBegun = false,
		bool BowsFiring = false,
		int Tactics = 0,
		float TopSpeed = 0,
		Func<WingBody, float>? Among = null,
		IReadOnlyList<WingBody>? Herds = null,
		int Martial = 0,
		bool BowsSoon = false,
		ArmyPlan? Plan = null,
		bool MountedArmy = false,
		bool GoingIn = false,
		IReadOnlyList<WingBody>? OwnArchers = null,
		int RidersComing = 0)
	{
		/// <summary>
		/// These explicit init properties take their starting value from the same-named parameter,
		/// so positional construction, object initializers and with-expressions all set them.
		/// </summary>
		public float? LinePace { get; init; } = LinePace;

		public int MenInMelee { get; init; } = MenInMelee;
		public bool FightBegun { get; init; } = FightBegun;
		public bool BowsFiring { get; init; } = BowsFiring;
		public int Tactics { get; init; } = Tactics;

		public Func<WingBody, float>? Among { get; init; } = Among;

		public int Martial { get; init; } = Martial;

		public bool BowsSoon { get; init; } = BowsSoon;

		public ArmyPlan? Plan { get; init; } = Plan;

		public bool MountedArmy { get; init; } = MountedArmy;

		public bool GoingIn { get; init; } = GoingIn;

		public IReadOnlyList<WingBody>? OwnArchers { get; init; } = OwnArchers;

		public int RidersComing { get; init; } = RidersComing;
	}
}
