using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

public sealed record ArcherPost(int Id, (float X, float Y, float Z) At, float Reach,
                                (float X, float Y) Facing = default, float FromTheAttackers = 0f);

public sealed record PostRun(IReadOnlyList<int> Posts, (float X, float Y) Middle,
                             (float X, float Y) Facing, float Width, float FromTheAttackers);

public sealed record PostCandidate(int Id, (float X, float Y, float Z) At);

public static class ArcherPosts
{
    /// Default post reach. Castle is its square: Reaches squares an authored reach,
    /// capped at Castle, and values of zero or less fall back to Castle.
    public const float Reach = 20f, Castle = 400f;

    /// Consecutive failed ticks a stander may lose line-of-fire before its post is
    /// released.
    public const int Grace = 3;

    /// <summary>
    /// Authored 10 gives 100, authored 25 gives 625 capped to 400, and authored 0 gives 400.
    /// </summary>
    public static float Reaches(float authored) => authored <= 0f ? Castle : Math.Min(authored * authored, Castle);

    public const int Nearest = 6;
    public const float Link = 8f;
    private const float MinimumWidth = 6f;

    public static IReadOnlyList<PostRun> Runs(IReadOnlyList<ArcherPost> posts)
    {
        if (posts is null) throw new ArgumentNullException(nameof(posts));
        var run = Enumerable.Range(0, posts.Count).ToArray();
        int Find(int i) => run[i] == i ? i : run[i] = Find(run[i]);
        for (int i = 0; i < posts.Count; i++)
            for (int j = i + 1; j < posts.Count; j++)
                if (Distance(posts[i].At, posts[j].At) <= Link) run[Find(i)] = Find(j);
        return Enumerable.Range(0, posts.Count).GroupBy(Find).Select(members =>
        {
            var sorted = members.Select(i => posts[i]).OrderBy(p => p.FromTheAttackers).ThenBy(p => p.Id).ToList();
            var middle = (sorted.Average(p => p.At.X), sorted.Average(p => p.At.Y));
            // Opposite or default facings can average to zero, and Normalised then falls back to
            // (1, 0).
            var facing = Normalised((sorted.Average(p => p.Facing.X), sorted.Average(p => p.Facing.Y)));
            // The run's width is the spread of its posts across the facing,
            // but never less than the minimum width.
            var span = sorted.Select(p => (p.At.X - middle.Item1) * -facing.Y + (p.At.Y - middle.Item2) * facing.X).ToList();
            // A single post has no spread, so it gets the minimum width of 6.
            var width = Math.Max(MinimumWidth, span.Max() - span.Min());
            return new PostRun(sorted.Select(p => p.Id).ToList(), middle, facing, width, sorted[0].FromTheAttackers);
        }).OrderBy(r => r.FromTheAttackers).ThenBy(r => r.Posts[0]).ToList();
    }

    /// Men to stand, in the order of posts. Round g takes every run's g-th
    /// post, so a pool smaller than the run standing spreads a few archers down
    /// every line instead of filling the first ones.
    ///
    /// `held` are standing already and keep their posts in order. A man that
    /// arrives later joins this spread rather than topping up wherever he stood.
    public static IReadOnlyList<ArcherPost> Spread(IReadOnlyList<ArcherPost> posts, int men,
                                                   IEnumerable<int>? held = null)
    {
        if (posts is null) throw new ArgumentNullException(nameof(posts));
        // Duplicate post ids throw here.
        var byId = posts.ToDictionary(p => p.Id);
        var standing = new List<ArcherPost>();
        var taken = new HashSet<int>();
        foreach (var id in held ?? Enumerable.Empty<int>())
        {
            // Unknown or repeated held ids are skipped.
            if (!byId.TryGetValue(id, out var post) || !taken.Add(id)) continue;
            standing.Add(post);
        }

        // Held posts leave their runs, so rounds index only free posts.
        var runs = Runs(posts).Select(r => r.Posts.Where(id => !taken.Contains(id)).ToList()).ToList();
        // Held men count towards men first and are all returned, even when they already exceed it.
        var taking = new List<ArcherPost>(standing);
        // Negative men count as none. With runs of 3 and 1 free posts and 3 men, round 0 takes the
        // first post of each run and round 1 takes the second post of the first run.
        for (int round = 0; taking.Count < Math.Max(0, men) && runs.Any(r => r.Count > round); round++)
            foreach (var run in runs)
                if (taking.Count < Math.Max(0, men) && run.Count > round) taking.Add(byId[run[round]]);
        return taking;
    }

