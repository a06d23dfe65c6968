using System.Globalization;
using System.Text.RegularExpressions;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// The items the edition lacks that it can carry: Shokuho's equipment, and the Dreams of Legends armour whose art is
/// in a package.
/// </summary>
internal static class ShogunateEditionArmoury
{
	/// <summary>The prefix the armoury's copies take, so they do not collide with the pieces they copy.</summary>
	public const string Prefix = "sbse_armoury_";

	private static readonly string[] Regions = { "head_armor", "body_armor", "arm_armor", "leg_armor" };

	/// <summary>The kinds the editors' tiers cover.</summary>
	private static readonly HashSet<string> Tiered = new(StringComparer.Ordinal)
	{
		"HeadArmor", "BodyArmor", "HandArmor", "LegArmor", "Cape",
	};

	/// <summary>Everything the editor and the builder carry - a piece of clothing none of these call is left out.</summary>
	private static readonly HashSet<string> Equipment = new(StringComparer.Ordinal)
	{
		"HeadArmor", "BodyArmor", "HandArmor", "LegArmor", "Cape", "HorseHarness", "Horse", "Shield",
		"OneHandedWeapon", "TwoHandedWeapon", "Polearm", "Arrows", "Bolts", "Bow", "Crossbow", "Thrown",
		"Pistol", "Musket", "Bullets", "CraftedItem",
	};

	private static readonly HashSet<string> Ammunition = new(StringComparer.Ordinal) { "Arrows", "Bolts", "Bullets" };

	private static readonly Regex TierCopy = new("^" + Regex.Escape("sbse_") + @"t\d_(.+)\z", RegexOptions.CultureInvariant);

	/// <summary>Every armour the set must carry, worked out once: what it takes, and why what it cannot is passed over.</summary>
	public static ShogunateEditionExtras Find(ShokuhoXml xml, PyDict policy, ShokuhoXml? dreamsXml,
		IReadOnlyCollection<string> dreamsModels, IReadOnlyCollection<string> worn, IReadOnlyList<string> own,
		InstalledShogunsBlade shogunsBlade, IReadOnlyDictionary<string, EtElement> game, NativeEngineData native, ShogunateEditionArt.ArtTables art)
	{
		List<string> leftOut = new();
		SortedDictionary<string, int> notEquipment = new(StringComparer.Ordinal);

		// A banner has no editor slot and no builder path, whoever defines it - not the game's, not Shokuho's, not either
		// of two at once, whose earlier definition would be the one that survived.
		bool Keep(string id, List<ShokuhoRow> rows, string mod)
		{
			string kind = Kind(rows[0].Element);
			if (!Equipment.Contains(kind) && kind != "Banner")
			{
				notEquipment[kind] = notEquipment.GetValueOrDefault(kind) + 1;
				return false;
			}

			// Only the first reason that applies is recorded. A banner passes the equipment check
			// above, but always gets a reason here, so it is never kept.
			string? reason = rows.Count > 1 ? $"{mod} defines it {rows.Count} times"
				: game.ContainsKey(id) ? "it is the game's own, which " + mod + " defines again"
				: kind == "Banner" ? "a banner, which the editors have no slot for"
				: null;
			if (reason != null)
			{
				leftOut.Add(id + ": " + reason);
			}

			return reason == null;
		}

		HashSet<string> worn_ = new(worn, StringComparer.Ordinal);
		Dictionary<string, List<ShokuhoRow>> index = ShokuhoAudit.Index(ShokuhoAudit.Definitions(xml, "ModuleData/items/", "Item", "CraftedItem"));
		List<string> candidates = new();
		foreach (var (id, rows) in index.OrderBy(pair => pair.Key, StringComparer.Ordinal))
		{
			// Keep is called last because it records reasons and counts kinds. Worn ids and ids
			// the installed edition defines are passed over without a record.
			if (worn_.Contains(id) || shogunsBlade.Defines("Item", id) || !Keep(id, rows, "Shokuho"))
			{
				continue;
			}

			// A weapon whose usage neither the game nor the edition's guns know is left out.
			EtElement armour = rows[0].Element;
			List<EtElement> weapons = armour.FindAll("./ItemComponent/Weapon").ToList();
			string? projectile = weapons.Select(w => w.Get("item_usage") ?? string.Empty).FirstOrDefault(u => u.Length > 0 && !native.UsageSets.Contains(u)
				&& !ShogunateEditionGuns.GunUsages.Contains(u));
			if (projectile != null)
			{
				leftOut.Add(id + ": it fires as Shokuho's " + projectile + ", which the edition does not field");
				continue;
			}

			// A gun is kept only where every one of its weapons takes bolt ammunition.
			if (ShogunateEditionGuns.IsGun(armour) && weapons.Any(w => w.Get("ammo_class") != "Bolt"))
			{
				leftOut.Add(id + ": a gun that does not take bolt ammunition, as every gun the edition fields does");
				continue;
			}

			candidates.Add(id);
		}

		HashSet<string> artNames = art.Names();
		HashSet<string> candidateSet = new(candidates, StringComparer.Ordinal);
		// Own items are selected together with the candidates, but only candidates are reported or
		// dropped for missing art.
		SortedDictionary<string, string> unheld = Unheld(ShokuhoSelection.Select(xml, policy, own.Concat(candidates)), artNames);
		foreach (var (name, id) in unheld.Where(pair => candidateSet.Contains(pair.Key)))
		{
			leftOut.Add(name + ": its art " + id + " is in no package");
		}

		candidates = candidates.Where(id => !unheld.ContainsKey(id)).ToList();

		// What the set carries and what it keeps worn name the ammunition they take; ammunition none of them takes goes.
		HashSet<string> carried = candidates.Concat(worn_.Where(index.ContainsKey)).SelectMany(id => index[id][0].Element.FindAll("./ItemComponent/Weapon"))
			.Select(w => w.Get("ammo_class")).Where(c => !string.IsNullOrEmpty(c)).ToHashSet(StringComparer.Ordinal);
		// Snapshot with ToList, because candidates is changed inside the loop.
		foreach (string shot in candidates.Where(id => Ammunition.Contains(Kind(index[id][0].Element))).ToList())
		{
			string? ammunition = index[shot][0].Element.FindAll("./ItemComponent/Weapon")
				.Select(w => w.Get("weapon_class")).FirstOrDefault();
			// Ammunition without a weapon element is kept.
			if (ammunition != null && !carried.Contains(ammunition))
			{
				leftOut.Add(shot + ": " + ammunition + " ammunition, which nothing the edition carries fires");
				candidates.Remove(shot);
			}
		}

		List<string> ammoClasses = new();
		if (dreamsXml != null)
		{
			foreach (var (id, rows) in ShokuhoAudit.Index(ShokuhoSelection.DreamsOfLegendsItems(dreamsXml)).OrderBy(pair => pair.Key, StringComparer.Ordinal))
			{
				// An id Shokuho defines, kept or not, is not taken from Dreams of Legends.
				if (index.ContainsKey(id) || worn_.Contains(id) || !Keep(id, rows, "Dreams of Legends"))
				{
					continue;
				}

				string kind = Kind(rows[0].Element);

				if (!Tiered.Contains(kind))
				{
					leftOut.Add(id + ": Dreams of Legends' " + kind + ", and the edition carries only its armour");
					continue;
				}
				try
				{
					// Each piece is selected alone, so a build failure or missing art drops only
					// that piece.
					string? missing = Unheld(ShokuhoSelection.SelectDreamsOfLegends(dreamsXml, new[] { id }, dreamsModels), artNames).Values.FirstOrDefault();
					if (missing != null)
					{
						leftOut.Add(id + ": its art " + missing + " is in no package");
						continue;
					}
				}
				catch (ShogunsBladeBuildException ex)
				{
					leftOut.Add(id + ": " + ex.Message);
					continue;
				}

				ammoClasses.Add(id);
			}
		}

		// Non-equipment is reported once per kind, in ordinal order, after the per-item reasons.
		leftOut.AddRange(notEquipment.Select(pair => $"{pair.Value} {pair.Key}: not equipment"));
		return new ShogunateEditionExtras(candidates, ammoClasses, leftOut);
	}

