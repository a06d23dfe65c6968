/*
 * Reads battles and wars out of the game's memory through _process, taking every field at an
 * offset given by _layout. Battle readers walk the CCombat databases and take army, regiment,
 * master and unit slot tables as snapshots or lazy views, then build each combat's two sides
 * through ReadCombat and ReadSide. War readers follow pointer arrays from a war or war side to
 * each record, and refuse the whole reading with a why message when any number is out of range.
 * Captivity and heir helpers follow chains from a character to its alive data and imprisoner, or
 * from a character to its realm and heir array. All of them share _process, _layout and the
 * located database lists.
 */
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Reads the campaign's live battles and wars out of a running Crusader Kings III.
///
/// One sweep of the game's own <c>CCombat</c> database for the battles, then snapshots of the
/// <c>CArmy</c>, <c>CArmyRegiment</c> and <c>CRegiment</c> databases so that every army's size,
/// strength and morale comes from a lookup rather than a separate read per number.
/// </summary>
public sealed partial class BattleReader
{
    /// <summary>
    /// True when the combat, army and army-regiment database lists each hold at least one entry;
    /// the CRegiment list is required only while Ck3Writer.MasterWritesEnabled is set.
    /// </summary>
    public bool DatabasesResolved =>
        _combatDbs.Count > 0 && _armyDbs.Count > 0 && _regimentDbs.Count > 0 &&
        (!Ck3Writer.MasterWritesEnabled || _cRegimentDbs.Count > 0);
    /// <summary>
    /// True as soon as any one of the three main database kinds was located more than once.
    /// </summary>
    public bool StaleDatabasesPresent =>
        _combatDbs.Count > 1 || _armyDbs.Count > 1 || _regimentDbs.Count > 1;

    /// <summary>
    /// What one side's <c>CWarSideCasualties</c> holds: its participants with their
    /// contributions and losses, and the side's own casualties and ticking score.
    ///
    /// Every number is checked at its own edge. One value out of range refuses the whole
    /// reading, because a count quietly wrong is exactly what the card cannot afford to show.
    /// </summary>
    private Ck3WarSideLedger? SideLedgerOf(long side, string which, out string why)
    {
        // The whole side record is read once, and every later side-level field is taken from this
        // buffer, including the casualty fields read after the participant loop.
        var bytes = _process.Read(side, _layout.WarSideSize);
        if (bytes is null) { why = "the " + which + " side did not read"; return null; }
        long array = BitConverter.ToInt64(bytes, _layout.ParticipantArray);
        int count = BitConverter.ToInt32(bytes, _layout.ParticipantCount);
        byte[]? pointers;
        // The count must be 1 to 4096, so the pointer read stays bounded; for example 3
        // participants read 24 bytes. Because of short-circuiting, pointers is assigned only after
        // the array and count checks pass.
        if (!IsPointer(array) || count <= 0 || count > 4096 ||
            (pointers = _process.Read(array, count * 8)) is null)
        {
            why = "the " + which + " side's participants did not read"; return null;
        }

        var participants = new List<Ck3WarParticipant>(count);
        for (int i = 0; i < count; i++)
        {
            // Each entry is an 8-byte pointer to its own participant record, which is read
            // separately at ParticipantSize.
            long address = BitConverter.ToInt64(pointers, i * 8);
            if (!IsPointer(address)
                || _process.Read(address, _layout.ParticipantSize) is not { } one)
            { why = $"the {which} side's participant {i} did not read"; return null; }
            int character = BitConverter.ToInt32(one, _layout.ParticipantCharacter);
            int contributionBattles = BitConverter.ToInt32(one, _layout.ParticipantContributionBattles);
            int contributionSieges = BitConverter.ToInt32(one, _layout.ParticipantContributionSieges);
            int contributionOccupation = BitConverter.ToInt32(one, _layout.ParticipantContributionOccupation);
            int participantLosses = BitConverter.ToInt32(one, _layout.ParticipantCasualties);
            // The character must be a present handle, and every contribution and loss must lie
            // between 0 and MostOfAnything; a single failure refuses the whole side, not just this
            // participant.
            if (!PackedHandle.IsPresent(character)
                || !Counts(contributionBattles) || !Counts(contributionSieges)
                || !Counts(contributionOccupation) || !Counts(participantLosses))
            {
                // The message carries the raw values, so a refused reading shows which field was
                // out of range.
                why = $"the {which} side's participant {i} is not one CK3 would keep " +
                      $"(character {character}, contribution {contributionBattles}/{contributionSieges}/" +
                      $"{contributionOccupation}, losses {participantLosses})";
                return null;
            }
            participants.Add(new Ck3WarParticipant(
                character, contributionBattles, contributionSieges, contributionOccupation,
                participantLosses));
        }

        int attrition = BitConverter.ToInt32(bytes, _layout.WarSideAttrition);
        int knights = BitConverter.ToInt32(bytes, _layout.WarSideKnightsLost);
        int commanders = BitConverter.ToInt32(bytes, _layout.WarSideCommandersLost);
        int sieges = BitConverter.ToInt32(bytes, _layout.WarSideSiegeDeaths);
        long ticking = BitConverter.ToInt64(bytes, _layout.WarSideTickingScore);
        // controlsAll must be 0 or 1 and becomes a bool. The ticking score may be negative but
        // must stay within one billion either way.
        byte controlsAll = bytes[_layout.WarSideControlsAll];
        if (!Counts(attrition) || !Counts(knights) || !Counts(commanders) || !Counts(sieges)
            || controlsAll > 1 || ticking < -1_000_000_000L || ticking > 1_000_000_000L)
        {
            why = $"the {which} side's casualties are not ones CK3 would keep (attrition " +
                  $"{attrition}, knights {knights}, commanders {commanders}, sieges {sieges}, " +
                  $"ticking {ticking}, holds all {controlsAll})";
            return null;
        }
        // Success is signalled by an empty why alongside a non-null ledger.
        why = "";
        return new Ck3WarSideLedger(participants, attrition, knights, commanders, sieges,
            ticking, controlsAll == 1);
    }

