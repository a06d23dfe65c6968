namespace JalleDex.Core.Battlefield;

/// <summary>
/// An edge a man is held to: of what kind, where it is brought, since when, and how many rounds it
/// has waited for one while it was free.
/// </summary>
public readonly record struct EdgeHold(EdgeKind Kind, Spot Goal, float Since, int RoundsOut)
{
    /// <summary>Whether the man is held to an edge at all.</summary>
    public bool Held => Kind != EdgeKind.Free;
}

/// <summary>
/// Where a group goes and where it points, and what the player chose held between battles (Phase 6,
/// steps 6.5 and 6.7, DOC 1.21d-g / 9.33 - 9.38) - the one capability
/// FormationValues.cs:HasPredictableVisual names as unclaimed (DOC 9.37): it rebuilds the shape the
/// Legacy behaviours keep as Unit._worldPosition each tick, and where the shell cannot read a point
/// off that collection the shape itself carries the answers. It rebuilds the position and facing
/// only - the edges still stand, and each of them comes apart again on the tick a foe reaches its
/// edge or its own MovementOrder (the vanillas' own reaction), where HasPredictableVisual keeps that
/// exact close. Pure like the rest of Core.Battlefield - the runtime reads <see cref="Men"/>, whose
/// members' files (Formation.InTheFight) name a man its caller could not resolve (ChosenLine), where
/// the shape stayed where it was.
///
/// <para>Two readings of a group survive between the ticks between battles: what it looks like at the
/// charge, and what it is doing. <see cref="Width"/> is the width that charging group stands up to
/// its edge at (<see cref="WidthShareRead"/>, 9.36) - BannerUnit abandons its custom width at the
/// charge, so it is read where the group still presents it. Charging, a group follows its own edge:
/// its middle to the front edge (<see cref="FrontShare"/>) and its facing to the front edge's, where
/// the others follow the share of its men in the fight (<see cref="FewestInTheFight"/>). Once the
/// group has been engaged, a group's is held anyway - BannerUnit's figures come down after a charge
/// slows.</para>
/// </summary>
public sealed class UnitOutline
{
    /// <summary>A group's edge, where it declares none: the default of its max stray distance variable.</summary>
    public const float CloseEdgeMetres = 3f;

    /// <summary>A group a behaviour set wide is gathered across (FormationValues.cs:InWideGroup).</summary>
    public const float LooseEdgeMetres = 5f;

    /// <summary>The fewest men a group is read as keeping together is (Formation.SquareFormation).</summary>
    public const int FewestMen = 10;

    /// <summary>The margins at which the front line is read off the group (9.33): the most forward score set aside, so a couple of men standing out are nothing.</summary>
    public const float WidthTail = 0.05f;

    /// <summary>The share of the alignment read off the group - one side of it set aside, so a man or two beyond either end is nothing.</summary>
    public const float WidthShareRead = 0.9f;

    /// <summary>How far forward the position is read off the group - the share of the alignment read off the group that covers this group a show of arms cannot reach (9.33, Charge).</summary>
    public const float FrontShare = 0.8f;

    /// <summary>The fewest men be read as fought a contest a charging group is - FormationValues.cs:IsStandingGround's measure one man short.</summary>
    public const int FewestInTheFight = 8;

    /// <summary>How quickly the shape closes on the position, in metres a second (BannerUnit.cs:SetUnitMonotonicDestination).</summary>
    public const float FollowMetresASecond = 3f;

    /// <summary>How quickly the shape swings round to its facing, in degrees a second (BannerUnit.cs:ComeRoundFormationDirectionAfterCharge, 9.36).</summary>
    public const float TurnDegreesASecond = 20f;

    /// <summary>The longest a shell sleeps at a stretch - a game time control that sticks is read out above this, where a vanilla one is wiped within a tick (FormationValues.cs:Tick).</summary>
    public const float MostSecondsARound = 1f;

    /// <summary>Each rank's depth in metres (InfantryFormation.cs:3 at Unit._interval, 9.33).</summary>
    public const float FileMetres = 1.5f;

