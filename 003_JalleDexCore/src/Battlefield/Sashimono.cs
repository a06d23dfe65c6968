namespace JalleDex.Core.Battlefield;

using JalleDex.Core.Contract;

/// <summary>
/// The people who carry the banner. The camera counts them, the code that
/// builds the army reserves them, and the train that walks them is the render
/// process's business; these few pages are the part that has to agree.
/// </summary>
///
/// <remarks>
/// <para>
/// Nine decisions about 1556 — Kawagoe on the left and Kiyosu on the right,
/// twenty of the eighty-six between them — each carrying one flag or none.
/// The settlement rules and the 20-soldier floor hold for whoever carries,
/// and an absent field gives to no one.
/// </para>
///
/// <para>
/// The carriers are fettled as men-at-arms. A hero carries nothing, and an
/// editions Veteran already carries one; the second cloth beside the lord is
/// followed by a man whose face says where he goes, for them or against them.
/// The talk already exists — command marshal, transfer to escort — and names
/// no one. The lord's talk is opened on his formation the way it is on himself.
/// </para>
/// </remarks>
///
/// <summary>
/// CK3-16: the carriers are not the two faces any more.
///
/// <para>
/// The sides are the whole composition now, and the Cartridge is the one who
/// says who carries. A side carries through their own contract; the request
/// names who would, when there is a guard to carry, as the question the
/// Cartridge asks. Kept keyed by maker and side, which is the game's own
/// natural unit and what the scene already knows.
/// </para>
/// </summary>
public static class Sashimono
{
    /// <summary>
    /// The flag changes hands fast enough that a third of the field carries it
    /// at the start even when nothing was set. In the player's hand it had to
    /// give something up, so you could switch them off.
    /// </summary>
    public const int DefaultShare = 33;

    // What the setting already allows the slider.
    public const int MaxShare = 100;

    /// <summary>Below this a lord is not worth a man there.</summary>
    public const int SmallestArmy = 20;

    /// <summary>Four flag slots on a monster, whatever the camera could have been built for.</summary>
    public const int WeaponSlots = 4;

    /// <summary>
    /// Negative shares become 0 and anything above MaxShare becomes 100, so -5 gives 0 and 150
    /// gives 100.
    /// </summary>
    public static int ClampShare(int share)
    {
        if (share < 0)
        {
            return 0;
        }

        return share > MaxShare ? MaxShare : share;
    }

    /// <summary>
    /// What a battle that happens through the Cartridge carries: nothing when
    /// the player switched it off, nothing when there was no one to put up out
    /// of the two faces of this battle. The two counts are who <i>could</i>
    /// carry, not who will — the shares are still drawn out of 1556, and a true
    /// set whose ninth carries a flag is the ninth the universe would have had.
    /// </summary>
    public static RequestSashimono ForBattle(int? share, int year, int from, IReadOnlyList<string> riders, IReadOnlyList<string> foot)
    {
        // No request when the share is missing or clamps to 0 (which covers negatives), when the
        // year is before the start year, or when either list is empty.
        if (share is not { } percent || ClampShare(percent) == 0 || year < from || riders.Count == 0 || foot.Count == 0)
        {
            return null;
        }

        // The lists are copied with ToList, so later changes to the caller's lists do not reach
        // the request.
        return new RequestSashimono(ClampShare(percent), riders.ToList(), foot.ToList());
    }

    /// <summary>
    /// Which characters carry, for this battle. Recomputed rather than kept on
    /// a named thing: the application can be backed up, edited and loaded, and
    /// a request built from its files has no other way to say who carries than
    /// to ask the same question again.
    /// </summary>
    public static HashSet<string> Carriers(BattleRequest request)
    {
        // Ids are matched exactly, with case and culture ignored by nothing.
        var carriers = new HashSet<string>(StringComparer.Ordinal);
        foreach (RequestSide side in request.Sides)
        {
            foreach (RequestFormation formation in side.Formations)
            {
                // Both the formation id and its troop id are added; the set absorbs repeats across
                // sides.
                if (IsEditions(formation.TroopId))
                {
                    carriers.Add(formation.Id);
                    carriers.Add(formation.TroopId);
                }
            }

            // A side without Crusader Kings data contributes no realms rather than failing.
            IReadOnlyList<RequestCk3Realm> realms = side.Ck3?.Realms ?? Array.Empty<RequestCk3Realm>();
            for (int realm = 0; realm < realms.Count; realm++)
            {
                // Null realm entries are skipped, but they still take up an index.
                RequestKingsGuard guard = realms[realm]?.KingsGuard;
                if (guard is null || !IsEditions(guard.TroopId))
                {
                    continue;
                }

                // The same name the Cartridge gives the escort when it raises
                // it — a character, of the people, so a second cloth beside
                // the first lord's is not the first lord's.
                carriers.Add(KingsGuardPlan.CharacterId(side.Role, realm));
            }
        }

        return carriers;
    }