    /// <summary>
    /// Reads every battle result of a war with the same checks ReadWarResults applies, but without
    /// a start index and without the province lookup.
    /// </summary>
    private List<Ck3WarBattle>? BattlesOf(long war, out string why)
    {
        var battles = new List<Ck3WarBattle>();
        // The count is bounded by MostBattleResults before it sizes any read; a failed read, a
        // negative count or one above the bound all refuse the reading.
        int? count = _process.ReadInt32(war + _layout.WarBattleResultCount);
        if (count is null or < 0 or > MostBattleResults)
        { why = "the war's battle results' count read as " + (count?.ToString() ?? "nothing"); return null; }
        // With zero results, the array pointer is never read, so an empty war returns an empty
        // list rather than an error.
        if (count == 0) { why = ""; return battles; }
        // A failed pointer read becomes 0 and then goes through the same IsPointer check as a read
        // value.
        long array = _process.ReadInt64(war + _layout.WarBattleResultArray) ?? 0;
        byte[]? pointers;
        if (!IsPointer(array) || (pointers = _process.Read(array, count.Value * 8)) is null)
        { why = "the war's battle results did not read"; return null; }
        for (int i = 0; i < count; i++)
        {
            long address = BitConverter.ToInt64(pointers, i * 8);
            if (!IsPointer(address) || _process.Read(address, _layout.BattleResultSize) is not { } one)
            { why = $"the war's battle result {i} did not read"; return null; }
            byte attackerWon = one[_layout.BattleResultAttackerWon];
            int attackerMen = BitConverter.ToInt32(one, _layout.BattleResultAttackerMen);
            int attackerLosses = BitConverter.ToInt32(one, _layout.BattleResultAttackerCasualties);
            int defenderMen = BitConverter.ToInt32(one, _layout.BattleResultDefenderMen);
            int defenderLosses = BitConverter.ToInt32(one, _layout.BattleResultDefenderCasualties);
            long score = BitConverter.ToInt64(one, _layout.BattleResultWarScore);
            // Unlike the side's ticking score, a battle's war score must be non-negative, between
            // 0 and one billion.
            if (attackerWon > 1 || !Counts(attackerMen) || !Counts(attackerLosses)
                || !Counts(defenderMen) || !Counts(defenderLosses)
                || score < 0 || score > 1_000_000_000L)
            {
                why = $"the war's battle result {i} is not one CK3 would keep " +
                      $"(won {attackerWon}, {attackerMen} lost {attackerLosses} against " +
                      $"{defenderMen} lost {defenderLosses}, worth {score})";
                return null;
            }
            battles.Add(new Ck3WarBattle(attackerWon == 1, attackerMen, attackerLosses,
                defenderMen, defenderLosses, score));
        }
        why = "";
        return battles;
    }