    /// <summary>The fewest ranks a charging group reads BannerUnit goes on against a shape (9.36).</summary>
    public const float FewestRanks = 2f;

    /// <summary>How quickly a group's custom width comes down to what its men stand up to once its edge is left behind, in metres a second - slowed as one stalls wider than it stands (BannerUnit.cs default rate).</summary>
    public const float ShrinkMetresASecond = 0.5f;

    /// <summary>What an edge that leaves the group is read as beyond its share of its width - a helper or a driftwood edge (9.38).</summary>
    public const float RunnerMetres = 4f;

    /// <summary>How near a foe reaches before an edge that left it lets go - one more step of what the group's own bands called near without one.</summary>
    public const float NoFoeMetres = 6f;

    /// <summary>How near a foe reaches before a held edge is let go - the band it holds is one metre wide (Formation.DoChargeAction).</summary>
    public const float LetGoFoeMetres = 3.5f;

    /// <summary>An edge behind its own circle is let go, and coaxed out first - one metre (AgentOrderExtensions.TickCheckIfInsideTheCircle).</summary>
    public const float BehindTheLineMetres = 1f;

    /// <summary>An edge behind the circle may be taken, the group being inside it - one metre (9.38).</summary>
    public const float InsideTheEdgeMetres = 1f;

    /// <summary>What is read of the group's whole share inside its circle once its edge leaves it - far enough for an edge that left it not to be let go for it (3.5 m) or called a driftwood edge (9.38).</summary>
    public const float MostInsideMetres = 7f;

    /// <summary>The share of its edge's own share a group's line may come out short of before an edge that left it is let go - its accepted number of men (AgentOrderExtensions.TickCheckIfInsideTheCircle/Inside, 9.38).</summary>
    public const float InsideForAMetreOut = 0.5f;

    /// <summary>The share of reach an edge of a holding group is let go at where the shell reads a line off it (AgentOrderExtensions.TickCheckIfInsideTheCircle).</summary>
    public const float LetGoInsideMetres = 1.5f;

    /// <summary>How often a holding edge is asked for between battles - twice a round (9.38).</summary>
    public const int RoundsOutToHold = 2;

    /// <summary>How little the game's 7 s hold pace leaves a party its turn - one round, desynced just enough that no two parties draw at once.</summary>
    public const float LeastHeldSeconds = 1f;

    /// <summary>How long an edge may be held before it is let go whatever else holds (9.38, steps 6.5/6.7) - the position is still its own to keep, and another won't overtake it.</summary>
    public const float MostHeldSeconds = 8f;

    /// <summary>How often a party is asked for again once one has passed for it (9.38).</summary>
    public const int RoundsOutToHoldAgain = 24;

    /// <summary>How far a holding group's goal may stand from the place at the hold before an edge is held there again, so a party that stayed put is let go nowhere rather than put back into it.</summary>
    public const float GoalMoveMetres = 0.75f;

    /// <summary>The most of its whole line (Men) a group may have out on its edges between battles - the player's own numbers hold at a room's hold (Formation.Chosen), where this cannot be read before a battle.</summary>
    public const float MostHeldShare = 0.05f;

    /// <summary>The share of the men it charged with a group must keep before any of them is held to an edge (9.38).</summary>
    public const float LeastLeftShare = 0.5f;

    /// <summary>The steps the waiting edges are counted in (9.36's charge, 9.38) - 40 m out at half a metre.</summary>
    public const float StepMetres = 0.5f;

    /// <summary>
    /// 80 steps of StepMetres (0.5 m) make the 40 m; anything farther out is counted in the last
    /// step.
    /// </summary>
    private const int Steps = 80;

    /// <summary>
    /// These are fixed at the charge. Follow measures LeastLeftShare against _charged, and CloseIn
    /// scales _chargedWidth by the men left.
    /// </summary>
    private readonly int _charged;
    private readonly float _chargedWidth;