    /// <summary>
    /// A soldier the world raised is an editions troop, and nothing else is:
    /// the fallback allocator's are from Crusader Kings — the army does not
    /// wear them, the world does, and neither knows better. Read from the
    /// request rather than kept beside it, which keeps the scene a function
    /// of what the Cartridge sent.
    /// </summary>
    public static bool IsEditions(string troopId) => troopId?.StartsWith("sbse_", StringComparison.Ordinal) == true;

    /// <summary>
    /// Exactly 20 men counts as too small: 20 gives true, 21 gives false.
    /// </summary>
    public static bool TooSmall(int men) => men <= SmallestArmy;

    /// <summary>
    /// The men in a side before it is built — the formations, the heroes and
    /// the named troops the world raised, which are the bulk of a Crusader
    /// Kings realm and are not Formations at all.
    /// </summary>
    public static int MenOf(RequestSide side) =>
        side.Formations.Sum(formation => formation.Count)
        + side.Heroes.Count
        + (side.Ck3?.Realms ?? Array.Empty<RequestCk3Realm>())
            .Sum(realm => realm?.KingsGuard?.Men ?? 0);

    /// <summary>
    /// Why a man cannot be carrying, or not carrying one the edition's own
    /// soldier could. BannerAflame uses the same three; a hero is turned away
    /// in code rather than under a banner, and an editions Veteran is the one
    /// the story has ready.
    /// </summary>
    public static SashimonoRefusal? WhyNot(SashimonoMan man, bool armyHasGuns)
    {
        // The first matching check decides the reported refusal, so a hero who already carries a
        // banner is reported as CarriesABanner.
        if (man.CarriesABanner)
        {
            return SashimonoRefusal.CarriesABanner;
        }

        if (man.IsHero)
        {
            return SashimonoRefusal.Hero;
        }

        // Tier 0 or below is refused.
        if (man.BattleTier < 1)
        {
            return SashimonoRefusal.LowestTier;
        }

        if (man.IsBandit)
        {
            return SashimonoRefusal.Bandit;
        }

        // Arrows alone are no bar; they refuse a man only when the army also has guns.
        if (armyHasGuns && man.HasArrows)
        {
            return SashimonoRefusal.ArcherBesideGuns;
        }

        // A shield over the banner cannot be held there with what is asked of
        // it — one sword, or nothing at all. See GGF-26.
        if (man.HasShield)
        {
            return SashimonoRefusal.HasAShield;
        }

        // AssignWeaponSlots is the test the placement itself uses, so this page
        // and the train cannot disagree about who fits. The refusal above is
        // the same rule spoken aloud for the log; a man who would not be
        // refused and still has no mount or carrier-shaped gear lands here.
        if (!man.FreeSlot.HasValue)
        {
            return SashimonoRefusal.NoFreeSlot;
        }

        return null;
    }

