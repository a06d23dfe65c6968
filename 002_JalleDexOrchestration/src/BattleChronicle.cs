using System.Collections.Concurrent;
using JalleDex.Core;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// <summary>
/// Reads the resolved battle stories kept in a folder into chronicle entries, newest first. Where an older
/// story lacks something, it is filled in from the battle request kept beside it. Also totals the entries.
/// </summary>
public static class BattleChronicle
{
    /// <summary>The snip images an entry may have, in order of preference: a JPEG first, then the older PNG.</summary>
    private static readonly string[] SnipExtensions = { ".jpg", ".png" };

    /// <summary>
    /// The battle requests already read, keyed by their full path and tied to a hash of the bytes read, so an
    /// unchanged request is parsed only once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Hash, BattleRequest Request)> Archived = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every resolved story in the folder (a victory or a defeat), newest first, as read by
    /// <see cref="BattleStory.Load"/>. <paramref name="requests"/> is the folder of kept battle requests. A
    /// story that lacks banners, realms, a joust round, archery standings, contest skills or its war gets them
    /// from its request there.
    /// </summary>
    public static IReadOnlyList<ChronicleEntry> Read(string folder, string? requests = null)
    {
        // A missing folder, or one that cannot be listed, gives an empty chronicle rather than an
        // error.
        string[] files;
        try
        {
            if (!Directory.Exists(folder))
                return Array.Empty<ChronicleEntry>();
            files = Directory.GetFiles(folder, "*.json");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Array.Empty<ChronicleEntry>();
        }

        // Only stories that load and end in a victory or a defeat are kept. The fill-ins run in
        // this order because later steps read what earlier ones add: banners can bring in a side's
        // realms, which the skill step pairs by position and the war step reads by name. Each
        // lookup of the same request after the first is served from Archived.
        return files
            .Select(file => (File: file, Story: BattleStory.Load(file)))
            .Where(kept => kept.Story?.Result?.Outcome is "victory" or "defeat")
            .Select(kept => (kept.File, Story: WithArchivedBanners(kept.Story!, requests)))
            .Select(kept => (kept.File, Story: WithArchivedJoustRound(kept.Story, requests)))
            .Select(kept => (kept.File, Story: WithArchivedArchery(kept.Story!, requests)))
            .Select(kept => (kept.File, Story: WithArchivedSkills(kept.Story, requests)))
            .Select(kept => new ChronicleEntry(kept.Story!, kept.File, SnipOf(kept.File), kept.Story!.War ?? ArchivedWar(requests, kept.Story))
            {
                Pictures = PicturesOf(kept.File),
                Banners = BannersOf(kept.File, kept.Story),
                RealmBanners = RealmBannersOf(kept.File, kept.Story),
            })
            .OrderByDescending(entry => entry.Story.StagedUtc)
            .ToList();
    }

    /// <summary>
    /// The chronicle's totals: battles fought, won and lost, sieges, the losses on both sides, duels fought and
    /// won, the enemies who died (only when every fate is known), your own kills, and tournaments fought and won.
    /// </summary>
    public static ChronicleTotals Totals(IReadOnlyList<ChronicleEntry> entries)
    {
        // Battles are whatever is neither a duel nor a contest, so each entry falls in at most one
        // of these counts.
        var battles = entries.Where(entry => !entry.Story.IsDuel && !entry.Story.IsContest).ToList();
        // Duels are picked by kind, so a tournament bout counts as a duel here as well as within
        // its tournament.
        var duels = entries.Where(entry => entry.Story.Kind is "duel" or "tournament bout").ToList();
        var tournaments = entries.Where(entry => entry.Story.IsTournament).ToList();
        var fates = entries.SelectMany(entry => entry.Result.Fates).ToList();
        // A single fate of unknown outcome anywhere makes the count null rather than an
        // undercount. Otherwise only enemy fates that died are counted.
        int? enemiesDied = fates.Any(fate => fate.Died is null)
            ? null
            : fates.Count(fate => !fate.IsYours && fate.Died == true);
        return new ChronicleTotals(
            battles.Count,
            battles.Count(entry => entry.Won),
            battles.Count(entry => !entry.Won),
            battles.Count(entry => entry.Story.IsSiege),
            battles.Sum(entry => entry.Yours?.Lost ?? 0),
            battles.Sum(entry => entry.Theirs?.Lost ?? 0),
            duels.Count,
            duels.Count(entry => entry.Won),
            enemiesDied,
            entries.Sum(entry => entry.Result.MostKills.Where(killer => killer.IsYou).Sum(killer => killer.Kills)),
            tournaments.Count,
            tournaments.Count(entry => entry.Won));
    }