    /// <summary>
    /// One war's battle results from the <paramref name="from"/>-th onwards. Null with
    /// <paramref name="why"/> saying why. Empty when the war holds no results past
    /// <paramref name="from"/>.
    /// </summary>
    public IReadOnlyList<Ck3WarResult>? ReadWarResults(int sideA, int sideB, int from,
        out string why)
    {
        // Refuses at once when no CWar database was located, since the war lookup below needs one.
        if (_warDbs.Count == 0) { why = "no CWar database was located"; return null; }
        if (PackedHandle.IsAbsent(sideA) || PackedHandle.IsAbsent(sideB))
        { why = "a side has no primary participant to look its war up from"; return null; }
        long war;
        // The war is found from the two sides' characters through WarBetween; finding no war is an
        // error, not an empty result.
        if (WarBetween(sideA, sideB) is { } found) war = found;
        else { why = $"no war between character {sideA} and character {sideB}"; return null; }
        int? counted = _process.ReadInt32(war + _layout.WarBattleResultCount);
        if (counted is null or < 0 or > MostBattleResults)
        { why = "the war's battle results' count read as " + (counted?.ToString() ?? "nothing");
            return null; }
        int count = counted.Value;
        var results = new List<Ck3WarResult>();
        // A negative start is treated as 0.
        from = Math.Max(0, from);
        // Nothing past the start leaves an empty, successful result: with 5 results, from 5 or
        // from 7 both return an empty list and an empty why.
        if (count <= from) { why = ""; return results; }
        long array = _process.ReadInt64(war + _layout.WarBattleResultArray) ?? 0;
        byte[]? pointers;
        // Only the tail of the pointer array is read. With 5 results and from 2, the read starts
        // at array + 16 and covers 3 pointers, or 24 bytes.
        if (!IsPointer(array)
            || (pointers = _process.Read(array + from * 8L, (count - from) * 8)) is null)
        { why = "the war's battle results did not read"; return null; }
        for (int i = 0; i < count - from; i++)
        {
            long address = BitConverter.ToInt64(pointers, i * 8);
            if (!IsPointer(address) || _process.Read(address, _layout.BattleResultSize) is not { } one)
            { why = $"the war's battle result {from + i} did not read"; return null; }
            byte attackerWon = one[_layout.BattleResultAttackerWon];
            int attackerMen = BitConverter.ToInt32(one, _layout.BattleResultAttackerMen);
            int attackerLosses = BitConverter.ToInt32(one, _layout.BattleResultAttackerCasualties);
            int defenderMen = BitConverter.ToInt32(one, _layout.BattleResultDefenderMen);
            int defenderLosses = BitConverter.ToInt32(one, _layout.BattleResultDefenderCasualties);
            long score = BitConverter.ToInt64(one, _layout.BattleResultWarScore);
            if (attackerWon > 1 || !Counts(attackerMen) || !Counts(attackerLosses)
                || !Counts(defenderMen) || !Counts(defenderLosses)
                || score < 0 || score > 1_000_000_000L)
            {
                why = $"the war's battle result {from + i} is not one CK3 would keep " +
                      $"(won {attackerWon}, {attackerMen} lost {attackerLosses} against " +
                      $"{defenderMen} lost {defenderLosses}, worth {score})";
                return null;
            }
            // The location is optional. A non-pointer location, a failed read or a province
            // outside 1 to MostBattleResults - 1 leaves the province null without refusing the
            // result.
            long location = BitConverter.ToInt64(one, _layout.BattleResultLocation);
            int? province = IsPointer(location) && _process.ReadInt32(location + _layout.LocationProvince)
                is { } readProvince && readProvince > 0 && readProvince < MostBattleResults
                ? readProvince
                : null;
            results.Add(new Ck3WarResult(province, attackerWon == 1,
                attackerMen, attackerLosses, defenderMen, defenderLosses, score));
        }
        why = "";
        return results;
    }

