/*
 * Turns a live two-sided battle into the same Ck3Battle shape a save produces, plus an index that
 * ties each produced regiment, realm levy list and champion back to the live object it came from.
 * Side 0 becomes the attacker and side 1 the defender. Each side's armies are grouped into realms
 * by owner, levy regiments become Ck3Regiments and champion regiments become characters.
 * Commanders are kept only when ArmyCommanders.Fields says they take the field. Warnings and notes
 * gather along the way, and two champions claiming one character handle withhold the battle
 * entirely.
 */
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Ck3;

/// <summary>
/// A battle read live from CK3's own objects, walked by <see cref="LiveBattleReader"/>, put
/// through the same translation <see cref="Ck3BattleAdapter"/> puts a save through. The index
/// is rebuilt for every snapshot rather than kept from one battle to the next.
/// </summary>
public static class LiveBattleAdapter
{
    /// <param name="cultureOverride">
    /// One culture name per side index, taking the place of the culture the side was read with.
    /// </param>
    /// <param name="knightWords">
    /// CK3's words for knights from the running game, by government, culture and faith — read by
    /// <see cref="Ck3KnightWordsReader.ReadRunning"/>. It gives each champion's and commander's
    /// religion and each realm's own word for its knights (<see cref="RequestKnightWord"/>).
    /// </param>
    public static AdaptResult Adapt(
        LiveBattle battle,
        Ck3MenAtArmsTypes? types = null,
        IReadOnlyDictionary<int, string>? cultureOverride = null,
        Ck3Names? unitNames = null,
        Ck3CultureHeritage? heritages = null,
        LivePlayer? player = null,
        Ck3Nicknames? nicknames = null,
        Ck3KnightWords? knightWords = null)
    {
        // Warnings are returned on every path; notes carry informational findings and are dropped
        // on the early two-sides return.
        List<string> warnings = new();
        List<string> notes = new();
        // Anything but two sides returns no battle and no index, since the result needs exactly
        // one attacker and one defender.
        if (battle.Sides.Count != 2)
        {
            warnings.Add($"the combat has {battle.Sides.Count} sides, not 2");
            return new AdaptResult(null, warnings);
        }

        List<Ck3Side> sides = new();
        // Key of the index. The regiment number counts only levy regiments within one army: an
        // army holding a champion, a levy and a levy gives the levies 0 and 1.
        Dictionary<(SideRole, int realm, int army, int regiment), LiveRegiment> regiments = new();
        Dictionary<(SideRole, int realm), IReadOnlyList<LiveRegiment>> realmLevies = new();
        // Declared outside the side loop, so the same character handle appearing on both sides is
        // caught as a collision too.
        Dictionary<int, LiveRegiment> championsByHandle = new();
        // Set on any duplicate champion handle. The loop still finishes so every collision gets
        // its own warning before the null result.
        bool collided = false;

        for (int s = 0; s < battle.Sides.Count; s++)
        {
            LiveSide side = battle.Sides[s];
            SideRole role = s == 0 ? SideRole.Attacker : SideRole.Defender;
            if (side.Armies.Count > 0 && side.Armies.All(a => a.OwnerHandle == -1))
            { _ = side.Identity; }

            string? overridden = null;
            // When the dictionary is null the call is skipped and overridden stays null. When the
            // key is absent TryGetValue leaves it null too, so the side's read culture is used.
            cultureOverride?.TryGetValue(s, out overridden);
            string unitCulture = overridden ?? side.CultureName;

            // Ordinal sorted set, so each unresolved type key is reported once and in a stable
            // order.
            SortedSet<string> unresolved = new(StringComparer.Ordinal);

            List<Ck3Character> champions = new();
            List<Ck3Character> commanders = new();
            List<string> championNotes = new();
            List<string> commanderNotes = new();
            // Champions that belong only to the side get their realm index later, matched by title
            // key once every realm of the side exists.
            List<(int Index, string TitleKey)> championRealms = new();

            if (string.IsNullOrWhiteSpace(unitCulture))
            {
                // Only a warning: the side is still built with an empty culture.
                warnings.Add($"side {s + 1}: no culture could be read, and levies map on culture alone");
            }

            List<Ck3Realm> realms = new();
            // Starts at -1 and is incremented first thing in each group, so the first realm is 0.
            // The same holds for armyIndex and regimentIndex.
            int realmIndex = -1;
            // One CK3 realm per group of armies, in the order CK3 gave them out.
            foreach (var group in side.Armies.GroupBy(
                a => a.OwnerHandle == -1
                    ? (headless: true, handle: a.Handle)
                    : (headless: false, handle: a.OwnerHandle)))
            {
                realmIndex++;
                int armyIndex = -1;
                List<LiveRegiment> realmLiveLevies = new();
                List<Ck3Army> ck3Armies = new();
                foreach (LiveArmy army in group)
                {
                    armyIndex++;
                    int regimentIndex = -1;
                    // Levies are gathered across every army of the realm; they feed LevySourcesOf
                    // and the realmLevies index.
                    realmLiveLevies.AddRange(army.Regiments.Where(r => r.Kind == RegimentKind.Levy));
                    List<Ck3Regiment> ck3Regiments = new();
                    foreach (LiveRegiment regiment in army.Regiments)
                    {
                        if (regiment.Kind == RegimentKind.Champion)
                        {
                            string name = regiment.KnightName ?? $"knight {regiment.KnightHandle}";
                            int? prowess = regiment.KnightProwess;
                            bool? knightFemale = regiment.KnightFemale;
                            string? knightNickname = regiment.KnightNickname;
                            string? knightOf = regiment.KnightOf;
                            string? knightHonorific = regiment.KnightHonorific;
                            bool? landed = regiment.KnightLanded;
                            // -1 marks a missing handle and becomes null on the character.
                            int? knightHandle = regiment.KnightHandle == -1 ? null : regiment.KnightHandle;
                            string? house = regiment.KnightHouse;
                            string? dynasty = regiment.KnightDynasty;
                            Ck3NameOrder nameOrder = NameOrderOf(regiment.KnightCultureKey);
                            bool prefix = NicknameIsPrefix(regiment.KnightNicknameKey);
                            int? martial = regiment.KnightMartial;
                            int? woundRank = regiment.KnightWoundRank;
                            IReadOnlyList<string> maimings = regiment.KnightMaimings;
                            // A side-only champion starts with no realm index and may be given one
                            // after all realms are built.
                            int? ownIndex = regiment.FromSideOnly ? null : realmIndex;
                            Ck3Character champion = new(name, prowess, knightFemale, knightNickname, knightOf, knightHonorific, landed, knightHandle, house, dynasty, nameOrder, prefix, martial, woundRank, maimings,
                                ownIndex, false, Age: regiment.KnightAge, Traits: regiment.KnightTraits, Sheet: regiment.KnightSheet,
                                CultureKey: regiment.KnightCultureKey, Religion: knightWords?.ReligionOf(regiment.KnightRite));
                            champions.Add(champion);
                            if (regiment.FromSideOnly && PackedHandle.IsPresent(regiment.KnightHandle)
                                && side.RealmTitleByCharacter.TryGetValue(regiment.KnightHandle, out string? realmTitle))
                            {
                                // The champion was just added, so Count - 1 is its position in the
                                // list.
                                championRealms.Add((champions.Count - 1, realmTitle));
                            }
                            if (PackedHandle.IsPresent(regiment.KnightHandle))
                            {
                                // The first regiment to claim a handle stays in the index. Any
                                // later claim only sets collided.
                                if (championsByHandle.TryGetValue(regiment.KnightHandle, out LiveRegiment? earlier))
                                {
                                    collided = true;
                                    warnings.Add($"side {s + 1}: two champion entries (regiments {earlier.Handle} and {regiment.Handle}) claim CK3 " +
                                        $"character handle {regiment.KnightHandle}; refusing " + "rather than selecting one");
                                }
                                else
                                {
                                    championsByHandle.Add(regiment.KnightHandle, regiment);
                                }
                            }

                            List<string> incomplete = new();
                            if (regiment.KnightName == null)
                            { incomplete.Add("no readable name"); }
                            // The pattern fails for null, which counts as unreadable; otherwise
                            // read holds the value.
                            if (regiment.KnightProwess is not { } read)
                            { incomplete.Add("prowess could not be read"); }
                            else if (read == 0 && regiment.KnightName != null)
                            {
                                // Not a failure — the reader does read it — but the one value anything
                                // downstream would be tempted to mistake for "unknown".
                                commanderNotes.Add($"side {s + 1}: {champion.Styled} (CK3 handle {regiment.KnightHandle}) reads prowess 0 — the weakest " +
                                    "possible fighter. He is staged; check his character sheet if CK3 shows him anything else");
                            }
                            if (incomplete.Count > 0)
                            {
                                // Describes the champion by styled name, else by handle, else by
                                // regiment handle, depending on what was read.
                                string who = regiment.KnightName != null ? $"{champion.Styled} (CK3 handle {regiment.KnightHandle})"
                                    : PackedHandle.IsPresent(regiment.KnightHandle)
                                        ? $"champion at CK3 handle {regiment.KnightHandle}"
                                        : $"champion in regiment {regiment.Handle}, with no CK3 " + "handle either";
                                // Collected per side and added to warnings after the side's type
                                // warning.
                                championNotes.Add($"side {s + 1}: {who} — {string.Join(", ", incomplete)}");
                            }
                            // Champions never become regiments and never advance regimentIndex.
                            continue;
                        }

                        // Only levy regiments go on from here; every other kind is left out of the
                        // army and the index.
                        if (regiment.Kind != RegimentKind.Levy) continue;

                        string typeKey = regiment.TypeKey ?? "unknown";
                        // Falls back to Unknown both when no type definitions were passed and when
                        // the key is not among them.
                        Ck3UnitBaseType baseType = types?.BaseTypeOf(typeKey) ?? Ck3UnitBaseType.Unknown;
                        // Regiments with no men are not reported even when their type can't be
                        // resolved.
                        if (baseType == Ck3UnitBaseType.Unknown && regiment.Men > 0)
                        { unresolved.Add(typeKey); }
                        regimentIndex++;
                        // Within one side the key is unique by construction; the indexer would
                        // overwrite rather than throw if it were not.
                        regiments[(role, realmIndex, armyIndex, regimentIndex)] = regiment;
                        // The display name is filled only when the loaded names know the key;
                        // otherwise it stays null.
                        ck3Regiments.Add(new Ck3Regiment(typeKey, baseType, regiment.Men, regiment.MaxMen, typeKey,
                            unitNames is { } ctNames && ctNames.Knows(typeKey) ? ctNames.Display(typeKey) : null));
                    }
                    // Army size comes from the army's own levy and men-at-arms totals, not from
                    // summing regiments. The count covers levy regiments only.
                    ck3Armies.Add(new Ck3Army(army.Levies + army.MenAtArms, ck3Regiments.Count, ck3Regiments));
                }
                // Runs after the army loop; IsFielded also writes the notes for the commanders it
                // keeps.
                foreach (LiveArmy commanded in group.Where(IsFielded))
                {
                    commanders.Add(new Ck3Character(commanded.CommanderName, commanded.CommanderProwess,
                        commanded.CommanderFemale, commanded.CommanderNickname, commanded.CommanderOf, commanded.CommanderHonorific,
                        commanded.CommanderLanded, commanded.CommanderHandle == -1 ? null : commanded.CommanderHandle,
                        commanded.CommanderHouse, commanded.CommanderDynasty, NameOrderOf(commanded.CommanderCultureKey),
                        NicknameIsPrefix(commanded.CommanderNicknameKey), commanded.CommanderMartial, commanded.CommanderWoundRank,
                        commanded.CommanderMaimings, realmIndex, CommandsTheSide: commanded.LeadsTheSide,
                        Age: commanded.CommanderAge, Traits: commanded.CommanderTraits, Sheet: commanded.CommanderSheet,
                        CultureKey: commanded.CommanderCultureKey, Religion: knightWords?.ReligionOf(commanded.CommanderRite), DynastyNameKey: commanded.CommanderDynastyNameKey));
                }
                realmLevies[(role, realmIndex)] = realmLiveLevies;

                // The group's first army stands for the realm's owner, culture and arms.
                LiveArmy first = group.First();
                LiveSideIdentity? identity = LiveSideRuler.IdentityFor(side, first);
                // A commander's culture is used only for ownerless groups, where no owner can
                // supply one.
                string? commanderCulture = first.OwnerHandle == -1
                    ? first.CommanderCultureKey : null;
                // Knight culture comes from the army, then the side ruler's identity, then the
                // commander of an ownerless army.
                string? knightCulture = first.CultureKey ?? identity?.CultureKey ?? commanderCulture;
                string? cultureName = first.CultureName ?? identity?.CultureName ?? overridden ?? commanderCulture;
                // Warns only for an ownerless group left with no culture while the side itself has
                // one.
                if (first.OwnerHandle == -1 && string.IsNullOrWhiteSpace(cultureName) && string.IsNullOrWhiteSpace(commanderCulture)
                    && !string.IsNullOrWhiteSpace(unitCulture))
                {
                    warnings.Add($"side {s + 1}: army {first.Handle} has no owner, no commander " +
                        "and no culture, so nothing says whose men these are");
                }
                SideRealmName? title = TitleOfRealm(side, group);
                IReadOnlyList<Ck3LevySource>? levySources = LevySourcesOf(realmLiveLevies, side.LevyLords);
                // Counted from the armies' own tallies, separate from the untraced men
                // LevySourcesOf folds into its list.
                int untraced = group.Sum(a => a.LevySourcesUntraced);
                string label = title?.Name ?? $"realm {realmIndex}";
                if (levySources != null)
                {
                    notes.Add($"side {s + 1}: {label}'s levies were raised by " +
                        string.Join(", ", levySources.Select(src => $"{src.Realm?.Name ?? "its own lands"} {src.Men:N0}")));
                }
                if (untraced > 0)
                {
                    notes.Add($"side {s + 1}: {untraced} of {label}'s levy source(s) could not " +
                        "be followed to a lord, and fly the realm's arms");
                }
                string? owningRite = knightWords?.ReligionOf(first.OwnerRite);
                // The word is looked up by owner government, culture (owner's, else the knight
                // culture) and faith, and may be null.
                RequestKnightWord? heardWord = knightWords?.Of(first.OwnerGovernment, first.OwnerCultureKey ?? knightCulture, owningRite);
                if (heardWord is not null)
                { notes.Add($"side {s + 1}: {label} calls its knights {heardWord.Many} " + $"(government {first.OwnerGovernment ?? "unread"}, culture {first.OwnerCultureKey ?? knightCulture ?? "unread"}, faith {FaithWords(first.OwnerRite, owningRite)})"); }
                // The realm name falls back from owner to side identity to, for ownerless armies,
                // the commander, and finally to the owner handle. Arms and lowborn are set only
                // when no title was found. The side's own values are used only when the side has a
                // single army.
                realms.Add(new Ck3Realm(first.OwnerName ?? identity?.Name ?? (first.OwnerHandle == -1 ? first.CommanderName : null) ?? $"character {first.OwnerHandle}",
                    first.OwnerHandle != -1 ? first.CultureName ?? unitCulture ?? "unknown" : cultureName ?? "unknown",
                    knightCulture,
                    "unknown",
                    null,
                    heritages?.HeritageOf(knightCulture),
                    ck3Armies,
                    knightCulture,
                    first.OwnerOf,
                    first.OwnerHonorific,
                    first.OwnerNickname ?? identity?.Nickname,
                    first.OwnerHouse ?? identity?.House,
                    first.OwnerDynasty ?? identity?.Dynasty,
                    NameOrderOf(first.OwnerCultureKey ?? knightCulture),
                    NicknameIsPrefix(first.OwnerNicknameKey ?? identity?.NicknameKey),
                    title,
                    group.Key.headless ? null : group.Key.handle,
                    levySources,
                    null,
                    first.OwnerGovernment,
                    heardWord,
                    title is null ? first.ArmsKey ?? (side.Armies.Count == 1 ? side.ArmsKey : null) : null,
                    title is null ? first.Lowborn ?? (side.Armies.Count == 1 ? side.Lowborn : null) : null,
                    null)
                { RulerDynastyNameKey = group.Key.headless ? null : first.OwnerDynastyNameKey });
            }
            // Side-only champions whose title key matches a built realm get that realm's index.
            // Unmatched ones keep a null index.
            foreach ((int index, string titleKey) in championRealms)
            {
                int realm = realms.FindIndex(r => string.Equals(r.RealmName?.TitleKey, titleKey, StringComparison.Ordinal));
                if (realm >= 0)
                { champions[index] = champions[index] with { RealmIndex = realm }; }
            }

            if (unresolved.Count > 0)
            {
                warnings.Add($"side {s + 1}: {unresolved.Count} men-at-arms type(s) could not be " +
                    $"resolved to a base type: {string.Join(", ", unresolved)}" +
                    (types == null ? " (CK3's men-at-arms definitions were not loaded)" : string.Empty));
            }
            warnings.AddRange(championNotes);
            notes.AddRange(commanderNotes);

            // Per-army classification counters, summed over the whole side and reported as one
            // note or warning each.
            int guessed = side.Armies.Sum(a => a.RegimentsGuessed);
            int reclassified = side.Armies.Sum(a => a.RegimentsReclassified);
            int unclassified = side.Armies.Sum(a => a.RegimentsUnclassifiable);
            if (guessed > 0)
            {
                notes.Add($"side {s + 1}: {guessed} regiment(s) are not in either of CK3's own " +
                    "entry vectors, so their levy/men-at-arms split was read off each regiment's own type object (CArmyRegiment+0x018 is a CMenAtArmsType or the null object) rather than the combat's vectors");
            }
            if (reclassified > 0)
            {
                notes.Add($"side {s + 1}: {reclassified} regiment(s) went to CK3's own entry " +
                    "vectors AGAINST what their type object says, and the vectors were taken (the two readings should agree; say so if they keep not)");
            }
            if (unclassified > 0)
            {
                warnings.Add($"side {s + 1}: {unclassified} regiment(s) could not be classified: " +
                    "CK3's RTTI names no CMenAtArmsType for this reader, so every one of them would take the field as a levy");
            }
            // Flags armies whose cached owner is present but differs from the linked owner used
            // for grouping above.
            List<LiveArmy> reownedArmies = side.Armies.Where(a => PackedHandle.IsPresent(a.CachedOwnerHandle) && a.CachedOwnerHandle != a.OwnerHandle).ToList();
            if (reownedArmies.Count > 0)
            {
                notes.Add($"side {s + 1}: {reownedArmies.Count} army/armies read a different " +
                    "owner from CK3's army_owner link than from the CArmy+0x0F8 cache, and the link was taken: " +
                    string.Join(", ", reownedArmies.Select(a => $"army {a.Handle} link {a.OwnerHandle} cache {a.CachedOwnerHandle}")));
            }

            // The side's current strength is rounded to whole men; its size is the sum of its
            // realms' sizes.
            sides.Add(new Ck3Side(role, (int)Math.Round(side.CurrentTotal), realms.Sum(r => r.Size),
                commanders, champions, realms,
                side.RealmName?.Display, side.RealmName?.CultureKey, side.ArmsKey, null, side.Lowborn));
        }

        string open = "battle-dump/live";
        // Both indexes exist because the loop ran exactly twice after the two-sides check.
        Ck3Side attackers = sides[0];
        Ck3Side defenders = sides[1];
        // The player's handle is passed only when it is present.
        Ck3Battle b = new(open, attackers, defenders, null, player?.Name, player is { } p && PackedHandle.IsPresent(p.Handle) ? p.Handle : null);
        // On a collision the built battle is discarded and no index is returned, so nothing
        // downstream picks one of the claims.
        if (collided)
        { return new AdaptResult(null, warnings, null, notes); }
        return new AdaptResult(b, warnings, new BattleIndex(regiments, realmLevies, championsByHandle), notes);

        // Without heritage data, or for a culture it doesn't know, names use the default order.
        Ck3NameOrder NameOrderOf(string? cultureKey) => heritages?.NameOrderOf(cultureKey) ?? Ck3NameOrder.Default;

        // Without nickname data every nickname is treated as following the name.
        bool NicknameIsPrefix(string? nicknameKey) => nicknames?.IsPrefix(nicknameKey) ?? false;

        // Whether a commander is fielded is decided by ArmyCommanders.Fields. Notes are written
        // only for the two kept cases worth explaining.
        bool IsFielded(LiveArmy army)
        {
            bool named = PackedHandle.IsPresent(army.CommanderHandle) && army.CommanderName != null;
            bool isYou = player is { } you && PackedHandle.IsPresent(you.Handle) && army.CommanderHandle == you.Handle;
            if (!ArmyCommanders.Fields(named, army.Unnamed, isYou, army.LeadsTheSide))
            { return false; }
            string armyName = army.CustomName != null ? $"\"{army.CustomName}\"" : "a named army";
            if (!army.Unnamed && !isYou && army.LeadsTheSide)
            { notes.Add($"{army.CommanderName} leads {armyName} and is who CK3 has commanding the side — fielded."); }
            if (!army.Unnamed && isYou)
            { notes.Add($"{army.CommanderName} is you, and CK3 has you commanding {armyName} — the kind whose commander we normally leave at home. You are fielded anyway."); }
            return true;
        }
    }

