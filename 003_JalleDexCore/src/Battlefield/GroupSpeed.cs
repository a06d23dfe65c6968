/*
 * Estimates a group's velocity from successive positions of its middle, measured from the oldest
 * sample kept within the last _over seconds. A new value is published only once the kept samples
 * span at least _least seconds; until then Velocity and MetresASecond keep their previous values.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
	public sealed class GroupSpeed
	{
		public const float OverSeconds = 3f;

		public const float LeastSeconds = 1f;

		public const float ToActOnSeconds = 1f;

		public const float LeastToActOnSeconds = 0.5f;

		public const float MovedShare = 0.1f;

		public const int MovedMen = 5;

		private readonly float _over;

		private readonly float _least;

		private int _men;

		private readonly Queue<(float At, Spot Where)> _seen = new Queue<(float, Spot)>();

		public bool Measured { get; private set; }

		public Spot Velocity { get; private set; }

		public float MetresASecond { get; private set; }

		public GroupSpeed(float overSeconds = 3f, float leastSeconds = 1f)
		{
			_over = overSeconds;
			_least = leastSeconds;
		}

		public void See(float now, Spot middle, int men = 0)
		{
			if (!Finite(now) || !Finite(middle.X) || !Finite(middle.Y))
			{
				return;
			}
			// A head-count change of more than 5 men, or more than 10% of the last count, drops
			// the history so that positions from before the change are not used. The first call
			// compares against 0.
			if (Math.Abs(men - _men) > Math.Max(5f, (float)_men * 0.1f))
			{
				_seen.Clear();
			}
			_men = men;
			while (_seen.Count > 0 && now - _seen.Peek().At > _over)
			{
				_seen.Dequeue();
			}
			_seen.Enqueue((now, middle));
			var (num, spot) = _seen.Peek();
			float num2 = now - num;
			if (!(num2 < _least))
			{
				Measured = true;
				// Example: oldest sample (0,0) at t=2 and now (6,8) at t=4 give Velocity (3,4) and
				// a speed of 5.
				Velocity = new Spot((middle.X - spot.X) / num2, (middle.Y - spot.Y) / num2);
				MetresASecond = (float)Math.Sqrt(Velocity.X * Velocity.X + Velocity.Y * Velocity.Y);
			}
		}

		private static bool Finite(float value)
		{
			if (!float.IsNaN(value))
			{
				return !float.IsInfinity(value);
			}
			return false;
		}
	}
}