    /// <summary>
    /// A captured leader, or the first of a ruler's heirs (in the game's own order) held by one
    /// of the holders. Everything unreadable reads as uncaptured rather than captured: the card
    /// shown to a player must never claim a captivity the game is not recording.
    /// </summary>
    private Ck3WarCaptives CaptivesOf(int leader, IReadOnlyList<int> holders, int heirsScored)
    {
        // The holders are put in a set so that each jailer lookup is a membership test.
        var theirs = new HashSet<int>(holders);
        // The leader's own captivity is checked first; it reports captured with heir index -1.
        if (JailerOf(leader) is { } jailer && theirs.Contains(jailer))
            return new Ck3WarCaptives(true, -1);
        if (AddressOfCharacter(leader) is { } character
            && OrderedRealmHeirs(character) is var (array, count))
        {
            // At most heirsScored heirs are checked, in the game's order. With 5 heirs and
            // heirsScored 2, only indexes 0 and 1 are looked at, and heirsScored of 0 or less
            // checks none.
            for (int i = 0; i < Math.Min(count, heirsScored); i++)
            {
                // Heir entries are 4-byte handles. An unreadable or absent entry is skipped, and
                // the loop goes on to the next heir.
                if (_process.ReadInt32(array + i * 4L) is not { } heir
                    || !PackedHandle.IsPresent(heir))
                    continue;
                // Returns the index of the first heir held by a holder; the leader then counts as
                // uncaptured.
                if (JailerOf(heir) is { } heirJailer && theirs.Contains(heirJailer))
                    return new Ck3WarCaptives(false, i);
            }
        }
        // Reached when neither the leader nor any scored heir is held, or when the character or
        // its heir array cannot be reached.
        return new Ck3WarCaptives(false, -1);
    }

    /// <summary>
    /// A ruler's realm's heirs' array and its count, or null. The count bounds the reads that
    /// walk it.
    /// </summary>
    private (long Array, int Count)? OrderedRealmHeirs(long character)
    {
        // Follows the character to its realm pointer and then to the heir array pointer; any
        // failed read or non-pointer along the way gives null.
        if (_process.ReadInt64(character + _layout.CharacterRealm) is not { } realm
            || !IsPointer(realm)
            || _process.ReadInt64(realm + _layout.RealmHeirArray) is not { } array
            || !IsPointer(array))
            return null;
        // The count must be 1 to 4096. It bounds the 4-byte reads that callers make along the
        // array.
        if (_process.ReadInt32(realm + _layout.RealmHeirCount) is not { } count
            || count <= 0 || count > 4096)
            return null;
        return (array, count);
    }

    /// <summary>
    /// A ruler's primary heir: the first of the realm's ordered heirs, read only when the ruler
    /// holds the realm's primary title, and only when it is a present character other than the
    /// ruler. Null otherwise.
    /// </summary>
    public int? ReadPrimaryHeir(int ruler)
    {
        // Each condition must hold in turn: the layout can read primary titles, the ruler has an
        // address, an exact primary title exists, the ruler holds it, and the realm has a
        // non-empty heir array.
        if (!_layout.CanReadRealmPrimaryTitle
            || AddressOfCharacter(ruler) is not { } character
            || ExactPrimaryTitleOf(character, out var title) is null
            || !HoldsTitleAt(title, ruler)
            || OrderedRealmHeirs(character) is not var (array, count))
            return null;
        // Only the first heir is read. It is refused when it is the ruler, is not a present
        // handle, or has no character address.
        if (_process.ReadInt32(array) is not { } heir
            || heir == ruler || !PackedHandle.IsPresent(heir)
            || AddressOfCharacter(heir) is null)
            return null;
        return heir;
    }