    internal static string FaithWords(LiveRite? rite, string? religion)
    {
        // Quotes the name and shows the tag bare. Tag t with name n and religion r gives t ("n")
        // of r; without a religion it gives t ("n"), religion unknown.
        if (rite is null) { return "unread"; }
        string reading = rite.Tag is null ? $"\"{rite.Name}\"" : rite.Name is null ? rite.Tag : $"{rite.Tag} (\"{rite.Name}\")";
        return religion is null ? $"{reading}, religion unknown" : $"{reading} of {religion}";
    }

    /// <summary>Which realms raised a side's levies, and how many of them.</summary>
    public static IReadOnlyList<Ck3LevySource>? LevySourcesOf(
        IReadOnlyList<LiveRegiment> levies, IReadOnlyDictionary<int, LiveRealmName> lords)
    {
        // Men that can't be credited to a named realm; they become one leading entry with no
        // realm.
        int untraced = 0;
        Dictionary<string, (SideRealmName Realm, int Men, string CultureKey)> byRealm = new(StringComparer.Ordinal);
        foreach (LiveRegiment levy in levies)
        {
            // A levy whose masters were never resolved counts its whole strength as untraced;
            // negative counts are clamped to 0.
            if (!levy.MastersResolved) { untraced += Math.Max(0, levy.Men); continue; }
            foreach (LiveMaster master in levy.Masters)
            {
                int men = Math.Max(0, master.Men);
                // A master counts toward a realm only when its lord has a present handle, a known
                // realm and a non-blank title key.
                if (PackedHandle.IsPresent(master.Lord) && lords.TryGetValue(master.Lord, out LiveRealmName? realm)
                    && !string.IsNullOrWhiteSpace(realm.Display.TitleKey))
                {
                    string key = realm.Display.TitleKey!;
                    // Sums men per title key, keeping the realm display and culture from the first
                    // master seen.
                    byRealm[key] = byRealm.TryGetValue(key, out var e) ? (e.Realm, e.Men + men, e.CultureKey) : (realm.Display, men, realm.CultureKey);
                }
                else
                {
                    untraced += men;
                }
            }
        }

        // Realms with no men are dropped. The rest are ordered by men descending, then by title
        // key: A 300, B 500, C 300 orders as B, A, C.
        List<Ck3LevySource> named = byRealm.Values.Where(v => v.Men > 0)
            .OrderByDescending(v => v.Men).ThenBy(v => v.Realm.TitleKey, StringComparer.Ordinal)
            .Select(v => new Ck3LevySource(v.Realm, v.Men, v.CultureKey)).ToList();
        // Null when no named realm raised anything, even if some men were untraced.
        if (named.Count == 0) { return null; }
        // Untraced men, when any, lead the list as an entry with a null realm.
        return untraced <= 0 ? named : new[] { new Ck3LevySource(null, untraced, null) }.Concat(named).ToList();
    }