    /// <summary>
    /// Scratch buffers reused by every Follow. Quantile reorders them in place, and they grow but
    /// never shrink.
    /// </summary>
    private float[] _along;
    private float[] _across;
    private Spot _wantedFacing;
    private float _last;
    private bool _followed;
    private bool _fought;
    private bool _ended;

    /// <summary>
    /// _held is what the previous round ended holding. _heldThisRound counts what Next grants
    /// during the current round. _takeFrom and _roomAtTheStep say which step out may still be
    /// taken, and how many there.
    /// </summary>
    private bool _manySides;
    private int _cap;
    private int _held;
    private int _heldThisRound;
    private int _takeFrom;
    private int _roomAtTheStep;
    private readonly int[] _waiting = new int[Steps];

    /// <summary>
    /// Private, so every instance has passed the checks in AtTheCharge.
    /// </summary>
    private UnitOutline(int men, float width, Spot middle, Spot facing, float edgeMetres)
    {
        _charged = men;
        _chargedWidth = width;
        _along = new float[men];
        _across = new float[men];
        _wantedFacing = facing;
        Men = men;
        Width = width;
        Middle = middle;
        Facing = facing;
        EdgeMetres = edgeMetres;
    }

    /// <summary>Where the front line stands, in metres along <see cref="Facing"/> (9.36, NormalizeTargetPos) - followed between battles.</summary>
    public Spot Middle { get; private set; }

    /// <summary>Where the front line points, a unit vector (BannerUnit.cs:_direction) - turned, but never all at once, between battles.</summary>
    public Spot Facing { get; private set; }

    /// <summary>The width the front line stands to (Formation's Width, 9.33) - the width the group was charging at while the group has presence enough for it, never more.</summary>
    public float Width { get; private set; }

    /// <summary>How many men the group is reckoned to have, narrowed to the most its bands held (9.38).</summary>
    public int Men { get; private set; }

    /// <summary>The edge this group is kept to (CloseEdgeMetres, LooseEdgeMetres) - the circle an edge is held inside, and let go at around.</summary>
    public float EdgeMetres { get; }

    /// <summary>The most men this group may have out on its edges at once (9.38) - none once it has ended.</summary>
    public int MayHold => _ended ? 0 : _cap;

    /// <summary>Reads the front line a charging group is on, out of the men its bands are taken to be (Chapter 6.5, DOC 9.33): its middle and facing off the men, its edge at the group's own reckoned width, and the width its men stand up to it at - read at 90 (<see cref="WidthShareRead"/>), so a few men far down the line don't stretch what is read of it.</summary>
    public static UnitOutline? AtTheCharge(IReadOnlyList<Spot> men, int count, Spot facing, float edgeMetres)
    {
        // With fewer than 10 men, a count beyond the list, a negative or non-finite edge, or a
        // near-zero facing, no outline is built.
        if (men == null || count is < FewestMen || count > men.Count || !Finite(edgeMetres) || edgeMetres < 0 || !Unit(facing, out var charging))
        {
            return null;
        }

        // Men are measured from the first man rather than the world origin, and the middle is
        // placed back from him.
        var onTheLine = Right(charging);
        var along = new float[count];
        var across = new float[count];
        for (var man = 0; man < count; man++)
        {
            if (!Finite(men[man]))
            {
                return null;
            }

            var from = Minus(men[man], men[0]);
            along[man] = Dot(from, charging);
            across[man] = Dot(from, onTheLine);
        }

        // The 5%-95% spread covers 90% of the men and is scaled back up to the whole line. For
        // example, -4 m to 5 m gives 9 / 0.9 = 10 m.
        var width = (Quantile(across, count, 0.95f) - Quantile(across, count, 0.05f)) / WidthShareRead;
        // The middle sits at the 80th percentile forward and the median across. Quantile only
        // permutes the array, so selecting again from it stays correct.
        var middle = Placed(men[0], charging, Quantile(along, count, FrontShare), Quantile(across, count, 0.5f));
        return !Finite(width) || !Finite(middle) ? null : new UnitOutline(count, width, middle, charging, edgeMetres);
    }