    private int? JailerOf(int character)
    {
        // The path runs from the character's address to its alive data, then to the imprisoner
        // reference, then to the jailer handle; a break anywhere reads as no jailer.
        if (AddressOfCharacter(character) is not { } address)
            return null;
        if (_process.ReadInt64(address + _layout.CharacterAliveData) is not { } alive
            || !IsPointer(alive))
            return null;
        if (_process.ReadInt64(alive + _layout.AliveImprisoner) is not { } reference
            || !IsPointer(reference))
            return null;
        // A jailer handle that is not present reads as no jailer.
        return _process.ReadInt32(reference) is { } jailer
            && PackedHandle.IsPresent(jailer) ? jailer : null;
    }

    /// <summary>Counts that would mean something real.</summary>
    private static bool Counts(int value) => value is >= 0 and <= MostOfAnything;

    /// <summary>
    /// The participants of one of CK3's participant lists in the game's own order. Returns
    /// empty for an empty or unreadable array, or when the first entry does not read.
    /// </summary>
    private List<int> OrderedParticipants(long list)
    {
        // Unlike Participants, this keeps the game's order and duplicates, and a first entry that
        // fails to read discards the whole list.
        var found = new List<int>();
        if (_process.ReadInt64(list + _layout.ParticipantArray) is { } array && IsPointer(array)
            && _process.ReadInt32(list + _layout.ParticipantCount) is { } count
            && count is > 0 and <= 4096
            && _process.Read(array, count * 8) is { } pointers)
        {
            for (int i = 0; i < count; i++)
            {
                long entry = BitConverter.ToInt64(pointers, i * 8);
                if (IsPointer(entry) && _process.ReadInt32(entry + _layout.ParticipantCharacter)
                    is { } handle && PackedHandle.IsPresent(handle))
                {
                    found.Add(handle);
                    continue;
                }
                // Only a failure at index 0 empties the result; failures at later indexes are
                // skipped and the loop goes on.
                if (i is 0) return new List<int>();
            }
        }
        return found;
    }

    /// <summary>
    /// The participants of one of CK3's participant lists. Empty for a null, truncated or
    /// implausible array rather than a wrong answer; entries that do not read are skipped.
    /// </summary>
    private HashSet<int> Participants(long list)
    {
        // The set drops both order and duplicates; an unreadable array or a count outside 1 to
        // 4096 gives an empty set.
        var found = new HashSet<int>();
        if (_process.ReadInt64(list + _layout.ParticipantArray) is not { } array || !IsPointer(array)
            || _process.ReadInt32(list + _layout.ParticipantCount) is not { } count
            || count is <= 0 or > 4096
            || _process.Read(array, count * 8) is not { } pointers)
            return found;
        for (int i = 0; i < count; i++)
        {
            long entry = BitConverter.ToInt64(pointers, i * 8);
            if (IsPointer(entry) && _process.ReadInt32(entry + _layout.ParticipantCharacter) is { } handle
                && PackedHandle.IsPresent(handle))
                found.Add(handle);
        }
        return found;
    }

    /// <summary>The liege of a character's realm, or null when unknown.</summary>
    private int? LiegeOf(int character)
    {
        // After following character to realm, liege link and liege character, the liege's handle
        // must resolve back to the same address it was read from; any other address is refused.
        if (AddressOfCharacter(character) is not { } address
            || _process.ReadInt64(address + _layout.CharacterRealm) is not { } realm || !IsPointer(realm)
            || _process.ReadInt64(realm + _layout.RealmLiegeLink) is not { } link || !IsPointer(link)
            || _process.ReadInt64(link + _layout.LiegeLinkCharacter) is not { } liege || !IsPointer(liege)
            || _process.ReadInt32(liege + _layout.CharacterId) is not { } liegeHandle
            || AddressOfCharacter(liegeHandle) != liege)
            return null;
        return liegeHandle;
    }

