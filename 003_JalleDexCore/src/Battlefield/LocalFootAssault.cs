namespace JalleDex.Core.Battlefield;

/// <summary>
/// The decision on foot, where the carrier cannot charge at all. One regiment at a time, and
/// never the whole army at once (ADR-0416), because what this answers is one question: of
/// everything the commander may attack, which thing can this regiment actually reach, and is it
/// better to close with that or to keep the ground.
///
/// It bids for the first live regiment the commander sees, reported near the post rather than by
/// distance to the company (ADR-0609), which is what makes the move atomic: the strike force is
/// one body per side, so the target moves with its body and lets the next one answer. The
/// answer was useless because it carried no body (ADR-0521), which is why this exists: a move
/// instruction is per company and the back bids once for the whole army, so "steer the front onto
/// what the back sees" gave every regiment of that side the same destination, and the whole pack
/// went to strike one body that had stopped somewhere else. An order to attack a regiment is
/// relative to that regiment, and a commander bidding for both sides has no commander; that is
/// the same reasoning that moved the hold onto each carrier's own order (ADR-0520).
/// </summary>
public sealed class LocalFootAssault
{
    /// <summary>
    /// Across the stand's own footprint. A waiting line's target is reported where the phalanx
    /// stood eight seconds ago, and at walk pace that is a second and a half behind the body, so this
    /// is what keeps the line from standing still while a three-hundred bow press walks past it a few
    /// metres away (1.20.15).
    /// </summary>
    public const float SidewaysMetres = 18f;

    /// <summary>
    /// The longest a company walks at anything and almost nobody attacks with (5.12.177). The item
    /// was about the counter-march, which sets off to cover ground: that was handed ahead of the
    /// ground at twenty-two metres and asked for seventeen across it, a four-metre gap at a
    /// three-metre stand, and the regiment cancelled by it every evaluation went nowhere at all
    /// (`Battlefield/CountermarchGeometry.cs`). A withdrawal checks the windows behind it and
    /// nothing else, so mid-battle the combat-time window goes the other way, ten metres behind
    /// OnWithdrawStart and `Withdrawal.CombatTimeBehind`; this constant is the forward window and
    /// the settle distances around it, which are unchanged.
    ///
    /// The window and the step corrected for target motion (3kk). A raised body passes abreast
    /// well short of eighteen metres away and moves several stands between the report and the
    /// stepping, which the stale step then walked past further each Tick (5.13.6).
    /// </summary>
    public const float AheadMetres = 35f;

    /// <summary>
    /// t=2171.46 ended a 16.68-second pause by stopping one body's report at 12.564 metres ahead
    /// of where it had been commanded to stand (4.8.0).
    /// </summary>
    public const float BehindMetres = 8f;

    /// <summary>
    /// Reported position from the step's owner, which contracted mounted survivors onto one
    /// stand at a hard-coded 4.5 metres (4.8.19).
    /// </summary>
    public const float TargetMetres = 45f;

    /// <summary>
    /// The near edges on this line touch with metres to spare, so letting 4.5 through read
    /// close enough to join before the gap measure had a chance to say otherwise (4.8.5).
    /// </summary>
    private const float EntryMetres = 4f;

    private const float ArrivedMetres = 4f;

    /// <summary>
    /// Target and side persist between ticks. The kept target gets a fifteen-metre cost discount
    /// and keeps its side, so the regiment does not flip between near-equal choices.
    /// </summary>
    private int _target = -1;
    private int _side;

