using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Ck3;

/// <summary>The reader's people: a character's faith and sheet, and contests read as battles.</summary>
public sealed partial class BattleReader
{
    private const double FixedPointScale = 100_000.0;

    /// <summary>A character's faith: its key and the name the game shows; null when the build has no rites or it does not read.</summary>
    private LiveRite? RiteOf(int character)
    {
        if (!_layout.HasRites || PackedHandle.IsAbsent(character)) return null;
        if (_riteCache.TryGetValue(character, out var cached)) return cached;
        LiveRite? rite = null;
        if (AddressOfCharacter(character) is { } address
            && _process.ReadInt32(address + _layout.CharacterRite) is { } riteHandle && PackedHandle.IsPresent(riteHandle)
            && ResolveNewest(_databases.Find("CRite"), "CRite", _layout.RiteId, riteHandle) is { } riteAddress
            && _process.ReadInt64(riteAddress + _layout.RiteTemplate) is { } template && IsPointer(template))
        {
            var tag = ReadString(template + _layout.TemplateTag);
            // The name counts only once the game has set it.
            var name = _process.ReadByte(template + _layout.TemplateNameSet) is { } set && set != 0
                ? ReadString(template + _layout.TemplateName) : null;
            if (tag is not null || name is not null) rite = new LiveRite(tag!, name!);
        }
        _riteCache[character] = rite;
        return rite;
    }

    /// <summary>A character's skills, dread, gold, prestige, piety and faith; null when the character does not resolve.</summary>
    private RequestCharacterSheet? ReadSheet(int character)
    {
        if (AddressOfCharacter(character) is not { } address) return null;
        int? Skill(int at) => _process.ReadInt32(address + at);
        int? Fixed(long? value) => value is { } v ? (int)Math.Round(v / FixedPointScale) : null;
        long? alive = _process.ReadInt64(address + _layout.CharacterAliveData) is { } a && IsPointer(a) ? a : null;
        long? realm = _process.ReadInt64(address + _layout.CharacterRealm) is { } r && IsPointer(r) ? r : null;
        return new RequestCharacterSheet(
            Skill(_layout.CharacterDiplomacy), Skill(_layout.CharacterMartial), Skill(_layout.CharacterStewardship),
            Skill(_layout.CharacterIntrigue), Skill(_layout.CharacterLearning),
            realm is { } held ? Fixed(_process.ReadInt64(held + _layout.RealmDread)) : null,
            alive is { } g ? Fixed(_process.ReadInt64(g + _layout.AliveGold)) : null,
            alive is { } p ? Fixed(_process.ReadInt64(p + _layout.AlivePrestige)) : null,
            alive is { } f ? Fixed(_process.ReadInt64(f + _layout.AlivePiety)) : null,
            RiteOf(character)?.Name!);
    }

    /// <summary>The army the side's commander commands is the one that leads the side.</summary>
    private static LiveArmy AbsorbSeatPool(LiveArmy army, int commander) =>
        army.CommanderHandle == commander ? army with { LeadsTheSide = true } : army;

    /// <summary>
    /// One contestant as a side of his own: a shell army holding him as its one champion, named by
    /// him. Null with the reason when he does not read.
    /// </summary>
    private LiveSide? ContestantSide(int fighter, int index, int id, string who, out string problem)
    {
        if (PackedHandle.IsAbsent(fighter)) { problem = $"{who} is not named"; return null; }
        var read = ReadCharacterFull(fighter);
        if (read.Name is null) { problem = $"{who} (character {fighter}) did not read"; return null; }
        var regiment = new LiveRegiment(-1, 0L, RegimentKind.Champion, 1, 1, null, null, fighter, read.Name, read.Prowess,
            read.Female, read.Nickname, read.Of, 0L, read.Honorific, read.Landed, null, read.House, read.Dynasty,
            read.NicknameKey, read.CultureKey, read.WoundRank, read.Maimings, false, read.Age > 0 ? read.Age : null,
            read.Traits, read.Martial, false, ReadSheet(fighter), RiteOf(fighter));
        var armies = new[] { new LiveArmy(-1, 0L, new[] { regiment }) };
        problem = string.Empty;
        return new LiveSide(index, id, 0L, 1, 0, 1, 0, armies, 1, ReadSideIdentity(fighter), ReadRealmName(fighter, armies),
            LeaderRealms(armies), RealmTitlesOfChampions(armies), LevyLords(armies));
    }

    /// <summary>Two contestants, the first on side 0 and the second on side 1, as a battle at the province.</summary>
    private LiveBattle? TwoFightersAsBattle(int instance, int first, int second, int? province,
        string firstWho, string secondWho, out string problem)
    {
        if (ContestantSide(first, 0, instance, firstWho, out problem) is not { } one
            || ContestantSide(second, 1, instance, secondWho, out problem) is not { } other)
            return null;
        return new LiveBattle(instance, 0L, 1, -1, new[] { one, other }, province);
    }