	/// <summary>
	/// The extras as items, ordered by id: each tiered armour piece copied under <see cref="Prefix" />, its protection
	/// scaled to the tier peak of the worn piece it steps against; everything else as it is.
	/// </summary>
	public static List<EtElement> Items(IReadOnlyList<EtElement> extras, ISet<string> dreams, IReadOnlyList<EtElement> written,
		ISet<string> wornDreams)
	{
		Dictionary<string, List<int>> copies = new(StringComparer.Ordinal);
		foreach (EtElement item in written)
		{
			// Group 1 is the id a single-digit tier copy was made from. \z rather than $ refuses a
			// trailing newline.
			Match match = TierCopy.Match(item.Get("id") ?? string.Empty);
			if (match.Success && item.Find("./ItemComponent/Armor") is { } tierArmor)
			{
				if (!copies.TryGetValue(match.Groups[1].Value, out List<int>? list))
				{
					copies[match.Groups[1].Value] = list = new List<int>();
				}

				list.Add(Peak(tierArmor));
			}
		}

		List<EtElement> scalable = written.Where(item => copies.ContainsKey(item.Get("id") ?? string.Empty) && item.Find("./ItemComponent/Armor") != null).ToList();

		// The worn Dreams of Legends pieces and the rest are two pools: a piece steps against its own pool first, and
		// against the other where its own has nothing to offer.
		List<EtElement> gear = scalable.Where(item => !wornDreams.Contains(item.Get("id")!)).ToList();
		List<EtElement> on = scalable.Where(item => wornDreams.Contains(item.Get("id")!)).ToList();
		List<EtElement> scaled = new();
		foreach (EtElement item in extras)
		{
			string? id = item.Get("id");
			// CraftedItem elements and untiered kinds pass through under their own id.
			if (!Tiered.Contains(item.Get("Type") ?? string.Empty) || item.Tag != "Item")
			{
				scaled.Add(item);
				continue;
			}

			// The copy is changed, never the extra it came from.
			EtElement copy = item.DeepCopy();
			copy.Set("id", Prefix + id);
			// A piece without protection is still copied, unscaled. A piece with no qualifying
			// worn piece in either pool keeps its values.
			if (copy.Find("./ItemComponent/Armor") is { } armor && Peak(armor) > 0)
			{
				List<EtElement> worn = dreams.Contains(id!) ? on : gear;
				List<EtElement> other = dreams.Contains(id!) ? gear : on;
				int? target = Target(armor, item.Get("Type"), worn, copies) ?? Target(armor, item.Get("Type"), other, copies);
				if (target is { } value)
				{
					ScaleTo(armor, value);
				}
			}

			scaled.Add(copy);
		}

		return scaled.OrderBy(item => item.Get("id"), StringComparer.Ordinal).ToList();
	}