    /// <summary>
    /// A joust story without its round takes the round from its kept request.
    /// </summary>
    private static BattleStory? WithArchivedJoustRound(BattleStory? story, string? requests)
        => story is { Kind: "joust", JoustRound: null } && ArchivedRequest(requests, story.BattleId) is { } request
            ? story with { JoustRound = BattleStory.JoustRoundOf(request) }
            : story;

    /// <summary>
    /// An archery story without standings gets them re-scored from its kept request and the applied result
    /// beside the requests folder, when that result passes the contest's checks.
    /// </summary>
    private static BattleStory WithArchivedArchery(BattleStory story, string? requests)
    {
        // The battle id must pass IsFileId because it becomes part of a file name below.
        if (story.Kind != "archery" || story.Result is not { ArcheryStandings: null } || requests is null
            || !BattleBanners.IsFileId(story.BattleId))
            return story;
        try
        {
            var request = ArchivedRequest(requests, story.BattleId);
            if (request is null)
                return story;
            // The applied results sit beside the requests folder: for requests at "x/requests"
            // this reads "x/applied/battle-result-<id>.json".
            var round = Path.GetFullPath(Path.Combine(requests, "..", "applied", $"battle-result-{story.BattleId}.json"));
            // A result that is missing, does not parse, or has any contest problem leaves the
            // story unscored.
            if (!File.Exists(round) || !ContractJson.TryParse<BattleResult>(File.ReadAllText(round), round, out var record, out _)
                || record is null || ArcheryContest.ResultProblems(request, record).Count != 0)
                return story;
            var staged = BattleStory.Staged(request);
            // The staged roster is used only for scoring; the returned story keeps its own roster.
            var standings = ChronicleArchery.Of(story with { Roster = staged.Roster }, record);
            return standings is null ? story : story with { Result = story.Result with { ArcheryStandings = standings } };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return story;
        }
    }