    /// <summary>
    /// Every live battle, decoded. The slot tables are rebuilt from scratch on every call.
    /// </summary>
    public IReadOnlyList<LiveBattle> ReadBattles()
    {
        // The combats are walked fully, while the other tables are full snapshots taken once, so
        // each combat's armies and regiments are lookups within this call.
        var combats = _databases.Walk(_combatDbs, "CCombat", _layout.CombatId);
        var armies = _databases.Snapshot(_armyDbs, "CArmy");
        var regiments = _databases.Snapshot(_regimentDbs, "CArmyRegiment");
        // Without a located CRegiment database, masters is the empty table rather than a failed
        // read.
        var masters = _cRegimentDbs.Count > 0? _databases.Snapshot(_cRegimentDbs, "CRegiment") : SlotTable.Empty;
        var units = UnitSlots();

        var battles = new List<LiveBattle>();
        // Ordering by id keeps the list order stable from one call to the next.
        foreach (var (id, address) in combats.OrderBy(kv => kv.Key))
        {
            if (ReadCombat(id, address, armies, regiments, masters, units) is { } battle)
                battles.Add(battle);
        }
        return battles;
    }

    /// <summary>
    /// The battles one player is actually in, and how many battles are active in all.
    ///
    /// Each side's armies are reached first and only their owner/commander fields read before
    /// a whole battle is built. The army, regiment, master and unit tables are snapshotted once
    /// for the whole scan.
    /// </summary>
    public PlayerBattles ReadMyBattles(LivePlayer player)
    {
        // With no player, or a player whose handle is absent, no tables are snapshotted and the
        // scan only counts active battles.
        bool hasPlayer = player is not null && PackedHandle.IsPresent(player.Handle);
        var combats = _databases.Walk(_combatDbs, "CCombat", _layout.CombatId);
        var armies = hasPlayer ? _databases.Snapshot(_armyDbs, "CArmy") : SlotTable.Empty;
        var regiments = hasPlayer ? _databases.Snapshot(_regimentDbs, "CArmyRegiment") : SlotTable.Empty;
        var masters = hasPlayer && _cRegimentDbs.Count > 0 ? _databases.Snapshot(_cRegimentDbs, "CRegiment") : SlotTable.Empty;
        var units = hasPlayer ? UnitSlots() : SlotTable.Empty;

        var battles = new List<LiveBattle>();
        int active = 0;
        foreach (var (id, address) in combats.OrderBy(kv => kv.Key))
        {
            // An unreadable combat is skipped and is not counted as active.
            if (_process.Read(address, _layout.CombatSize) is not { } combat) continue;
            int state = BitConverter.ToInt32(combat, _layout.CombatState);
            // States 0 and 1 count as active, and they are counted for every readable combat
            // whether or not the player is in it.
            if (state is 0 or 1) active++;
            // The cheaper HasArmyOf check runs first; only a match builds the whole battle,
            // reusing the combat bytes already read.
            if (hasPlayer && HasArmyOf(combat, armies, units, player!.Handle)
                && ReadCombat(id, address, armies, regiments, masters, units, combat) is { } battle)
                battles.Add(battle);
        }

        return new PlayerBattles(battles, active);
    }

    /// <summary>
    /// The battle a window shows, read from the same <c>CCombat</c> databases the battle card
    /// uses.
    /// </summary>
    public DisplayedBattleReading ReadDisplayedBattle(long window)
        => Ck3DisplayedBattle.Read(
            _process, _layout, window, _databases.Lazy(_combatDbs, "CCombat"), SlotTable.Empty);

    /// <summary>The siege a siege window shows, or null without a window.</summary>
    public int? ReadDisplayedSiege(long window)
        => window == 0 ? null : _process.ReadInt32(window + _layout.SiegeWindowSiege);