    /// <summary>Turns the line a charging group is on - TurnTowardsDirectionWithoutFormation, the right way round (9.36).</summary>
    public void Turn(Spot facing)
    {
        // A near-zero or non-finite facing is ignored and the previous wish stands. Facing itself
        // only swings inside Follow.
        if (Unit(facing, out var wanted))
        {
            _wantedFacing = wanted;
        }
    }

    /// <summary>
    /// A group of the charge that is over or no longer watched stops where it left off - no defending
    /// side is left, so the line stands, and nothing more is held against it (9.36's conditions).
    /// </summary>
    public void End() => _ended = true;

    /// <summary>
    /// Reads off what a group was charging as its men's positions were gathered, and the reckoning it
    /// was taken at between battles (FormationValues.cs:TickHoldersBehaviors → Bookkeep), over the
    /// gap since it was last asked of - at the game's own seconds.
    /// </summary>
    public void Follow(float now, IReadOnlyList<Spot> men, int count, IReadOnlyList<bool> inTheFight, bool onMoreSidesThanOne)
    {
        if (!Finite(now) || men == null || inTheFight == null)
        {
            return;
        }

        // count is clamped to the shorter list, and a negative count becomes 0.
        count = Math.Max(0, Math.Min(count, Math.Min(men.Count, inTheFight.Count)));
        // The first call has no gap, so nothing turns or shrinks. The gap is capped at 1 s so a
        // long pause does not jump the shape, and a clock that went back gives 0.
        var seconds = _followed ? Math.Min(MostSecondsARound, Math.Max(0, now - _last)) : 0f;
        // Turn first so GoAfter measures along the new facing. CloseIn then narrows with the count
        // this round.
        ComeRound(seconds);
        GoAfter(seconds, men, count, inTheFight);
        CloseIn(seconds, count);
        Men = count;
        _manySides = onMoreSidesThanOne;
        // With 100 men at the charge, 40 left (under half) holds none; 60 left holds (int)(60 ×
        // 0.05) = 3. Under 20 men the share rounds down to 0.
        _cap = count < _charged * LeastLeftShare ? 0 : (int)(count * MostHeldShare);
        // This closes the round after the cap is set, using the waiting counts that Next gathered
        // since the last call.
        CountTheWaiting();
        _last = now;
        _followed = true;
    }

    /// <summary>
    /// Whether a point has been charged - Formation.IsOutside, which is where a group holding to its
    /// charge lets its edges go (9.38, step 6.7).
    /// </summary>
    public bool IsOut(Spot at)
    {
        // Forward only counts once the group has fought. Sideways counts beyond half the width
        // plus the edge, unless the group is on more than one side.
        var from = Minus(at, Middle);
        return (_fought && Dot(from, Facing) > RunnerMetres)
            || (!_manySides && Math.Abs(Dot(from, Right(Facing))) > Width / 2 + EdgeMetres);
    }