    /// <summary>
    /// A contest story whose sides lack their skills takes them from the story staged from its kept request:
    /// a card's mounted skill when the duellist is the same, and the contest skills of a side or realm when its
    /// contestants are the same.
    /// </summary>
    private static BattleStory? WithArchivedSkills(BattleStory? story, string? requests)
    {
        // Nothing is done when every side already has either a mounted skill or contest skills.
        if (requests is null || story is not { IsContest: true } || !BattleBanners.IsFileId(story.BattleId)
            || story.Sides.All(side => side.Card?.MountedSkill is not null || side.ContestSkills is not null))
            return story;
        try
        {
            var request = ArchivedRequest(requests, story.BattleId);
            if (request is null)
                return story;
            var staged = BattleStory.Staged(request);
            return story with
            {
                Sides = story.Sides.Select(side =>
                {
                    // Sides are paired by role and by whose side they are; a side with no such
                    // pair is left as it is.
                    var match = staged.Sides.FirstOrDefault(s => s.Role == side.Role && s.IsYours == side.IsYours);
                    if (match is null)
                        return side;
                    var card = side.Card;
                    // A mounted skill is copied only when both duellists are known and equal, so a
                    // changed duellist never gets another's skill.
                    if (card is not null && card.MountedSkill is null && match.Card?.MountedSkill is { } skill
                        && side.Duellist is not null && side.Duellist == match.Duellist)
                        side = side with { Card = card with { MountedSkill = skill } };
                    if (side.ContestSkills is null && SameContestants(side.Contestants, match.Contestants))
                        side = side with { ContestSkills = match.ContestSkills };
                    // Realm skills are paired by position, so they are copied only when the counts
                    // match and each pair has the same name and contestants.
                    if (side.Realms.Count == match.Realms.Count)
                        side = side with
                        {
                            Realms = side.Realms.Zip(match.Realms).Select(pair =>
                                pair.First.ContestSkills is null
                                && pair.First.Name == pair.Second.Name && SameContestants(pair.First.Contestants, pair.Second.Contestants)
                                    ? pair.First with { ContestSkills = pair.Second.ContestSkills }
                                    : pair.First).ToArray(),
                        };
                    return side;
                }).ToList(),
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return story;
        }
    }

    /// <summary>
    /// A story whose sides lack a banner, their realms, or (in a tournament) their contestants or melee team
    /// name takes what is missing from its kept request; what the story already holds stays as it is.
    /// </summary>
    private static BattleStory? WithArchivedBanners(BattleStory story, string? requests)
    {
        // The request is read only when some side is incomplete. Realms do not count for a duel,
        // and contestants and team names count only in a tournament.
        if (requests is null || story.Sides.All(side => side.Banner is not null && (side.KnowsItsRealms || story.IsDuel) && (!story.IsTournament || side.Contestants is not null && side.Realms.All(realm => realm.Contestants is not null) && (story.Kind != "melee" || side.TournamentTeamName is not null))))
            return story;
        try
        {
            var request = ArchivedRequest(requests, story.BattleId);
            if (request is null)
                return story;
            return story with
            {
                Sides = story.Sides.Select(side =>
                {
                    // The request marks the player's side with IsPlayerSide; the story marks it
                    // with IsYours.
                    var match = request.Sides.FirstOrDefault(s => s.Role == side.Role && s.IsPlayerSide == side.IsYours);
                    if (match is null)
                        return side;
                    var piece = BattleStory.SideOf(match, story.IsTournament);
                    // The title key is taken together with the banner, and only when the banner is
                    // missing; a kept banner keeps its own key.
                    var named = side.Banner is null ? side with { Banner = match.RealmBanner, BannerTitleKey = match.RealmName?.TitleKey } : side;
                    // Realms and the commander flags are replaced together, since they come from
                    // the same request side.
                    if (!story.IsDuel && !named.KnowsItsRealms)
                        named = named with { Realms = piece.Realms, CommanderIsYours = piece.CommanderIsYours, CommanderIsYou = piece.CommanderIsYou };
                    if (story.IsTournament)
                    {
                        named = named with
                        {
                            Contestants = named.Contestants ?? piece.Contestants,
                            TournamentTeamName = named.TournamentTeamName ?? (story.Kind == "melee" ? request.Melee?.Teams.FirstOrDefault(team => team.Role == side.Role)?.Name : null),
                        };
                        // Realm contestants are merged only when both realm lists agree position
                        // by position on name, title key, head and ownership.
                        if (named.Realms.Count == piece.Realms.Count
                            && named.Realms.Zip(piece.Realms).All(pair => pair.First.Name == pair.Second.Name
                                && pair.First.TitleKey == pair.Second.TitleKey && pair.First.HeadsTheSide == pair.Second.HeadsTheSide && pair.First.IsYours == pair.Second.IsYours))
                            named = named with { Realms = named.Realms.Zip(piece.Realms).Select(pair => pair.First with { Contestants = pair.First.Contestants ?? pair.Second.Contestants }).ToArray() };
                    }
                    return named;
                }).ToList(),
            };
        }
        catch (ArgumentException)
        {
            return story;
        }
    }

    /// <summary>The story's war, remade from the war in its kept request, with your side told by the names of
    /// your side and its realms; <c>null</c> when no request or war is kept.</summary>
    private static StoryWar? ArchivedWar(string? requests, BattleStory story)
    {
        if (ArchivedRequest(requests, story.BattleId)?.Heading?.War is not { } war)
            return null;
        var ours = story.Sides.FirstOrDefault(side => side.IsYours);
        // Your side's realm names plus the side's own name; with no side of yours the list is
        // empty.
        var realms = ours is null ? Array.Empty<string>() : ours.Realms.Select(realm => realm.Name).Append(ours.Name);
        return StoryWar.Of(war, StoryWar.YouAttackByName(war, realms), null);
    }

    /// <summary>The battle request the requests folder holds for one battle id, read once per file, the bytes
    /// hashed against the last read so a rewritten request is read anew — <c>null</c> when no folder was
    /// offered, the id is not one a file can carry, or no matching request is kept there.</summary>
    private static BattleRequest? ArchivedRequest(string? requests, string battleId)
    {
        // The id goes into a file name, so only ids that pass IsFileId are looked up.
        if (requests is null || !BattleBanners.IsFileId(battleId))
            return null;
        try
        {
            // The full path is the cache key, compared without regard to case.
            var seal = Path.GetFullPath(Path.Combine(requests, $"battle-request-{battleId}.json"));
            if (!File.Exists(seal))
                return null;
            var bytes = File.ReadAllBytes(seal);
            // The hash is of the bytes, so a request rewritten with the same content is still
            // served from the cache.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            if (Archived.TryGetValue(seal, out var cached) && cached.Hash == hash)
                return cached.Request;
            // Decoding is done from the same bytes that were hashed, and a byte-order mark picks
            // the encoding.
            using var reader = new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true);
            // A request whose own id differs from the one asked for counts as not kept.
            BattleRequest? request = ContractJson.TryParse<BattleRequest>(reader.ReadToEnd(), seal, out var parsed, out _)
                && parsed?.BattleId == battleId ? parsed : null;
            // A failed parse is cached as null too, so the same bytes are not parsed again.
            Archived[seal] = (hash, request!);
            return request;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The snip beside a story, in order of preference: a JPEG when one is kept, the older PNG when not.</summary>
    private static string? SnipOf(string story)
        => SnipExtensions
            .Select(extension => Path.ChangeExtension(story, extension))
            .FirstOrDefault(File.Exists);

    /// <summary>Every snip card kept beside the story, in the order of <see cref="BattleSnip.Cards"/>.</summary>
    private static IReadOnlyList<string> PicturesOf(string story)
        => BattleSnip.Cards.Select(card => BattleSnip.KeptBeside(story, card)).Where(File.Exists).ToList();

    /// <summary>The banner kept beside the story for each attacking or defending side, by role.</summary>
    private static IReadOnlyDictionary<SideRole, string> BannersOf(string file, BattleStory story)
    {
        var banners = new Dictionary<SideRole, string>();
        foreach (var side in story.Sides)
        {
            if (side.Role is not (SideRole.Attacker or SideRole.Defender))
                continue;
            var banner = BattleBanners.KeptBeside(file, side.Role);
            if (File.Exists(banner))
                banners[side.Role] = banner;
        }
        return banners;
    }

    /// <summary>The banner kept beside the story for each realm of an attacking or defending side, by role and
    /// the realm's position. Only a kept banner counts.</summary>
    private static IReadOnlyDictionary<(SideRole, int), string> RealmBannersOf(string file, BattleStory story)
    {
        var banners = new Dictionary<(SideRole, int), string>();
        foreach (var side in story.Sides)
        {
            if (side.Role is not (SideRole.Attacker or SideRole.Defender))
                continue;
            // The index is the realm's position in the side's realm list, matching the key used by
            // the chronicle entry.
            for (var index = 0; index < side.Realms.Count; index++)
            {
                var banner = BattleBanners.KeptBeside(file, side.Role, index);
                if (File.Exists(banner))
                    banners[(side.Role, index)] = banner;
            }
        }
        return banners;
    }

    /// <summary>Whether both contestant lists are known and hold the same names in the same order.</summary>
    internal static bool SameContestants(IReadOnlyList<string>? kept, IReadOnlyList<string>? again)
        => kept is not null && again is not null && kept.SequenceEqual(again, StringComparer.Ordinal);
}