    /// <summary>The battle at a known battle address, with lazily read tables.</summary>
    public LiveBattle? ReadBattleAt(long address, LivePlayer? player)
    {
        // An address of 0 or an unreadable combat gives null. The tables are lazy views rather
        // than snapshots, since only one battle is read.
        if (address == 0 || _process.Read(address, _layout.CombatSize) is not { } combat) return null;
        bool hasPlayer = player is not null && PackedHandle.IsPresent(player.Handle);
        var armies = hasPlayer ? _databases.Lazy(_armyDbs, "CArmy") : SlotTable.Empty;
        var regiments = hasPlayer ? _databases.Lazy(_regimentDbs, "CArmyRegiment") : SlotTable.Empty;
        var masters = hasPlayer && _cRegimentDbs.Count > 0 ? _databases.Lazy(_cRegimentDbs, "CRegiment") : SlotTable.Empty;
        var units = hasPlayer ? LazyUnitSlots() : SlotTable.Empty;
        // The id comes from the combat's own bytes, because there is no database walk here to
        // supply it.
        int id = BitConverter.ToInt32(combat, _layout.CombatId);
        return ReadCombat(id, address, armies, regiments, masters, units, combat);
    }

    private bool HasArmyOf(byte[] combat, SlotTable armies, SlotTable units, int playerHandle)
    {
        // A side whose identity is the player counts only when none of its readable armies
        // has another present owner.
        bool observerOnlySeen = false;
        // A player army on either side returns true at once; the observer rule applies only after
        // both sides were seen without such a match.
        foreach (int sideOffset in new[] { _layout.CombatSide1, _layout.CombatSide2 })
        {
            // A negative SideIdentity offset, or one that would run past the buffer, disables the
            // identity match.
            bool identityMatch = _layout.SideIdentity >= 0 &&
                (sideOffset + _layout.SideIdentity + 4) <= combat.Length &&
                BitConverter.ToInt32(combat, sideOffset + _layout.SideIdentity) == playerHandle;
            bool realOwnerSeen = false;
            long array = BitConverter.ToInt64(combat, sideOffset + _layout.SideArmyArray);
            int count = BitConverter.ToInt32(combat, sideOffset + _layout.SideArmyCount);
            // Side army arrays hold 4-byte handles, not 8-byte pointers. The array must lie above
            // 0x10000 and the count must be 1 to 511, or the side is skipped.
            if (array <= 0x10000 || count is <= 0 or >= 512 || _process.Read(array, count * 4) is not { } pointers)
                continue;
            for (int army = 0; army < count; army++)
            {
                int handle = BitConverter.ToInt32(pointers, army * 4);
                // A handle can map to several addresses, and each one is tried until it passes the
                // checks.
                foreach (long address in armies.At(handle))
                {
                    // One read from the army's start up to the later of the commander and
                    // owner-unit fields covers every field used. The first 8 bytes must pass
                    // armies.Accepts and the ArmyId must match the handle, or the address is
                    // skipped.
                    if (_process.Read(address, Math.Max(_layout.ArmyCommander, _layout.ArmyOwnerUnit) + 4)
                            is not { } fields || !armies.Accepts(BitConverter.ToInt64(fields, 0))
                        || BitConverter.ToInt32(fields, _layout.ArmyId) != handle) continue;
                    if (BitConverter.ToInt32(fields, _layout.ArmyCommander) == playerHandle) return true;
                    int owner = OwnerOf(fields, units);
                    if (owner == playerHandle) return true;
                    // Any present owner other than the player marks the side as really owned,
                    // which cancels an identity-only match for that side.
                    if (PackedHandle.IsPresent(owner)) realOwnerSeen = true;
                }
            }
            // For example, a side whose identity is the player, but whose armies are all owned by
            // another present character, does not count.
            if (identityMatch && !realOwnerSeen) observerOnlySeen = true;
        }
        return observerOnlySeen;
    }