    /// <summary>
    /// The edge a holding group's man is held to now, and where that edge is brought to (FormationValues.cs:
    /// DoChargeAction/DoHold/CheckIfInsideTheCircle, 9.38, step 6.7), asked of it as every other of
    /// it stands still. A held edge is let go after <see cref="MostHeldSeconds"/>, when a foe comes
    /// near, or once the man is back well inside the line.
    /// </summary>
    public EdgeHold Next(EdgeHold was, float now, Spot at, float nearestFoe)
    {
        // Before the first Follow, with no room, or on bad input, a held edge is released so _held
        // stays in step.
        if (!_followed || MayHold == 0 || !Finite(now) || !Finite(at) || float.IsNaN(nearestFoe))
        {
            return LetGo(was);
        }

        var from = Minus(at, Middle);
        var along = Dot(from, Facing);
        var across = Dot(from, Right(Facing));

        // Negative infinity rules a kind out: Stray before the group has fought, WideStray while
        // it is on many sides.
        var beyond = _fought ? along - RunnerMetres : float.NegativeInfinity;
        var narrow = _manySides ? float.NegativeInfinity : Math.Abs(across) - Width / 2 - EdgeMetres;
        // Stray takes precedence over WideStray when a man is past both.
        var kind = beyond > 0 ? EdgeKind.Stray : narrow > 0 ? EdgeKind.WideStray : EdgeKind.Free;
        // How far past the outline the man stands, on whichever measure reaches further.
        var beyondReach = Math.Max(beyond, narrow);

        if (was.Held)
        {
            if (now - was.Since >= MostHeldSeconds)
            {
                // RoundsOut restarts at 2 - 24 = -22, so the man waits 24 rounds before waited can
                // reach 2 again.
                var drawn = LetGo(was) with { RoundsOut = RoundsOutToHold - RoundsOutToHoldAgain };
                return drawn;
            }

            // Let go when a foe is within 3.5 m, when this round's room is spent, when a wide edge
            // comes back inside on a many-sided group, or after 1 s once 1.5 m back inside.
            if (nearestFoe <= LetGoFoeMetres || _heldThisRound >= MayHold
                || (was.Kind == EdgeKind.WideStray && _manySides && kind == EdgeKind.Free)
                || (now - was.Since >= LeastHeldSeconds && beyondReach <= -LetGoInsideMetres))
            {
                return LetGo(was);
            }

            _heldThisRound++;
            // A man back inside keeps his old kind, so his goal keeps its shape.
            kind = kind != EdgeKind.Free ? kind : was.Kind;
            var followed = Goal(kind, along, across, narrow, was);
            var rest = Minus(followed, was.Goal);
            // The goal moves only for a change of 0.75 m or more, compared squared. Since is kept
            // so the 8 s counts from the first hold.
            return new EdgeHold(kind, Dot(rest, rest) >= GoalMoveMetres * GoalMoveMetres ? followed : was.Goal, was.Since, 0);
        }

        // default resets RoundsOut to 0, so a man who comes back inside or meets a foe within 6 m
        // starts his wait over.
        if (kind == EdgeKind.Free || nearestFoe <= NoFoeMetres)
        {
            return default;
        }

        var waited = Math.Min(RoundsOutToHold, was.RoundsOut + 1);
        // beyondReach is above 0 here because the kind is not Free. For example, 3.2 m out gives
        // step 6.
        var step = Math.Min(Steps - 1, (int)(beyondReach / StepMetres));
        // Only a man who has waited two rounds is taken. Steps nearer than _takeFrom wait, and so
        // does the boundary step once its room is used.
        if (waited < RoundsOutToHold || step < _takeFrom || (step == _takeFrom && _roomAtTheStep <= 0) || _held >= MayHold || _heldThisRound >= MayHold)
        {
            // Only the closest group at each measure would start down it (DoChargeAction); this one
            // counts the edge a step out and comes in on the bid of the share of the charge left over
            _waiting[step]++;
            // Counted for the next CountTheWaiting; the wait carries over on a free edge.
            return new EdgeHold(EdgeKind.Free, default, 0, waited);
        }

        if (step == _takeFrom)
        {
            // Only the boundary step is rationed; steps farther out are limited by MayHold alone.
            _roomAtTheStep--;
        }

        // _held is overwritten by _heldThisRound when the round closes.
        _held++;
        _heldThisRound++;
        return new EdgeHold(kind, Goal(kind, along, across, narrow, was), now, 0);
    }

    private Spot Goal(EdgeKind kind, float along, float across, float wide, EdgeHold was)
    {
        // A man taken up in a group that reaches over another already keeps his place (9.38); one
        // taken out forward of the line is brought to where he meets the line, unless he stood out
        // wider than it - then an edge asking for aside is brought wider than what he stood out to
        var rank = Math.Min(along, kind == EdgeKind.Runner ? -1 : 0);
        var aside = Width / 2;
        var spread = Math.Abs(across);
        if (!_manySides && spread > aside)
        {
            // Starts at 1 m and adds half a metre for each metre stood out: 4 m out needs 3 m.
            var need = 1 + Math.Max(0, wide) * InsideForAMetreOut;
            if (was.Kind == EdgeKind.WideStray)
            {
                // This edge was given its place and was the widest a man was stood out at - a place
                // now held wide enough for it is kept, or a man keeps his place within it (9.38)
                var held = Dot(Minus(was.Goal, Middle), Right(Facing));
                // A previously held place counts only on the same side of the middle.
                if (held * across > 0)
                {
                    need = Math.Max(need, aside - Math.Abs(held));
                }
            }

            // The need is capped at 7 m. With a 10 m width and a need of 3, the man goes 5 - 3 = 2
            // m from the middle; the spread never goes below 0.
            spread = Math.Max(0, aside - Math.Min(MostInsideMetres, need));
        }

        // The man stays on the side he stood on.
        return Placed(Middle, Facing, rank, across < 0 ? -spread : spread);
    }