	/// <summary>
	/// What a piece steps against: among the worn pieces of the same kind that have protection, those matching it in every
	/// region first, then the one whose peak lies nearest, the lower first, then by id - the median peak of that one's
	/// Tier copies; none where no worn piece qualifies.
	/// </summary>
	private static int? Target(EtElement armor, string? kind, IReadOnlyList<EtElement> worn, Dictionary<string, List<int>> copies)
	{
		Dictionary<string, int> values = Values(armor);
		// Never empty, since Values always holds all four regions. Callers pass only armour whose
		// peak is above 0.
		int peak = values.Values.Max();
		List<int>? tiers = worn
			.Where(item => item.Get("Type") == kind)
			.Select(item => (item, values: Values(item.Find("./ItemComponent/Armor")!)))
			.Where(entry => entry.values.Values.Max() > 0)
			.OrderBy(entry => Regions.Any(region => entry.values[region] != values[region]))
			.ThenBy(entry => Math.Abs(entry.values.Values.Max() - peak))
			.ThenBy(entry => entry.values.Values.Max())
			.ThenBy(entry => entry.item.Get("id"), StringComparer.Ordinal)
			.Select(entry => copies[entry.item.Get("id")!])
			.FirstOrDefault();
		// The median of the sorted tier peaks, taking the lower of the middle two: [20, 35, 50,
		// 60] gives index 1, which is 35.
		return tiers == null ? null : tiers.Order().ElementAt((tiers.Count - 1) / 2);
	}

	/// <summary>
	/// Scales an armour's protection in proportion so its peak becomes <paramref name="target" /> - no region with
	/// protection dropping to nothing, a blank region staying blank.
	/// </summary>
	internal static void ScaleTo(EtElement armor, int target)
	{
		Dictionary<string, int> values = Values(armor);
		int current = values.Values.Max();
		if (current <= 0 || target <= 0)
		{
			return;
		}

		foreach (string region in Regions)
		{
			// A region already written is rewritten even at 0, but an absent blank region is never
			// added.
			if (values[region] != 0 || armor.Get(region) != null)
			{
				// Rounds half up in proportion: head 10 and body 30 with target 45 give
				// (10*45+15)/30 = 15 and (30*45+15)/30 = 45. The long product keeps large values
				// from overflowing, and Max(1, …) keeps a region with protection from rounding to
				// nothing.
				int scaled = values[region] == 0 ? 0 : Math.Max(1, (int)(((long)values[region] * target + current / 2) / current));
				armor.Set(region, scaled.ToString(CultureInfo.InvariantCulture));
			}
		}
	}

	/// <summary>Every id the chosen meshes, materials and bodies call whose art is not all held, each pointed at the first name no package carries.</summary>
	private static SortedDictionary<string, string> Unheld(ShokuhoChosen chosen, HashSet<string> held)
	{
		Dictionary<string, List<string>> names = new(StringComparer.Ordinal);
		foreach (SortedDictionary<string, List<string>> provider in new[] { ShokuhoSelection.Meshes(chosen), ShokuhoSelection.Materials(chosen), ShokuhoSelection.Bodies(chosen) })
		{
			foreach (var (id, heads) in provider)
			{
				if (!names.TryGetValue(id, out List<string>? list))
				{
					names[id] = list = new List<string>();
				}

				list.AddRange(heads);
			}
		}

		SortedDictionary<string, string> unheld = new(StringComparer.Ordinal);
		foreach (var (id, heads) in names)
		{
			// The first name missing, in meshes, materials, then bodies order.
			string? held_ = heads.FirstOrDefault(name => !held.Contains(name));
			if (held_ != null)
			{
				unheld[id] = held_;
			}
		}

		return unheld;
	}

	/// <summary>
	/// A missing Type gives an empty kind, which is counted as not equipment.
	/// </summary>
	private static string Kind(EtElement element) => element.Tag == "CraftedItem" ? "CraftedItem" : element.Get("Type") ?? string.Empty;

	private static int Peak(EtElement armor) => Values(armor).Values.Max();

	private static Dictionary<string, int> Values(EtElement armor) => Regions.ToDictionary(region => region, region =>
		double.TryParse(armor.Get(region), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? (int)value : 0, StringComparer.Ordinal);
}