    /// <summary>
    /// The two sides of one battle record, each with every army that belongs to it, and the
    /// battle's state, winner and province.
    /// </summary>
    private LiveBattle? ReadCombat(
        int id, long address, SlotTable armies, SlotTable regiments,
        SlotTable masters, SlotTable units, byte[]? already = null)
    {
        // A buffer already read by the caller is reused, so the combat is read only once per scan.
        var combat = already ?? _process.Read(address, _layout.CombatSize);
        if (combat is null) return null;

        var sides = new List<LiveSide>();
        // Side indexes 0 and 1 follow the order of these offsets.
        var offsets = new[] { _layout.CombatSide1, _layout.CombatSide2 };
        for (int i = 0; i < offsets.Length; i++)
            sides.Add(ReadSide(combat, address, offsets[i], i, armies, regiments, masters, units));

        return new LiveBattle(
            id,
            address,
            BitConverter.ToInt32(combat, _layout.CombatState),
            BitConverter.ToInt32(combat, _layout.CombatWinner),
            sides,
            ReadProvince(combat),
            LandednessNote,
            null);
    }

    /// <summary>
    /// Passes along any reason the held-titles list is incomplete; it is null when no such list
    /// exists.
    /// </summary>
    private string? LandednessNote => _heldTitles?.WhyListIncomplete;

    private int? ReadProvince(byte[] combat)
    {
        long location = BitConverter.ToInt64(combat, _layout.CombatLocation);
        // A location below 0x10000 is treated as none.
        if (location < 0x10000) return null;
        int? province = _process.ReadInt32(location + _layout.LocationProvince);
        // The province must be above 0 and below the MostBattleResults bound, or it reads as none.
        return province is > 0 and < MostBattleResults ? province : null;
    }

    private LiveSide ReadSide(byte[] combat, long combatAddress, int sideOffset, int index,
        SlotTable armies, SlotTable regiments, SlotTable masters, SlotTable units)
    {
        long array = BitConverter.ToInt64(combat, sideOffset + _layout.SideArmyArray);
        int count = BitConverter.ToInt32(combat, sideOffset + _layout.SideArmyCount);
        int siegeLord = BitConverter.ToInt32(combat, sideOffset + _layout.SideIdentity);
        // The regiment split is read from the side's address inside the live combat, not from the
        // copied buffer.
        var regimentSplit = Ck3CombatEntry.SideRegimentSplit.Of(_process, _layout, combatAddress + sideOffset);

        var members = new List<LiveArmy>();
        if (array > 0x10000 && count is > 0 and < 512
            && _process.Read(array, count * 4) is { } pointers)
        {
            for (int i = 0; i < count; i++)
            {
                int handle = BitConverter.ToInt32(pointers, i * 4);
                // The first address whose ReadArmy succeeds is kept and the rest are skipped; if
                // none succeeds, that handle adds no army.
                foreach (long address in armies.At(handle))
                {
                    if (ReadArmy(handle, address, armies, regiments, masters, units, regimentSplit)
                        is { } army)
                    { members.Add(army); break; }
                }
            }
        }
        // Champions are merged into the members before the commander step below.
        members = WithSideChampions(combat, sideOffset, members, regiments).ToList();
        int commander = BitConverter.ToInt32(combat, sideOffset + _layout.SideCommander);
        // With a present commander, each army goes through AbsorbSeatPool with that commander.
        if (PackedHandle.IsPresent(commander))
            members = members.Select(army => AbsorbSeatPool(army, commander)).ToList();

        // The raw army count from the record is passed along even when fewer armies decoded, so
        // the two can differ.
        return new LiveSide(
            index,
            BitConverter.ToInt32(combat, sideOffset + _layout.SideId),
            combatAddress + sideOffset,
            Read(_layout.SideCurrentTotal), Read(_layout.SideCurrentLevy),
            Read(_layout.SideStartingTotal), Read(_layout.SideStartingLevy),
            members, count,
            ReadSideIdentity(siegeLord),
            ReadRealmName(siegeLord, members),
            LeaderRealms(members),
            RealmTitlesOfChampions(members),
            LevyLords(members));

        // Reads one 32-bit field of this side out of the copied combat buffer, at the side's
        // offset plus the field's offset.
        int Read(int offset) => BitConverter.ToInt32(combat, sideOffset + offset);
    }
}