    /// <summary>
    /// A group's own realm: the first realm CK3 names for one of its owners or commanders; none
    /// for a group made of nothing but a champion with no army or regiment behind him; otherwise
    /// the side's own realm.
    /// </summary>
    private static SideRealmName? TitleOfRealm(LiveSide side, IEnumerable<LiveArmy> armies)
    {
        // Materialized once because the group is enumerated several times below.
        IReadOnlyList<LiveArmy> group = armies as IReadOnlyList<LiveArmy> ?? armies.ToList();
        // Owners are tried before commanders, and only armies with a commander offer one. The
        // first leader with a known realm wins.
        foreach (int leader in group.Select(a => a.OwnerHandle).Concat(group.Where(a => a.HasCommander).Select(a => a.CommanderHandle)))
        {
            if (PackedHandle.IsPresent(leader) && side.LeaderRealms.TryGetValue(leader, out LiveRealmName? realm))
            { return realm.Display; }
        }

        // Matches a group made only of champion placeholders, where every army and its single
        // regiment have address 0.
        if (group.All(a => a.Address == 0 && a.Regiments.Count == 1
            && a.Regiments[0].Address == 0 && a.Regiments[0].Kind == RegimentKind.Champion))
        { return null; }
        // Otherwise the realm falls back to the side's own, which may itself be null.
        return side.RealmName?.Display;
    }
}
