/*
 * Estimates how much of the far part of their reach archer regiments can see over terrain, and how
 * far they should step forward to see more. Each regiment is laid as three rays from the rear of
 * its block, at both flanks and the middle, running along its facing. Along each ray, targets
 * between 70% of reach and full reach are checked for line of sight against groundAt, sampled
 * every metre. Sees reports one regiment's share, and Forward tries forward steps for all archer
 * regiments together, judged by the weakest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
	public static class ArchersSight
	{

		public const float EyeMetres = 1.6f;

		public const float AimMetres = 1f;

		public const float SeesShare = 0.8f;

		public const float MuchBetterShare = 0.2f;

		public const float MostForwardMetres = 20f;

		public const float StepMetres = 2f;

		public const float TargetEveryMetres = 2.5f;

		public const float SampleEveryMetres = 1f;

		public static float? Sees(ArrayRegiment body, ArrayPlace place, float reach, float forward, Func<float, float, float?> groundAt)
		{
			if (groundAt == null)
			{
				throw new ArgumentNullException("groundAt");
			}

			ArchersSight.Column[] columns;
			if (!ArchersSight.Column.TryLay(body, place, out columns))
			{
				// A block that cannot be laid (zero or non-finite facing, non-finite place or
				// size) gives null rather than zero.
				return default(float?);
			}

			int seen = 0;
			int counted = 0;
			foreach (ArchersSight.Column column in columns)
			{
				// No height cache is passed here, so every ground sample calls groundAt afresh.
				column.Count(ArchersSight.Reach(reach), forward, groundAt, null, ref seen, ref counted);
			}

			if (counted != 0)
			{
				return new float?((float)seen / (float)counted);
			}

			return default(float?);
		}

		public static ArchersView Forward(IReadOnlyList<ArrayRegiment> archers, IReadOnlyList<ArrayPlace> places, Func<int, float> reachOf, Func<float, float, float?> groundAt, Func<float, bool>? proves = null)
		{
			if (archers == null)
			{
				throw new ArgumentNullException("archers");
			}

			if (places == null)
			{
				throw new ArgumentNullException("places");
			}

			if (reachOf == null)
			{
				throw new ArgumentNullException("reachOf");
			}

			if (groundAt == null)
			{
				throw new ArgumentNullException("groundAt");
			}

			List<(ArchersSight.Column[] columns, float reach)> blocks = new List<(ArchersSight.Column[] columns, float reach)>();
			foreach (ArrayRegiment regiment in archers)
			{
				// Empty regiments are skipped, and each kept regiment uses only the first matching
				// archer place whose columns lay.
				if (regiment.Men <= 0)
				{
					continue;
				}

				foreach (ArrayPlace place in places)
				{
					ArchersSight.Column[] columns;
					if (place.Id == regiment.Id && place.Role == ArrayRole.Archers && ArchersSight.Column.TryLay(regiment, place, out columns))
					{
						blocks.Add((columns, ArchersSight.Reach(reachOf(regiment.Id))));
						break;
					}
				}
			}

			float? seen = ArchersSight.Share(blocks, 0f, groundAt);
			// When no share is known, or the current share already reaches 80%, the archers stay
			// put and both shares are equal.
			if (!seen.HasValue || seen.GetValueOrDefault() >= SeesShare)
			{
				return new ArchersView(0f, seen, seen);
			}

			float seenNow = seen.GetValueOrDefault();
			// With 20 m and 2 m this gives 10 steps, from 2 m to 20 m; the 0.001 keeps a quotient
			// just under a whole number from losing a step.
			int steps = (int)Math.Floor(MostForwardMetres / StepMetres + 0.001f);
			float?[] shares = new float?[steps + 1];
			for (int step = 1; step <= steps; step++)
			{
				float forward = step * StepMetres;
				shares[step] = ArchersSight.Share(blocks, forward, groundAt);
				// The nearest step that reaches 80% wins if proves accepts it or is absent; a
				// rejected step lets the scan go on further.
				if (shares[step].HasValue && shares[step].GetValueOrDefault() >= SeesShare)
				{
					if (proves == null || proves(forward))
					{
						return new ArchersView(forward, seen, shares[step]);
					}
				}
			}

			List<int> candidates = new List<int>();
			for (int step = 1; step <= steps; step++)
			{
				if (shares[step].HasValue)
				{
					float share = shares[step].GetValueOrDefault();
					// Fallback steps must gain at least 0.2 over the current share yet stay under
					// 0.8; e.g. a current 0.5 admits shares from 0.7 up to just below 0.8.
					if (share >= seenNow + MuchBetterShare && share < SeesShare)
					{
						candidates.Add(step);
					}
				}
			}

			// Orders best share first, with ties going to the nearer step; every candidate has a
			// value, so .Value does not throw here.
			candidates.Sort((int one, int other) =>
			{
				float? shareOne = shares[one];
				float? shareOther = shares[other];
				if (!(shareOne.GetValueOrDefault() == shareOther.GetValueOrDefault() & shareOne.HasValue == shareOther.HasValue))
				{
					return shares[other].Value.CompareTo(shares[one].Value);
				}

				return one.CompareTo(other);
			});
			foreach (int step in candidates)
			{
				float forward = step * StepMetres;
				if (proves == null || proves(forward))
				{
					return new ArchersView(forward, seen, shares[step]);
				}
			}

			// No step passed both the share tests and proves, so the archers stay at zero.
			return new ArchersView(0f, seen, seen);
		}

		/// <summary>
		/// Takes the lowest share among blocks, so the chosen step must suit the worst-placed
		/// regiment; blocks with nothing counted are ignored, and null means none counted. Each
		/// column's Heights cache is passed, so whole-metre ground samples are reused across
		/// forward steps.
		/// </summary>
		private static float? Share(List<(ArchersSight.Column[] columns, float reach)> blocks, float forward, Func<float, float, float?> groundAt)
		{
			float? least = default(float?);
			foreach ((ArchersSight.Column[] columns, float reach) in blocks)
			{
				int seen = 0;
				int counted = 0;
				foreach (ArchersSight.Column column in columns)
				{
					column.Count(reach, forward, groundAt, column.Heights, ref seen, ref counted);
				}

				if (counted > 0)
				{
					// GetValueOrDefault(1f) makes the first counted block compete against 1.
					least = new float?(Math.Min(least.GetValueOrDefault(1f), (float)seen / (float)counted));
				}
			}

			return least;
		}

		private static float Reach(float reach)
		{
			// A non-finite, zero or negative reach falls back to 50 m.
			bool flag = float.IsNaN(reach) || float.IsInfinity(reach) || !(reach > 0f);
			float result;
			if (flag)
			{
				result = 50f;
			}
			else
			{
				result = reach;
			}

			return result;
		}

		private static bool Finite(float value)
		{
			return !float.IsNaN(value) && !float.IsInfinity(value);
		}

		/// <summary>
		/// A ray from a point at the rear of the block along its unit facing; positions along it
		/// are metres from that point.
		/// </summary>
		private sealed class Column
		{
			private readonly Spot _from;

			private readonly Spot _forward;

			public Dictionary<int, float?> Heights { get; } = new Dictionary<int, float?>();

			private Column(Spot from, Spot forward)
			{
				this._from = from;
				this._forward = forward;
			}

			public static bool TryLay(ArrayRegiment body, ArrayPlace place, out ArchersSight.Column[] columns)
			{
				columns = Array.Empty<ArchersSight.Column>();
				float forwardLength = (float)Math.Sqrt((double)(place.Facing.X * place.Facing.X + place.Facing.Y * place.Facing.Y));
				if (!ArchersSight.Finite(forwardLength) || forwardLength < 0.001f || !ArchersSight.Finite(place.Place.X) || !ArchersSight.Finite(place.Place.Y) || !ArchersSight.Finite(body.Width) || !ArchersSight.Finite(body.Depth))
				{
					return false;
				}

				Spot forward = new Spot(place.Facing.X / forwardLength, place.Facing.Y / forwardLength);
				Spot right = new Spot(forward.Y, -forward.X);
				// Negative depth or width is clamped to zero, in which case all three columns
				// start at the same point.
				float depth = Math.Max(0f, body.Depth);
				float half = Math.Max(0f, body.Width) / 2f;
				// Columns start depth metres behind place, against the facing.
				Spot rear = new Spot(place.Place.X - forward.X * depth, place.Place.Y - forward.Y * depth);
				columns = (from across in new float[]
				{
					-half,
					0f,
					half
				}
				select new ArchersSight.Column(new Spot(rear.X + right.X * across, rear.Y + right.Y * across), forward)).ToArray<ArchersSight.Column>();
				return true;
			}

			public void Count(float reach, float forward, Func<float, float, float?> groundAt, Dictionary<int, float?>? heights, ref int seen, ref int counted)
			{
				// The archer stands forward metres along the ray; unknown ground there drops every
				// target of this column.
				float? ground = this.At(forward, groundAt, heights);
				if (!ground.HasValue)
				{
					return;
				}

				float eye = ground.GetValueOrDefault() + ArchersSight.EyeMetres;
				// Targets run from 70% of reach up to reach every 2.5 m; e.g. reach 50 gives 35,
				// 37.5 and so on up to 50, seven targets.
				float nearest = 0.7f * reach;
				int target = 0;
				while (true)
				{
					float distance = nearest + target * ArchersSight.TargetEveryMetres;
					if (distance > reach + 0.001f)
					{
						break;
					}

					// Target ground is read without the cache, and a target with no ground is not
					// counted at all.
					ground = this.At(forward + distance, groundAt, null);
					if (ground.HasValue)
					{
						float aim = ground.GetValueOrDefault() + 1f;
						bool clear = true;
						for (float sample = 1f; sample < distance - 1f + 0.001f; sample++)
						{
							ground = this.At(forward + sample, groundAt, heights);
							if (ground.HasValue)
							{
								// Blocked when terrain rises above the straight line from the eye,
								// 1.6 m over the archer, to the aim, 1 m over the target; a sample
								// with unknown ground does not block.
								if (ground.GetValueOrDefault() > eye + (aim - eye) * sample / distance)
								{
									clear = false;
									break;
								}
							}
						}

						counted = counted + 1;
						if (clear)
						{
							seen = seen + 1;
						}
					}

					target++;
				}
			}

			private float? At(float along, Func<float, float, float?> groundAt, Dictionary<int, float?>? heights)
			{
				// Only positions within 0.0001 of a whole metre are cached, keyed by that metre;
				// other positions are sampled directly.
				int key = (int)Math.Round((double)along);
				bool cached = heights != null && Math.Abs(along - (float)key) < 0.0001f;
				float? known;
				if (cached && heights != null && heights.TryGetValue(key, out known))
				{
					return known;
				}

				float sampled = cached ? ((float)key) : along;
				float? ground = groundAt(this._from.X + this._forward.X * sampled, this._from.Y + this._forward.Y * sampled);
				// Non-finite heights become null, and that null is cached as well.
				if (ground.HasValue && !ArchersSight.Finite(ground.GetValueOrDefault()))
				{
					ground = default(float?);
				}

				if (cached && heights != null)
				{
					heights[key] = ground;
				}

				return ground;
			}
		}
	}
}