    /// <summary>
    /// Where the flags go, read the way native's own GetBannerItemUsageIndex
    /// reads them: the first of a formation's four slots that is still empty,
    /// which for a man with nothing else over him says where the flag sits —
    /// right hand first, then left. Null when every slot is taken.
    /// </summary>
    public static int? FreeSlot(IReadOnlyList<bool> filled)
    {
        // Only the first four entries are looked at, and a list shorter than four with every entry
        // filled gives null.
        for (int slot = 0; slot < WeaponSlots && slot < filled.Count; slot++)
        {
            if (!filled[slot])
            {
                return slot;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a man carries the short one. The flag already costs a mounted
    /// man his heavy cavalry item — that is native, and what makes the flag
    /// spend itself over the lords first — so it is only a horseman's second,
    /// pay or nomad, whose removal leaves something else to ride into.
    /// </summary>
    public static bool CarriesTheShortOne(bool mounted, bool cavalry, bool horseArcher) =>
        (mounted && cavalry) || horseArcher;

    /// <summary>
    /// The lord the next flag belongs to, by the largest remainders of the ideal
    /// shares — the same settlement as the free share, applied the other way
    /// round. Ties go to the earlier lord, as the camera decides its own.
    /// </summary>
    /// <remarks>
    /// Kept beside <see cref="CarriesOne"/> because it is the other way round:
    /// there each man rolled and the share only set the odds, and the count
    /// carried was whatever the dice added up to. This is the count that was
    /// asked for, and no more, which is what a setting is taken to mean.
    /// </remarks>
    public static int? NextLord(IReadOnlyList<int> men, IReadOnlyList<int> given)
    {
        if (men is null)
        {
            throw new ArgumentNullException(nameof(men));
        }

        if (given is null)
        {
            throw new ArgumentNullException(nameof(given));
        }

        if (men.Count != given.Count)
        {
            throw new ArgumentException("one count of flags given for each lord", nameof(given));
        }

        // The sums are kept in long so that many large int counts cannot overflow.
        long total = 0;
        long carried = 0;
        for (int lord = 0; lord < men.Count; lord++)
        {
            // Negative counts add nothing to either total.
            total += Math.Max(0, men[lord]);
            carried += Math.Max(0, given[lord]);
        }

        // No men anywhere gives no lord, and this also keeps the division below from dividing by
        // zero.
        if (total == 0)
        {
            return null;
        }

        int? best = null;
        // Any real deficit beats the starting value, so the first lord with men is always a
        // candidate.
        double bestDeficit = double.MinValue;
        for (int lord = 0; lord < men.Count; lord++)
        {
            // A lord with no men is never given a flag.
            if (men[lord] <= 0)
            {
                continue;
            }

            // The lord's ideal share after one more flag, minus what he has. With men [30, 10] and
            // given [2, 0], carried is 2, so lord 0 gets 30*3/40-2 = 0.25 and lord 1 gets 10*3/40
            // = 0.75, and lord 1 is chosen.
            double deficit = (double)men[lord] * (carried + 1) / total - given[lord];
            // Strictly greater, so on a tie the earlier lord keeps the flag. With given [1, 0]
            // both deficits are 0.5, and lord 0 wins.
            if (deficit > bestDeficit)
            {
                bestDeficit = deficit;
                best = lord;
            }
        }

        return best;
    }

    /// <summary>
    /// Whether one roll puts the flag on a man at the given share. The share
    /// is whole on the page, as the camera counts in whole bearers; the roll is
    /// the drawn 0..1.
    /// </summary>
    // Strictly less, and the edge is the only difference between the halves.
    public static bool CarriesOne(int share, double roll) => roll < ClampShare(share) / 100.0;

    /// <summary>
    /// The draw, reproducible from the battle and the order it was given — the
    /// same FNV-1a the companions use, so one battle carries the same standards
    /// however the tool is asked again.
    /// </summary>
    public static double Roll(string battleId, int seed, int salt)
    {
        unchecked
        {
            // These are the 32-bit FNV-1a offset basis and prime; changing either changes every
            // roll already relied on.
            uint hash = 2166136261;
            // A null battle id rolls the same as an empty one.
            string text = battleId ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                // Each UTF-16 char is XORed whole, so ids with non-ASCII characters do not hash as
                // their bytes would.
                hash = (hash ^ text[i]) * 16777619;
            }

            // The seed is hashed before the salt, each low byte first, so swapping the two gives a
            // different roll.
            int[] words = { seed, salt };
            foreach (int word in words)
            {
                for (int shift = 0; shift < 32; shift += 8)
                {
                    hash = (hash ^ ((uint)word >> shift & 255)) * 16777619;
                }
            }

            // The shift-multiply finish spreads the bits, so battles whose ids differ by one
            // character do not get nearby rolls.
            hash ^= hash >> 16;
            hash *= 0x7feb352d;
            hash ^= hash >> 15;
            hash *= 0x846ca68b;
            hash ^= hash >> 16;
            // The top 24 bits over 2^24 give a value in [0, 1). The largest is 16777215/16777216,
            // so at share 100 CarriesOne is always true.
            return (hash >> 8) / (double)(1 << 24);
        }
    }
}
