/*
 * Turns snapshots of how many men of each regiment stand in each numbered group into text. Moves
 * compares an earlier snapshot with a later one to find regiments that appear in a group they were
 * not in before, and Say writes one such move as a sentence. Describe writes a whole snapshot.
 * Moves and Describe both clean their input through Tally first, so raw, repeated or null entries
 * are accepted. Clock is a separate helper that formats seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace JalleDex.Core.Battlefield
{
	public sealed record CensusCount(int Group, string Regiment, int Men);

	public sealed record RegimentMoved(string Regiment, IReadOnlyList<int> WasIn, int NowIn, int Men, IReadOnlyList<string> With);

	public static class GroupCensus
	{
		/// <summary>
		/// A regiment counts as moved when the later snapshot has it in a group that its earlier
		/// groups do not include. Regiments absent from the earlier snapshot are skipped, and a
		/// regiment found in two new groups yields two moves. Example: before, A is in groups 1 and
		/// 2; now A has 12 men in group 3 beside B with 20, giving one move of A from [1, 2] to 3
		/// with [B].
		/// </summary>
		public static IReadOnlyList<RegimentMoved> Moves(IReadOnlyList<CensusCount> before, IReadOnlyList<CensusCount> now)
		{
			List<RegimentMoved> list = new List<RegimentMoved>();
			if (before == null || now == null)
			{
				return list;
			}
			IReadOnlyDictionary<string, IReadOnlyList<int>> wasIn = (from g in Tally(before)
				group g by g.Regiment into g
				select g).ToDictionary<IGrouping<string, CensusCount>, string, IReadOnlyList<int>>((IGrouping<string, CensusCount> g) => g.Key, (IGrouping<string, CensusCount> g) => g.Select((CensusCount c) => c.Group).OrderBy((int n) => n).ToList(), StringComparer.Ordinal);
			List<CensusCount> list2 = Tally(now);
			foreach (CensusCount count in list2)
			{
				if (!wasIn.TryGetValue(count.Regiment, out var value) || value.Contains(count.Group))
				{
					continue;
				}
				// Companions are the other regiments now in the same group, biggest first, with
				// ties broken by ordinal name.
				List<string> with = list2.Where((CensusCount c) => c.Group == count.Group && !string.Equals(c.Regiment, count.Regiment, StringComparison.Ordinal))
					.OrderByDescending((CensusCount c) => c.Men)
					.ThenBy((CensusCount c) => c.Regiment, StringComparer.Ordinal)
					.Select((CensusCount c) => c.Regiment)
					.ToList();
				list.Add(new RegimentMoved(count.Regiment, value, count.Group, count.Men, with));
			}
			return list;
		}

		/// <summary>
		/// Groups are written in ascending order, for example "group 1 (1,200) = 1,000 A, 200 B;
		/// group 2 (…)". Input that is null, or empty after tallying, gives the fixed text.
		/// </summary>
		public static string Describe(IReadOnlyList<CensusCount> census)
		{
			List<CensusCount> list = Tally(census ?? Array.Empty<CensusCount>());
			if (list.Count == 0)
			{
				return "nobody in a group";
			}
			StringBuilder stringBuilder = new StringBuilder();
			foreach (IGrouping<int, CensusCount> item in from g in list
				group g by g.Group into g
				orderby g.Key
				select g)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append("; ");
				}
				stringBuilder.Append("group ").Append(item.Key.ToString(CultureInfo.InvariantCulture)).Append(" (").Append(item.Sum((CensusCount c) => c.Men)
					.ToString("N0", CultureInfo.InvariantCulture))
					.Append(") = ")
					.Append(string.Join(", ", item.OrderByDescending((CensusCount c) => c.Men)
						.ThenBy((CensusCount c) => c.Regiment, StringComparer.Ordinal)
						.Select((CensusCount c) => c.Men.ToString("N0", CultureInfo.InvariantCulture) + " " + c.Regiment)));
			}
			return stringBuilder.ToString();
		}

		public static string Say(RegimentMoved move)
		{
			if (move == null)
			{
				throw new ArgumentNullException("move");
			}
			// The "from" part is left out when WasIn is empty, and it reads "groups 1 and 2" when
			// there are several, as in "12 of A moved from groups 1 and 2 into group 3, with B".
			string text = ((move.WasIn.Count == 0) ? string.Empty : (" from group" + ((move.WasIn.Count > 1) ? "s " : " ") + string.Join(" and ", move.WasIn.Select((int g) => g.ToString(CultureInfo.InvariantCulture)))));
			return move.Men.ToString("N0", CultureInfo.InvariantCulture) + " of " + move.Regiment + " moved" + text + " into group " + move.NowIn.ToString(CultureInfo.InvariantCulture) + ", " + ((move.With.Count == 0) ? "on their own" : ("with " + string.Join(", ", move.With)));
		}

		public static string Clock(double seconds)
		{
			// Zero, negative and NaN all give 0:00. Fractions are dropped and minutes are not
			// wrapped into hours, so 125.7 gives "2:05" and 3725 gives "62:05".
			long num = ((seconds <= 0.0 || double.IsNaN(seconds)) ? 0 : ((long)Math.Floor(seconds)));
			return (num / 60).ToString(CultureInfo.InvariantCulture) + ":" + (num % 60).ToString("00", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Drops null entries, entries with no regiment and entries with non-positive counts. It
		/// sums duplicates of the same group and regiment, so there is one row per pair, and sorts
		/// by group and then by ordinal regiment name.
		/// </summary>
		private static List<CensusCount> Tally(IEnumerable<CensusCount> census)
		{
			return (from c in census
				where c != null && c.Men > 0 && c.Regiment != null
				group c by (c.Group, c.Regiment) into g
				select new CensusCount(g.Key.Group, g.Key.Regiment, g.Sum((CensusCount c) => c.Men)))
				.OrderBy((CensusCount c) => c.Group)
				.ThenBy((CensusCount c) => c.Regiment, StringComparer.Ordinal)
				.ToList();
		}
	}
}