    /// The levies behind the archers, split in proportion to the men each line stands.
    public static IReadOnlyList<int> Backing(IReadOnlyList<int> manned, int spare)
    {
        if (manned is null) throw new ArgumentNullException(nameof(manned));
        spare = Math.Max(0, spare);
        long standing = manned.Sum();
        if (manned.Count == 0 || spare == 0) return manned.Select(_ => 0).ToList();
        if (standing <= 0) return LevyGroups.Shares(spare, manned.Count);

        // Whole men, split by the size of what they back. The biggest remainders
        // take the leftover ones, so the split adds to the spare exactly — every
        // man who levies is somewhere — and the larger rows are fuller.
        var shares = manned.Select(m => (long)spare * m / standing).ToList();
        // Lines standing nobody never receive a leftover man.
        var fractions = Enumerable.Range(0, manned.Count).Where(i => manned[i] > 0)
            .OrderByDescending(i => (double)(spare * (long)manned[i] % standing) / standing).ThenBy(i => i);
        foreach (var i in fractions)
        {
            if (shares.Sum() >= spare) break;
            shares[i]++;
        }

        return shares.Select(m => (int)m).ToList();
    }

    /// <summary>An agent may stand a post only while it is an AI-controlled defender with a
    /// ranged weapon, is neither a hero, a mount nor the main agent, is not using a game
    /// object, and its formation is AI-controlled and not charging.</summary>
    public static bool CanStand(bool aiControlled, bool defender, bool hero, bool mount, bool mainAgent,
                                bool hasRanged, bool usingGameObject, bool formationAiControlled, bool charging) =>
        aiControlled && defender && !hero && !mount && !mainAgent && hasRanged && !usingGameObject &&
        formationAiControlled && !charging;

    /// <summary>A man keeps his post this tick if he can stand it now. Otherwise the
    /// grace runs out before he is released, not after the first miss, so a man
    /// shifting in place, a reload and a projectile that has not flown yet do not read
    /// as a blocked line.</summary>
    public static bool Holds(bool canStandNow, int ticksFailed) => canStandNow || ticksFailed <= Grace;

    /// <summary>
    /// Chooses one free post for each free standing archer.
    /// Men already standing on posts are kept; the rest match the nearest reachable
    /// post, nearest pair first, until either the posts or the men run out. No
    /// post is ever assigned out of reach.
    /// </summary>
    public static IReadOnlyDictionary<int, int> Man(IReadOnlyList<ArcherPost> posts, IReadOnlyList<PostCandidate> candidates,
                                                    IReadOnlyDictionary<int, int>? held)
    {
        if (posts is null) throw new ArgumentNullException(nameof(posts));
        if (candidates is null) throw new ArgumentNullException(nameof(candidates));
        var standing = new Dictionary<int, int>();
        var free = candidates.ToDictionary(c => c.Id, c => c);

        foreach (var post in posts)
            if (held is not null && held.TryGetValue(post.Id, out var id) && free.Remove(id)) standing[post.Id] = id;

        while (true)
        {
            var pairs = posts
                .Where(p => !standing.ContainsKey(p.Id))
                .SelectMany(p => free.Values
                    .Select(c => (Post: p.Id, Who: c.Id, Distance: Distance(p.At, c.At)))
                    .Where(pair => pair.Distance <= Math.Max(0f, p.Reach))
                    .OrderBy(pair => pair.Distance).ThenBy(pair => pair.Who)
                    .Take(Nearest))
                .OrderBy(pair => pair.Distance).ThenBy(pair => pair.Post).ThenBy(pair => pair.Who)
                .ToList();

            int held0 = 0;
            foreach (var pair in pairs)
            {
                // A pair loses if its post was filled earlier in this pass or its man is already
                // placed.
                if (standing.ContainsKey(pair.Post) || !free.Remove(pair.Who)) continue;
                standing[pair.Post] = pair.Who;
                held0++;
            }

            // Another pass is needed because each post offers only its six nearest men; when those
            // are taken elsewhere, it may still reach others. A pass that places nobody ends the
            // loop, and every other pass shrinks the free men, so it terminates.
            if (held0 == 0 || free.Count == 0) return standing;
        }
    }

    private static (float X, float Y) Normalised((float X, float Y) direction)
    {
        var length = Math.Sqrt((double)direction.X * direction.X + (double)direction.Y * direction.Y);
        return length < 0.0001 || double.IsNaN(length) ? (1f, 0f) :
            ((float)(direction.X / length), (float)(direction.Y / length));
    }

    private static float Distance((float X, float Y, float Z) a, (float X, float Y, float Z) b)
    {
        double x = a.X - b.X, y = a.Y - b.Y, z = a.Z - b.Z;
        return (float)Math.Sqrt(x * x + y * y + z * z);
    }
}