    /// <summary>Lets an edge go, and with it the share of what a group was held to it takes.</summary>
    private EdgeHold LetGo(EdgeHold was)
    {
        // Only a held edge gives back its share. Returning default also resets RoundsOut to 0.
        if (was.Held)
        {
            _held--;
        }

        return default;
    }

    /// <summary>
    /// BannerUnit.cs:ComeRoundFormationDirectionAfterCharge's rate - the facing swings towards the
    /// wanted one at most <see cref="TurnDegreesASecond"/> a second.
    /// </summary>
    private void ComeRound(float seconds)
    {
        // The signed angle comes from atan2(cross, dot), in -π to π, so the facing swings the
        // short way round.
        var swing = (float)Math.Atan2(Facing.X * _wantedFacing.Y - Facing.Y * _wantedFacing.X, Dot(Facing, _wantedFacing));
        // One second allows 20°, about 0.349 rad.
        var most = seconds * TurnDegreesASecond * (float)(Math.PI / 180);
        if (Math.Abs(swing) <= most)
        {
            Facing = _wantedFacing;
            return;
        }

        var by = Math.Sign(swing) * most;
        var sine = (float)Math.Sin(by);
        var cosine = (float)Math.Cos(by);
        // The rotation is renormalised so rounding cannot drift the length over many ticks.
        _ = Unit(new Spot(Facing.X * cosine - Facing.Y * sine, Facing.X * sine + Facing.Y * cosine), out var turned);
        Facing = turned;
    }

    /// <summary>
    /// SetUnitMonotonicDestination's pace, on the reckoned seconds between battles: the middle
    /// follows the men in the fight where there are enough of them, else the front of the group,
    /// at most <see cref="FollowMetresASecond"/> a second.
    /// </summary>
    private void GoAfter(float seconds, IReadOnlyList<Spot> men, int count, IReadOnlyList<bool> inTheFight)
    {
        if (_along.Length < count)
        {
            _along = new float[count];
            _across = new float[count];
        }

        var onTheLine = Right(Facing);
        var all = 0;
        var aborted = 0;
        for (var man = 0; man < count; man++)
        {
            if (!Finite(men[man]))
            {
                // A non-finite man is left out of every quantile and is not counted in all.
                continue;
            }

            var from = Minus(men[man], Middle);
            _across[all] = Dot(from, onTheLine);
            var front = Dot(from, Facing);
            _along[all] = front;
            all++;

            // Men in the fight are swapped to the front of _along, so its first `aborted` entries
            // are theirs. _across is not reordered, since only its median over everyone is read.
            if (inTheFight[man])
            {
                _along[all - 1] = _along[aborted];
                _along[aborted] = front;
                aborted++;
            }
        }

        if (all == 0)
        {
            return;
        }

        // Eight or more men in the fight count as charging, and _fought stays set from then on.
        var charging = aborted >= FewestInTheFight;
        _fought |= charging;
        var along = charging ? Quantile(_along, aborted, 0.5f) : Quantile(_along, all, FrontShare);
        var across = Quantile(_across, all, 0.5f);
        if (_followed)
        {
            // Each axis is clamped to 3 m a second separately; the very first call moves without a
            // limit.
            var reach = seconds * FollowMetresASecond;
            along = Math.Max(-reach, Math.Min(reach, along));
            across = Math.Max(-reach, Math.Min(reach, across));
        }

        Middle = Placed(Middle, Facing, along, across);
    }

