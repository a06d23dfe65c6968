/*
 * Places bodies of given widths side by side along one axis, and turns a facing toward a point
 * within a set limit. Abreast keeps neighbours at least the gap apart, edge to edge, while staying
 * as near their wanted centres as it can. AngledIn limits the turn to 30 degrees either side.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
	public static class ArcherRow
	{

		public const float MostAngleInDegrees = 30f;

		public static float[] Abreast(IReadOnlyList<ArcherRow.Body> bodies, float gap)
		{
			int count = bodies.Count;
			float[] result = new float[count];
			if (count == 0)
			{
				return result;
			}

			float[] offsets = new float[count];
			for (int i = 1; i < count; i++)
			{
				// Offsets are the tightest packing measured from the first centre; e.g. two widths
				// of 2 with gap 1 give offsets 0 and 3.
				offsets[i] = offsets[i - 1] + bodies[i - 1].Width / 2f + gap + bodies[i].Width / 2f;
			}

			double[] sums = new double[count];
			int[] sizes = new int[count];
			int pools = 0;
			for (int i = 0; i < count; i++)
			{
				sums[pools] = bodies[i].Wanted - offsets[i];
				sizes[pools] = 1;
				pools++;
				// Neighbouring pools are merged while the left mean exceeds the right, so shifts
				// never fall from left to right and gaps hold; wanted 0 and 1 above give -2 for
				// the second, pooled to -1, placing centres at -1 and 2.
				while (pools > 1 && sums[pools - 2] / sizes[pools - 2] > sums[pools - 1] / sizes[pools - 1])
				{
					sums[pools - 2] += sums[pools - 1];
					sizes[pools - 2] += sizes[pools - 1];
					pools--;
				}
			}

			int index = 0;
			for (int pool = 0; pool < pools; pool++)
			{
				float shift = (float)(sums[pool] / sizes[pool]);
				for (int k = 0; k < sizes[pool]; k++)
				{
					result[index] = shift + offsets[index];
					index++;
				}
			}

			return result;
		}

		public static Spot AngledIn(Spot forward, Spot from, Spot toward)
		{
			float length = (float)Math.Sqrt((double)(forward.X * forward.X + forward.Y * forward.Y));
			// A near-zero facing is returned as given, not normalised.
			if (!(length > 0.0001f))
			{
				return forward;
			}

			Spot ahead = new Spot(forward.X / length, forward.Y / length);
			float dx = toward.X - from.X;
			float dy = toward.Y - from.Y;
			float distance = (float)Math.Sqrt((double)(dx * dx + dy * dy));
			if (!(distance > 0.0001f))
			{
				return ahead;
			}

			Spot right = new Spot(ahead.Y, -ahead.X);
			float along = (dx * ahead.X + dy * ahead.Y) / distance;
			float across = (dx * right.X + dy * right.Y) / distance;
			float most = 0.5235988f;
			// The angle is measured from ahead toward the right-hand perpendicular and clamped to
			// plus or minus 0.5236 radians, matching MostAngleInDegrees.
			float angle = Math.Max(-most, Math.Min(most, (float)Math.Atan2((double)across, (double)along)));
			float cos = (float)Math.Cos((double)angle);
			float sin = (float)Math.Sin((double)angle);
			return new Spot(ahead.X * cos + right.X * sin, ahead.Y * cos + right.Y * sin);
		}

		public record struct Body(float Wanted, float Width);
	}
}
