using System.Text.Json;
using System.Text.Json.Serialization;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;
using JalleDex.Core.Writeback;

namespace JalleDex.Orchestration;

/// <summary>
/// One engagement as the chronicle keeps it: what was staged (kind, sides, place, date), and once it is
/// over, its result. Kept as JSON in the battles folder, one file a battle.
/// </summary>
public sealed record BattleStory(string BattleId, string Kind, string Title, DateTime StagedUtc, IReadOnlyList<StorySide> Sides)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public StoryResult? Result { get; init; }
    public StoryWar? War { get; set; }
    public string? Ck3BattleName { get; init; }
    public string? Place { get; init; }
    public string? Date { get; init; }
    public int? Year { get; init; }
    public string? Terrain { get; init; }
    public string? Weather { get; init; }
    public string? Field { get; init; }
    public string? Ground { get; init; }
    public StorySiege? Siege { get; init; }
    public int? JoustRound { get; init; }
    public string Language { get; init; } = "english";
    public IReadOnlyDictionary<string, StoryMember>? Roster { get; init; }
    public string? FieldGround { get; set; }
    public string? Region { get; set; }
    public string? County { get; set; }
    public string? Named { get; set; }
    public string? Country { get; set; }
    public int? Province { get; set; }
    public string? Book { get; set; }
    public StoryPlayer? Player { get; set; }
    public string? Ck3Build { get; set; }

    [JsonIgnore] public bool IsSiege => Kind == "siege";
    [JsonIgnore] public bool IsDuel => Kind is "duel" or "tournament bout";
    [JsonIgnore] public bool IsContest => Kind is "joust" or "archery" or "melee";
    [JsonIgnore] public bool IsTournament => Kind is "tournament bout" || IsContest;

    /// <summary>The side of yours, or Unknown when none is.</summary>
    [JsonIgnore]
    public SideRole YourSide => Sides.FirstOrDefault(side => side.IsYours)?.Role ?? SideRole.Unknown;

    /// <summary>Your own name, when you fought in it.</summary>
    [JsonIgnore]
    public string? You => Roster?.Values.FirstOrDefault(member => member.IsYou)?.Name;

    public string? DateInLanguage(string? language) => Date;

    public string? FieldInLanguage(string? language) => Field;

    public IReadOnlyList<string> Before(string? language = null) =>
        StoryNarration.Before(this, JalleDexLanguages.Resolve(language ?? Language));

    public IReadOnlyList<string> After(string? language = null) =>
        StoryNarration.After(this, JalleDexLanguages.Resolve(language ?? Language));

    public static string SiegeEnding(bool defended, bool concluded, bool besiegersWon, int? garrisonLeft, string? language = null) =>
        StoryNarration.SiegeEnding(defended, concluded, besiegersWon, garrisonLeft, JalleDexLanguages.Resolve(language));

    /// <summary>The story staged from a battle request alone.</summary>
    public static BattleStory Staged(BattleRequest request) =>
        Staged(request, request.Heading?.Where, null, null, null, null, request.Heading?.Date);

    /// <summary>The story of a request as it goes to the battle game.</summary>
    public static BattleStory Staged(BattleRequest request, string? place, int? year, string? groundProof,
        string? fieldProof, StorySiege? siege, string? date)
    {
        string kind = KindOf(request, siege);
        bool tournament = kind is "tournament bout" or "joust" or "archery" or "melee";
        var roster = new Dictionary<string, StoryMember>(StringComparer.Ordinal);
        foreach (var side in request.Sides)
            foreach (var hero in side.Heroes.Concat(request.Melee?.Teams.Where(team => team.Role == side.Role)
                         .SelectMany(team => team.Entrants) ?? []))
                roster.TryAdd(hero.Id, new StoryMember(hero.Name, side.Role, hero.Role != HeroRole.Commander, hero.IsPlayer == true));
        return new BattleStory(request.BattleId, kind, request.Heading?.Title ?? kind, DateTime.UtcNow,
            request.Sides.Select(side => SideOf(side, tournament)).ToList())
        {
            Place = place,
            Date = date,
            Year = year,
            Terrain = groundProof is null ? request.Scene?.Terrain : groundProof,
            Weather = request.Scene?.Atmosphere,
            Field = fieldProof,
            Siege = siege,
            JoustRound = JoustRoundOf(request),
            Language = request.PresentationLanguage(),
            Roster = roster,
            Book = request.Heading?.Book,
            Country = request.Heading?.Country,
        };
    }

    private static string KindOf(BattleRequest request, StorySiege? siege) =>
        request.Joust is not null ? "joust"
        : request.Archery is not null ? "archery"
        : request.Melee is not null ? "melee"
        : request.Duel is not null ? request.Engagement == EngagementKind.Duel ? "duel" : "tournament bout"
        : siege is not null || request.Scene?.BreachedWalls is not null ? "siege"
        : "battle";

    /// <summary>One side of a request as the story tells it.</summary>
    public static StorySide SideOf(RequestSide side, bool tournament)
    {
        var commander = side.Heroes.FirstOrDefault(hero => hero.CommandsTheSide == true) ?? side.Heroes.FirstOrDefault();
        var realms = new List<StoryRealm>();
        if (side.RealmName is { } realm)
            realms.Add(new StoryRealm(realm.Name, true) { Contestants = tournament ? side.Heroes.Select(hero => hero.Name).ToList() : null });
        int men = side.Formations.Sum(formation => formation.Count);
        return new StorySide(side.Role, side.IsPlayerSide, side.RealmName?.Name ?? commander?.Name ?? side.Culture, realms,
            commander?.Name, men, 0, 0, side.Heroes.Count(hero => hero.Role != HeroRole.Commander), men,
            CommanderIsYours: side.IsPlayerSide, CommanderIsYou: commander?.IsPlayer == true)
        {
            Contestants = tournament ? side.Heroes.Select(hero => hero.Name).ToList() : null,
        };
    }

    /// <summary>The joust's round, when the request is a joust.</summary>
    public static int? JoustRoundOf(BattleRequest request) => request.Joust?.Identity?.Round;

    /// <summary>The fought story: the result as it was written back.</summary>
    public BattleStory Fought(BattleResult result, WritebackPlan plan, IReadOnlyList<string> afterwards,
        IReadOnlyDictionary<int, StoryCaptive>? captives, StorySiegeAftermath? siegeAftermath)
    {
        SideRole yours = YourSide;
        string outcome = plan.Winner is not { } winner ? "unfinished"
            : winner == yours || yours == SideRole.Unknown && winner == SideRole.Attacker ? "victory" : "defeat";
        var losses = result.Sides.Select(side =>
        {
            int of = side.Troops.Sum(troop => troop.Deployed);
            int lost = side.Troops.Sum(troop => troop.Killed + troop.Wounded);
            return new StoryLoss(side.Role, side.Role == yours, lost, 0, lost, of,
                side.Troops.Select(troop => new StoryUnitLoss(troop.TroopId, troop.Killed)).ToList());
        }).ToList();
        var killers = result.Sides.SelectMany(side => side.Heroes.Where(hero => hero.Kills > 0)
                .Select(hero => new StoryKiller(hero.Name, hero.Kills!.Value,
                    Roster?.TryGetValue(hero.Id, out var member) == true && member.IsYou,
                    Roster?.TryGetValue(hero.Id, out var champion) == true && champion.IsChampion)))
            .OrderByDescending(killer => killer.Kills).Take(3).ToList();
        var fates = result.Sides.SelectMany(side => side.Heroes.Where(hero => hero.State != HeroState.Unharmed)
                .Select(hero => new StoryFate(hero.Name, side.Role == yours,
                    Roster?.TryGetValue(hero.Id, out var member) == true && member.IsYou,
                    $"{hero.Name}: {hero.State}", hero.State == HeroState.Slain)))
            .ToList();
        return this with
        {
            Result = new StoryResult(outcome, string.Empty, losses, killers, fates, [], afterwards)
            {
                SiegeAftermath = siegeAftermath,
                Speeches = result.Sides.SelectMany(side => (side.Speeches ?? []).Select(speech => new StorySpeech(side.Role, side.Role == yours, speech))).ToList(),
            },
        };
    }

    /// <summary>The duel's story once it was fought, won by <paramref name="winner"/>.</summary>
    public BattleStory Duelled(BattleResult result, SideRole winner, IReadOnlyList<string>? afterwards = null) =>
        this with
        {
            Result = new StoryResult(winner == YourSide ? "victory" : "defeat", string.Empty, [], [],
                result.Sides.SelectMany(side => side.Heroes.Where(hero => hero.State != HeroState.Unharmed)
                    .Select(hero => new StoryFate(hero.Name, side.Role == YourSide,
                        Roster?.TryGetValue(hero.Id, out var member) == true && member.IsYou,
                        $"{hero.Name}: {hero.State}", hero.State == HeroState.Slain))).ToList(),
                [], afterwards ?? []),
        };

    /// <summary>The story of a fight that came to nothing, with why.</summary>
    public BattleStory UnfinishedNarrated(StoryText why, IReadOnlyList<string>? afterwards = null) =>
        this with { Result = new StoryResult("unfinished", why.English, [], [], [], [], afterwards ?? []) { WhyText = why } };

    public BattleStory WithAfterwardsNarration(IReadOnlyList<StoryTextAtLine> narration) =>
        Result is null ? this : this with { Result = Result with { AfterwardsText = narration } };

    /// <summary>Writes the story into <paramref name="folder"/>; the file written, or null when it could not be.</summary>
    public string? Save(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, $"battle-story-{BattleId}.json");
            File.WriteAllText(file, JsonSerializer.Serialize(this, Json));
            return file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The story kept in a file, or null when it cannot be read.</summary>
    public static BattleStory? Load(string file)
    {
        try
        {
            return JsonSerializer.Deserialize<BattleStory>(File.ReadAllText(file), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