    /// <summary>
    /// A group that stops charging stops at its own width, while it stood at its charging width
    /// without presence for it (9.36) - one standing at less is fitter where it is.
    /// </summary>
    private void CloseIn(float seconds, int men)
    {
        // The larger of the charged width shared out per man and two ranks of 1.5 m. For example,
        // 40 m for 100 men, with 60 left: max(24, 45) = 45.
        var reached = Math.Max(_chargedWidth * men / _charged, men / 2f * FileMetres);
        // Width only ever narrows here, never widens.
        if (reached < Width)
        {
            Width = Math.Max(reached, Width - seconds * ShrinkMetresASecond);
        }
    }

    /// <summary>
    /// Closes the round: what was held this round becomes what is held, and the edges counted as
    /// waiting decide from which step out the room left over is taken next round (9.38,
    /// FormationValues.cs:GetChargeAttackBehaviorCounts).
    /// </summary>
    private void CountTheWaiting()
    {
        _held = _heldThisRound;
        _heldThisRound = 0;
        // Room goes to the farthest steps first. Whole steps pass while their waiting fits, and
        // _takeFrom stops at the first that does not, keeping the remainder. With room 2, one man
        // waiting at step 10 and three at step 6, _takeFrom ends at 6 with room 1.
        _roomAtTheStep = Math.Max(0, _cap - _held);
        _takeFrom = Steps - 1;
        while (_takeFrom > 0 && _waiting[_takeFrom] <= _roomAtTheStep)
        {
            _roomAtTheStep -= _waiting[_takeFrom];
            _takeFrom--;
        }

        // The counts start empty for the next round.
        Array.Clear(_waiting, 0, Steps);
    }

    /// <summary>The value with share at and below it, selected in place over the first <paramref name="count"/> values.</summary>
    private static float Quantile(float[] values, int count, float share)
    {
        // The index is rounded to the nearest value: 10 values at 0.8 give index 7. count must be
        // at least 1, which both callers ensure.
        var index = (int)(share * (count - 1) + 0.5f);
        var low = 0;
        var high = count - 1;
        // Quickselect: only the first count values are reordered, and the selected value ends at
        // index.
        while (low < high)
        {
            var pivot = values[low + (high - low) / 2];
            var up = low;
            var down = high;
            while (up <= down)
            {
                while (values[up] < pivot)
                {
                    up++;
                }

                while (values[down] > pivot)
                {
                    down--;
                }

                if (up > down)
                {
                    break;
                }

                (values[up], values[down]) = (values[down], values[up]);
                up++;
                down--;
            }

            if (index <= down)
            {
                high = down;
            }
            else if (index >= up)
            {
                low = up;
            }
            else
            {
                // The index lies between the two halves, so it already holds the pivot value.
                break;
            }
        }

        return values[index];
    }

    private static bool Unit(Spot value, out Spot unit)
    {
        var length = (float)Math.Sqrt(Dot(value, value));
        // Facings shorter than 0.0001 are rejected rather than blown up into a direction.
        var found = Finite(length) && length > 0.0001f;
        unit = found ? new Spot(value.X / length, value.Y / length) : default;
        return found;
    }

    /// <summary>
    /// Positive across goes towards Right(facing).
    /// </summary>
    private static Spot Placed(Spot from, Spot facing, float along, float across) =>
        new(from.X + facing.X * along + facing.Y * across, from.Y + facing.Y * along - facing.X * across);

    /// <summary>
    /// The right-hand perpendicular: (0, 1) gives (1, 0).
    /// </summary>
    private static Spot Right(Spot facing) => new(facing.Y, -facing.X);

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private static bool Finite(Spot point) => Finite(point.X) && Finite(point.Y);

    private static Spot Minus(Spot one, Spot other) => new(one.X - other.X, one.Y - other.Y);

    private static float Dot(Spot one, Spot other) => one.X * other.X + one.Y * other.Y;
}