    /// <param name="flankSide">The black road. A line holding the road names the side of the
    /// enemy it must reach onto, and then only hops in that one direction, because a line that
    /// will step either way is the one that opens the hole it spent the battle guarding:
    /// 5.13.55 ended a held line's battle by taking the mounted body by its flank, whose test
    /// `ClearRoute` calls green, which let the line off the road. Zero is the behaviour of
    /// every other caller.</param>
    public AdvanceOrder Tick(
        AdvanceBody own,
        Spot post,
        Spot forward,
        IReadOnlyList<AdvanceBody> friends,
        IReadOnlyList<AdvanceBody> enemies,
        int flankSide = 0)
    {
        // t=2174.10 at 4.8.1: the target report stopped because the Tick threw before the
        // issue step. The write was fine. ReadSpot clamped the stack centre to a map the
        // car had never had, and the throw on the way out killed the signal.
        if (!Readable(own) || !Finite(post.X) || !Finite(post.Y) || !Finite(forward.X) || !Finite(forward.Y)) return AdvanceOrder.Release;
        // From here forward is a unit vector. A zero-length facing becomes (0, 1) rather than
        // dividing by zero.
        forward = Unit(forward);
        // Across is forward turned a quarter turn clockwise: (0, 1) gives (1, 0).
        var across = new Spot(forward.Y, -forward.X);
        int best = -1, hop = 0;
        Spot stand = post;
        // This stays at MaxValue until some stand survives every test.
        float worst = float.MaxValue;
        for (int index = 0; index < enemies.Count; index++)
        {
            var body = enemies[index];
            // Mounted bodies, bodies under four men and anything farther than TargetMetres from
            // the post are never bid for.
            if (!Readable(body) || body.Riders || body.Men < 4 || Distance(post, Centre(body)) > TargetMetres) continue;
            // Close with it first, on the first tick rather than the second: a regiment that was
            // walking when the sight broke stood still for two seconds after sighting better than
            // it does, and the gap this reads is its own men and the target, which needs no other
            // company's report (ADR-0525).
            if (RegimentAdvance.Gap(own, body) <= 4.5f) return new(AdvanceOrderKind.Charge, default, default, body.Id);
            // Lead and crossTowards are sideways offsets from the post, of our front and of the
            // enemy centre respectively.
            var towards = Minus(Centre(body), post); var lead = Dot(Minus(own.Front, post), across); var crossTowards = Dot(towards, across);
            // "Your side" is which of the three we are drawn up across (ADR-0511).
            if (flankSide == 0 || !(crossTowards * flankSide + HalfAlong(body, across) < -HalfAlong(own, across) - 3f))
            {
            // A body already targeted keeps its remembered side. Otherwise the regiment takes the
            // side of the enemy its own front already lies on.
            int side = body.Id == _target && _side != 0 ? _side : (lead >= crossTowards ? 1 : -1);
            // The road names its flank, so generality has to yield to that rather than
            // override it: 5.13.58 still walked a held line down the column by going round,
            // with the line's own reported hop set to five hops to the wing (ADR-0511).
            if (flankSide != 0) side = flankSide;
            // The preferred side is tried first, then the opposite one. With a named flank, only
            // that flank is ever tried.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (flankSide != 0 && attempt > 0) break;
                int choice = attempt == 0 ? side : -side;
                // Centres are set apart by both half-extents plus three metres. For example,
                // crossTowards 5 with half-extents 10 and 6 gives 24 on side +1 and -14 on side
                // -1.
                float sideways = crossTowards + choice * (HalfAlong(body, across) + HalfAlong(own, across) + 3f);
                float ahead = Dot(towards, forward) - HalfAlong(body, forward);
                float keepStation = Dot(Minus(own.Front, post), forward);
                // Already level with the stand (within four metres sideways), the regiment
                // advances to at most eight metres past the enemy's near edge, never past its
                // centre. Otherwise it holds its depth, kept four metres short of that edge so the
                // sideways step clears it.
                float along = Math.Abs(lead - sideways) <= 4f ? Math.Min(Dot(towards, forward), ahead + 8f) : Math.Min(keepStation, ahead - 4f);
                // A stand outside these windows is rejected outright, not clamped into them.
                if (Math.Abs(sideways) > SidewaysMetres) continue;
                if (along > AheadMetres || along < -BehindMetres) continue;
                var candidate = new Spot(post.X + across.X * sideways + forward.X * along, post.Y + across.Y * sideways + forward.Y * along);
                if (!ClearRoute(own, candidate, friends) || !ClearOfOtherEnemies(own, candidate, body.Id, enemies)) continue;
                // Cost is walking distance plus a fifth of the distance to the enemy front. A new
                // target therefore has to beat the current one by more than fifteen.
                float cost = Distance(own.Front, candidate) + Distance(own.Front, body.Front) * 0.2f - (body.Id == _target ? 15f : 0f);
                // Because the comparison is strict, on a tie the earlier enemy in the list wins.
                if (cost >= worst) continue;
                best = index; hop = choice; stand = candidate; worst = cost;
            } }
        }
        // When no stand is reachable the regiment is released, and the remembered target and side
        // are left untouched.
        if (best < 0) return AdvanceOrder.Release;
        var foe = enemies[best];
        _target = foe.Id; _side = hop;
        float overlap = Dot(Minus(Centre(foe), post), forward) - HalfAlong(foe, forward);
        // A direct charge needs the front at least four metres past the enemy's near edge, a gap
        // of thirty or less, and a clear path to the foe's front.
        if (Dot(Minus(own.Front, post), forward) >= overlap + 4f && RegimentAdvance.Gap(own, foe) <= 30f &&
            ClearRoute(own, foe.Front, friends) && ClearOfOtherEnemies(own, foe.Front, foe.Id, enemies)) return new(AdvanceOrderKind.Charge, default, default, foe.Id);
        return new(AdvanceOrderKind.Move, stand, forward, foe.Id);
    }

    /// <summary>
    /// Whether the ground under one body is free of the others, swept. The thickness is the
    /// same measure gap uses, because that is what separates a stop from a press: 5.12.129
    /// refused a charge under 15 and would not answer a line holding the road it was huddled
    /// into (ADR-0500).
    /// </summary>
    public static bool ClearRoute(AdvanceBody own, Spot destination, IReadOnlyList<AdvanceBody> obstacles)
    {
        // Input that cannot be read counts as blocked.
        if (!Readable(own) || !Finite(destination.X) || !Finite(destination.Y)) return false;
        var start = Centre(own);
        // The sweep runs centre to centre: the goal is the destination pulled back half our depth
        // along our current facing.
        var goal = new Spot(destination.X - own.Facing.X * own.Depth / 2, destination.Y - own.Facing.Y * own.Depth / 2);
        foreach (var other in obstacles)
        {
            // Empty or unreadable bodies never block.
            if (other.Men <= 0 || !Readable(other)) continue;
            var across = Unit(other.Facing);
            var along = new Spot(across.Y, -across.X);
            var foc = Centre(other);
            var s = Minus(start, foc);
            var e = Minus(goal, foc);
            // Each obstacle is grown by our half-extent along its axes, so our body can be swept
            // as a single point.
            float reachAcross = other.Width / 2 + HalfAlong(own, along);
            float reachAlong = other.Depth / 2 + HalfAlong(own, across);
            float sA = Dot(s, along);
            float sW = Dot(s, across);
            float eA = Dot(e, along);
            float eW = Dot(e, across);
            // Already inside, and moving further in, which only happens by someone's
            // doing (1.20.15): declaring that a fail silences every caller forever.
            if (Math.Abs(sA) < reachAcross && Math.Abs(sW) < reachAlong && Dot(Minus(goal, start), s) >= 0f) continue;
            // The segment is parametrised from start to goal over 0 to 1 and narrowed one face at
            // a time. A non-empty remainder means the path meets the grown box.
            float first = 0f, last = 1f;
            if (Clip(sA - eA, sA + reachAcross, ref first, ref last) && Clip(eA - sA, reachAcross - sA, ref first, ref last) && Clip(sW - eW, sW + reachAlong, ref first, ref last) && Clip(eW - sW, reachAlong - sW, ref first, ref last)) return false;
        }
        return true;
    }

    // 5.12.232: In mid-battle only the bound-targeted one was honoured and the others stayed. (5.12.161)
    private static bool ClearOfOtherEnemies(AdvanceBody own, Spot destination, int target, IReadOnlyList<AdvanceBody> enemies)
    {
        // The target itself is skipped so approaching it never blocks, and riders are skipped,
        // matching Tick's own filter.
        foreach (var body in enemies)
            if (body.Id != target && !body.Riders && !ClearRoute(own, destination, new[] { body }))
                return false;
        return true;
    }

    /// <summary>
    /// This keeps the part of [first, last] where towards * t &lt;= room and fails once that part
    /// is empty. A meeting exactly at an end still counts as overlap.
    /// </summary>
    private static bool Clip(float towards, float room, ref float first, ref float last)
    {
        // Moving parallel to this face, the whole segment is either inside it or outside it.
        if (Math.Abs(towards) < 1e-6f) return room >= 0f;
        float at = room / towards;
        if (towards < 0f)
        {
            if (at > last) return false;
            first = Math.Max(first, at);
        }
        else
        {
            if (at < first) return false;
            last = Math.Min(last, at);
        }
        return true;
    }

    private static Spot Centre(AdvanceBody body) => new(body.Front.X - body.Facing.X * body.Depth / 2, body.Front.Y - body.Facing.Y * body.Depth / 2);

    /// <summary>
    /// This is half the body's extent projected onto the line. A 20-wide, 6-deep body gives 3 along
    /// its facing and 10 across it.
    /// </summary>
    private static float HalfAlong(AdvanceBody body, Spot line)
    {
        var across = Unit(body.Facing);
        var along = new Spot(across.Y, -across.X);
        return Math.Abs(Dot(along, line)) * body.Width / 2 + Math.Abs(Dot(across, line)) * body.Depth / 2;
    }

    /// <summary>
    /// Zero width or depth passes. Negative or non-finite values do not.
    /// </summary>
    private static bool Readable(AdvanceBody body) => Finite(body.Front.X) && Finite(body.Front.Y) && Finite(body.Facing.X) && Finite(body.Facing.Y) && Finite(body.Width) && Finite(body.Depth) && body.Width >= 0 && body.Depth >= 0;
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// Near-zero or non-finite vectors become (0, 1) rather than producing NaN.
    /// </summary>
    private static Spot Unit(Spot value) { float size = (float)Math.Sqrt(Dot(value, value)); return Finite(size) && size > 0.0001f ? new Spot(value.X / size, value.Y / size) : new Spot(0, 1); }
    private static Spot Minus(Spot one, Spot other) => new(one.X - other.X, one.Y - other.Y);
    private static float Dot(Spot one, Spot other) => one.X * other.X + one.Y * other.Y;
    private static float Distance(Spot one, Spot other) => (float)Math.Sqrt(Dot(Minus(one, other), Minus(one, other)));
}