    /// <summary>
    /// The contestants' own sides made one side at the index; the player's side index is set when
    /// you are among them.
    /// </summary>
    private LiveSide? ContestantsSide(IReadOnlyList<LiveSide> members, int index, ref int playerSide, out string problem)
    {
        var armies = members.SelectMany(m => m.Armies).ToList();
        if (armies.Count == 0) { problem = "the contestants brought nobody"; return null; }
        if (ReadPlayer(out _) is { } you && members.Any(m => m.Identity?.Handle == you.Handle))
        {
            if (playerSide >= 0 && playerSide != index) { problem = "CK3 has you on both sides of the contest"; return null; }
            playerSide = index;
        }
        var leader = members[0];
        problem = string.Empty;
        return new LiveSide(index, leader.Id, 0L, members.Sum(m => m.CurrentTotal), members.Sum(m => m.CurrentLevy),
            members.Sum(m => m.StartingTotal), members.Sum(m => m.StartingLevy), armies, armies.Count, leader.Identity,
            leader.RealmName, LeaderRealms(armies), RealmTitlesOfChampions(armies), LevyLords(armies));
    }

    /// <summary>The archery contest CK3 holds for you, read from its pending archery event.</summary>
    public Ck3TournamentArcheryReading ReadArchery(Ck3ReadRecorder? recorder = null, Ck3PendingEventsReading? pending = null)
    {
        if (Ck3Duel.For(_layout.Tables, out var why) is not { } route)
            return new Ck3TournamentArcheryReading(null!, why);
        // Only the archery's own event is read in full when the caller passed no events.
        pending ??= ReadPendingEvents(recorder, key => key == Ck3TournamentArcheries.PivotalEvent);
        if (Ck3TournamentArcheries.FindEvent(pending, out why) is null)
            return new Ck3TournamentArcheryReading(null!, why);
        var resolve = ResolveCharacter;
        return Ck3TournamentArcheries.Read(recorder ?? (ICk3Memory)_process, _layout, route, pending, ReadActivityView(recorder),
            recorder?.Remember(resolve) ?? resolve, x => ReadCharacterFull(x).Name);
    }

    /// <summary>The archery as a battle: you alone on side 0 and every other qualified entrant on side 1.</summary>
    public LiveBattle? ArcheryAsBattle(Ck3TournamentArchery archery, out string problem)
    {
        if (archery is null) throw new ArgumentNullException(nameof(archery));
        int instance = archery.Event.Instance;
        if (ContestantSide(archery.You.Handle, 0, instance, "you (the archer)", out problem) is not { } you)
            return null;
        var others = new List<LiveSide>();
        foreach (var entrant in archery.Entrants.Where(e => e.Handle != archery.You.Handle))
        {
            if (ContestantSide(entrant.Handle, 1, instance, $"the archer {entrant.Name ?? entrant.Handle.ToString()}", out problem) is not { } side)
                return null;
            others.Add(side);
        }
        if (others.Count == 0) { problem = "CK3's archery has no other qualified entrant"; return null; }
        int playerSide = 0;
        if (ContestantsSide(others, 1, ref playerSide, out problem) is not { } field)
            return null;
        return new LiveBattle(instance, 0L, 1, -1, new[] { you, field }, archery.Venue);
    }

    /// <summary>CK3's archery result effect, located for the contest; no plan with the reason when it cannot be.</summary>
    public Ck3ArcheryEffectReading ReadArcheryEffect(Ck3TournamentArchery contest, Ck3ReadRecorder? recorder = null)
    {
        if (contest is null) throw new ArgumentNullException(nameof(contest));
        // Nothing is located without both routes; no build has an archery route charted yet.
        return new Ck3ArcheryEffectReading(null, Ck3ArcheryEffectRoute.For(_layout.Tables) is null || Ck3MeleeNativeRoute.For(_layout.Tables) is null
            ? $"CK3 {_layout.Build}'s archery result effect is not in JalleDex's tables, so the podium cannot go back to it"
            : $"CK3 {_layout.Build}'s archery result effect could not be located");
    }

    /// <summary>The court grandeur of a character's court.</summary>
    public Ck3CourtGrandeurReading ReadCourtGrandeur(int character)
    {
        if (Ck3CourtGrandeur.For(_layout.Tables, out var why) is not { } route
            || Ck3CourtGrandeur.ReadStatics(_process, route, out why) is not { } statics)
            return new Ck3CourtGrandeurReading(Ck3CourtGrandeurStatus.Unreadable, why);
        if (AddressOfCharacter(character) is not { } address)
            return new Ck3CourtGrandeurReading(Ck3CourtGrandeurStatus.Unreadable, $"character {character} did not resolve");
        return Ck3CourtGrandeur.Read(_process, _layout, address, statics);
    }
}

/// <summary>CK3's archery result effect located for a contest, or why it was not.</summary>
public sealed record Ck3ArcheryEffectReading(Ck3ArcheryEffectPlan? Plan, string Why);
