/*
 * Decides where a line of regiments should stand against an enemy point, and tracks a stand once
 * it is taken. ChooseGround reads a height callback around the line's middle and scores places on
 * a grid within reach. When a candidate fails the road or planned-array check, it bars that place
 * and searches again. AsTheBattleOpens, TryOpenValidatedStand and MayShiftTo re-check a chosen
 * place later with the same reach-first, height and room tests. HoldingRegiment turns a held place
 * into a per-tick hold, leave-alone or go order. TheStand times waiting, fire and fighting to
 * decide when a stand ends and how far its men go for an enemy.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>Where a regiment that is not being fought should stand, facing the enemy, and whether it may move there.</summary>
public static class HoldTheGround
{
    /// <summary>How much higher than the ground ahead a place must be to count as good already.</summary>
    public const float AlreadyGoodMetres = 4f;

    /// <summary>How much better a new place must score than the current one to be worth the move.</summary>
    public const float BetterByMetres = 3f;

    /// <summary>The farthest a regiment is sent to find better ground.</summary>
    public const float MostRunMetres = 200f;

    /// <summary>
    /// Spacing of the coarse grid BestOf walks ahead and across, from minus to plus MostRunMetres;
    /// at 20 and 200 that is 21 by 21 points, of which only those inside the 200 m circle are
    /// scored.
    /// </summary>
    public const float LooksEveryMetres = 20f;
    /// <summary>
    /// Spacing of the finer pass around the coarse winner: offsets of -20, -10, 0, 10 and 20 on
    /// each axis, 25 points.
    /// </summary>
    public const float LooksCloserEveryMetres = 10f;

    /// <summary>How much score each metre of running costs.</summary>
    public const float RunShare = 0.006666667f;

    /// <summary>
    /// A road counts only if it is no longer than the straight run times PathShare plus
    /// PathSpareMetres: a 100 m run allows a road of up to 155 m.
    /// </summary>
    public const float PathShare = 1.25f;
    public const float PathSpareMetres = 30f;
    /// <summary>
    /// How many candidates ChooseGround tries before it settles for staying; each rejected one bars
    /// every candidate within BarredMetres of it.
    /// </summary>
    public const int Tries = 4;
    public const float BarredMetres = 100f;
    /// <summary>
    /// CanReachFirst wants the place at least KeepsFromEnemyMetres from the enemy and at least the
    /// run plus GetsThereFirstMetres: a 40 m run needs 150, an 80 m run needs 180.
    /// </summary>
    public const float KeepsFromEnemyMetres = 150f;
    public const float GetsThereFirstMetres = 100f;
    /// <summary>
    /// Read compares a place's own height with the ground at these two distances ahead, toward the
    /// enemy.
    /// </summary>
    public const float LooksAheadNearMetres = 30f;
    public const float LooksAheadFarMetres = 60f;
    /// <summary>
    /// A fall to the near point above MostNearFallMetres, or a sideways tilt above MostTiltMetres,
    /// makes a place too steep; TiltShare is how much of the tilt comes off the score.
    /// </summary>
    public const float MostNearFallMetres = 12f;
    public const float MostTiltMetres = 8f;
    public const float TiltShare = 0.5f;
    /// <summary>
    /// MayShiftTo accepts a new place only if its command is no more than this below the chosen
    /// ground's command: chosen 5 needs at least 4.
    /// </summary>
    public const float AnchorGivesUpMetres = 1f;
    /// <summary>
    /// Within this distance of a place a regiment counts as having arrived, so no move is made.
    /// </summary>
    public const float ArrivedMetres = 10f;
    /// <summary>
    /// HasRoom pushes its test points this far beyond the sides and rear, so a line close to the
    /// field edge is rejected.
    /// </summary>
    public const float KeepsFromTheEdgeMetres = 40f;
    /// <summary>
    /// A regiment away from its place with an enemy within this gap holds where it is instead of
    /// going on.
    /// </summary>
    public const float CaughtMetres = 60f;
    /// <summary>
    /// How far a stand goes for an enemy: reserves 40, or 200 once settled into a fight; a line
    /// regiment 15, or 60 once settled.
    /// </summary>
    public const float ReachMetres = 40f;
    public const float ReservesReachMetres = 200f;
    public const float LineReachMetres = 15f;
    public const float LineHelpsMetres = 60f;
    /// <summary>
    /// A fight counts as settled after ReservesWaitSeconds of fighting, and as over after a pause
    /// longer than ReservesLullSeconds.
    /// </summary>
    public const float ReservesWaitSeconds = 30f;
    public const float ReservesLullSeconds = 15f;
    /// <summary>
    /// JoinsWhereItStands lets a regiment within this distance of the main foot join where it
    /// stands.
    /// </summary>
    public const float JoinsWithinMetres = 250f;
    /// <summary>
    /// An enemy within ComingMetres, or coming more than ClosingMetres nearer than the nearest gap
    /// recorded, restarts the stand's waiting.
    /// </summary>
    public const float ComingMetres = 150f;
    public const float ClosingMetres = 5f;
    /// <summary>
    /// A stand ends after WaitSeconds with nothing coming, or after UnderFireSeconds of unbroken
    /// fire.
    /// </summary>
    public const float WaitSeconds = 240f;
    public const float UnderFireSeconds = 60f;
    /// <summary>
    /// Facing turns to the enemy when the dot product falls below this, about 60 degrees off for a
    /// unit facing; TryOpenValidatedStand allows at most StandTurnsFromDegrees.
    /// </summary>
    public const float TurnsBelowCosine = 0.5f;
    public const float StandTurnsFromDegrees = 20f;

    /// <summary>Picks the ground a line should hold: where it stands, or a better place within reach that it gets to before the enemy.</summary>
    public static GroundChoice ChooseGround(Spot middle, Spot enemy, float width, float depth, Func<float, float, float?> heightAt, Func<float, float, bool> inField, Func<Spot, float?> pathTo = null, LandRead read = null, Func<Spot, Spot, bool> plannedStandFits = null)
    {
        if (heightAt == null)
            throw new ArgumentNullException(nameof(heightAt));
        if (inField == null)
            throw new ArgumentNullException(nameof(inField));
        // Width is capped at 125 before every read and room test, so a wider line is judged by its
        // middle 125.
        width = LineWidth(width);
        read ??= new LandRead();

        Spot facing = Towards(middle, enemy);
        // Read gives null when the height under the middle is missing or not finite; then
        // FallsHere and the stay's command are 0 and the stay is marked NotReadable.
        GroundRead? here = Read(middle, enemy, width, heightAt);
        read.FallsHere = here?.Command ?? 0f;
        bool roomHere = HasRoom(middle, enemy, width, depth, inField);
        GroundChoice stay = new GroundChoice(middle, facing, here?.Command ?? 0f, 0f, here.HasValue ? GroundCall.NothingBetter : GroundCall.NotReadable);

        // When the current spot does not fit the planned stand it is treated as having no room:
        // the bar drops to float.MinValue and BestOf's flat-ground filter is off, so any place
        // passing the other filters wins.
        if (plannedStandFits != null && !plannedStandFits(middle, facing))
        {
            read.NoPlannedStand++;
            roomHere = false;
            stay = stay with { Call = GroundCall.NotReadable };
        }

        // Good height with room ends the search at once, with a Moved of 0.
        if (roomHere && here.HasValue && here.Value.Command >= AlreadyGoodMetres)
            return stay with { Call = GroundCall.AlreadyGood };

        // A move must beat the current score by BetterByMetres; with no room here, any candidate
        // that passes the filters beats staying.
        float bar = roomHere ? (here?.Score ?? 0f) + BetterByMetres : float.MinValue;
        List<Spot> barred = new List<Spot>();
        // Each try reruns the full grid search with the barred places excluded, so up to Tries
        // searches can run.
        for (int attempt = 0; attempt < Tries; attempt++)
        {
            GroundChoice? best = BestOf(middle, enemy, facing, width, depth, bar, roomHere, barred, heightAt, inField, read);
            if (!best.HasValue)
                return stay;

            GroundChoice found = best.Value;
            // With no pathTo callback the road test is skipped; otherwise a null, negative or
            // overlong road rejects the place, and reach-first is checked again using the road
            // length.
            bool hasRoad = pathTo == null || HasARoad(found.Place, found.Moved, pathTo(found.Place), enemy);
            if (hasRoad && (plannedStandFits == null || plannedStandFits(found.Place, found.Facing)))
                return found;

            // These failure counts build up across tries, unlike the per-search counts BestOf
            // resets.
            if (!hasRoad)
                read.NoRoad++;
            else
                read.NoPlannedStand++;
            barred.Add(found.Place);
        }
        // After Tries rejected candidates the line stays, with the call worked out above.
        return stay;
    }

    /// <summary>Whether every living regiment has exactly one place, on readable ground inside the field, with a road that is not too long.</summary>
    public static bool PlannedStandFits(IReadOnlyList<ArrayRegiment> regiments, IReadOnlyList<ArrayPlace> places, Func<float, float, float?> heightAt, Func<float, float, bool> inField, Func<int, Spot, float?> pathTo = null)
    {
        if (regiments == null)
            throw new ArgumentNullException(nameof(regiments));
        if (places == null)
            throw new ArgumentNullException(nameof(places));
        if (heightAt == null)
            throw new ArgumentNullException(nameof(heightAt));
        if (inField == null)
            throw new ArgumentNullException(nameof(inField));
        // An empty list, or more than 128 regiments or places, fails at once.
        if (regiments.Count == 0 || regiments.Count > 128 || places.Count > 128)
            return false;

        Dictionary<int, ArrayRegiment> living = new Dictionary<int, ArrayRegiment>();
        HashSet<int> seen = new HashSet<int>();
        // A repeated regiment id fails; regiments with no men are left out, so they need no place.
        foreach (ArrayRegiment regiment in regiments)
        {
            if (!seen.Add(regiment.Id))
                return false;
            if (regiment.Men > 0)
                living.Add(regiment.Id, regiment);
        }
        if (living.Count == 0)
            return false;

        HashSet<int> placed = new HashSet<int>();
        foreach (ArrayPlace place in places)
        {
            // Each place must name a distinct living regiment; a place for an unknown or dead
            // regiment fails the whole array.
            if (!placed.Add(place.Id) || !living.TryGetValue(place.Id, out ArrayRegiment regiment))
                return false;

            // The ground a regiment would occupy must come as exactly nine spots, each inside the
            // field with a finite height.
            IReadOnlyList<Spot> ground = DefensiveArray.OccupiedGround(regiment, place);
            if (ground.Count != 9)
                return false;
            foreach (Spot spot in ground)
            {
                if (!inField(spot.X, spot.Y))
                    return false;
                float? height = heightAt(spot.X, spot.Y);
                if (!height.HasValue || !IsFinite(height.Value))
                    return false;
            }

            if (pathTo != null)
            {
                // Same road limit as HasARoad, measured from where the regiment is now, but with
                // no reach-first test.
                float straight = Distance(regiment.At, place.Place);
                float? road = pathTo(place.Id, place.Place);
                if (!IsFinite(straight) || !road.HasValue || !IsFinite(road.Value) || road.Value < 0f || road.Value > straight * PathShare + PathSpareMetres)
                    return false;
            }
        }
        // Every place matched a distinct living regiment, so equal counts mean no living regiment
        // was left without one.
        return placed.Count == living.Count;
    }

    /// <summary>Confirms a chosen place when the battle opens: stays if it is near enough, or if the enemy would get there first.</summary>
    public static GroundChoice AsTheBattleOpens(GroundChoice chosen, Spot middle, Spot enemy, float fallsHere = 0f)
    {
        // The stay keeps the chosen call and command; only a Moves choice is looked at again.
        GroundChoice stay = new GroundChoice(middle, Towards(middle, enemy), chosen.Command, 0f, chosen.Call);
        if (chosen.Call != GroundCall.Moves)
            return stay;

        float moved = Distance(chosen.Place, middle);
        if (moved <= ArrivedMetres)
            return stay with { Call = GroundCall.AlreadyGood };
        // If the enemy is now too near to beat there, the line stays and its command reverts to
        // fallsHere, the caller's reading of the current spot.
        if (!CanReachFirst(chosen.Place, moved, enemy))
            return stay with { Command = fallsHere, Call = GroundCall.TooLateToMove };

        // Facing and run are recomputed from the current middle and enemy.
        return chosen with { Facing = Towards(chosen.Place, enemy), Moved = moved };
    }

    /// <summary>Opens a stand from a chosen place only if its numbers are finite, it faces the enemy and it can be reached first.</summary>
    public static bool TryOpenValidatedStand(GroundChoice chosen, Spot middle, Spot enemy, out GroundChoice opened)
    {
        // On any failure opened is left as the unchanged choice.
        opened = chosen;
        if (!IsFinite(chosen.Place.X) || !IsFinite(chosen.Place.Y) || !IsFinite(chosen.Facing.X) || !IsFinite(chosen.Facing.Y)
            || !IsFinite(middle.X) || !IsFinite(middle.Y) || !IsFinite(enemy.X) || !IsFinite(enemy.Y))
            return false;

        // The facing need not be unit length: the dot product is divided by its length, and
        // Towards is already unit, so the result is the cosine of the angle between them.
        float length = (float)Math.Sqrt(chosen.Facing.X * chosen.Facing.X + chosen.Facing.Y * chosen.Facing.Y);
        if (!IsFinite(length) || length < 0.001f)
            return false;

        Spot towards = Towards(chosen.Place, enemy);
        float cosine = (chosen.Facing.X * towards.X + chosen.Facing.Y * towards.Y) / length;
        // The facing must be within StandTurnsFromDegrees of the enemy direction, a cosine of
        // about 0.94.
        if (!IsFinite(cosine) || cosine < Math.Cos(StandTurnsFromDegrees * Math.PI / 180.0))
            return false;

        float moved = Distance(chosen.Place, middle);
        // Near places pass without a reach-first check and farther ones need it; && binds tighter
        // than ||, so a non-finite run fails either way.
        if (!IsFinite(moved) || moved > ArrivedMetres && !CanReachFirst(chosen.Place, moved, enemy))
            return false;

        // The call is rebuilt from the run, so whatever call the input carried does not survive.
        opened = chosen with { Moved = moved, Call = moved <= ArrivedMetres ? GroundCall.AlreadyGood : GroundCall.Moves };
        return true;
    }

    /// <summary>Whether a line holding the chosen ground may shift to another place without giving up its height.</summary>
    public static bool MayShiftTo(GroundChoice chosen, Spot place, Spot middle, Spot enemy, float width, float depth, Func<float, float, float?> heightAt, Func<float, float, bool> inField, Func<Spot, float?> pathTo = null)
    {
        // Applies the same filters as a BestOf candidate, but flatness is judged against the
        // chosen command less AnchorGivesUpMetres instead of AlreadyGoodMetres, and the road is
        // checked directly.
        width = LineWidth(width);
        float moved = Distance(place, middle);
        if (moved > MostRunMetres || !CanReachFirst(place, moved, enemy))
            return false;

        GroundRead? read = Read(place, enemy, width, heightAt);
        if (!read.HasValue || !HasGround(place, enemy, width, depth, heightAt)
            || read.Value.NearFall > MostNearFallMetres || read.Value.Tilt > MostTiltMetres
            || read.Value.Command < chosen.Command - AnchorGivesUpMetres)
            return false;

        return HasRoom(place, enemy, width, depth, inField) && (pathTo == null || HasARoad(place, moved, pathTo(place), enemy));
    }

    private static float LineWidth(float width)
    {
        return Math.Min(width, 125f);
    }

    private static GroundChoice? BestOf(Spot middle, Spot enemy, Spot forward, float width, float depth, float bar, bool roomHere, IReadOnlyList<Spot> barred, Func<float, float, float?> heightAt, Func<float, float, bool> inField, LandRead land)
    {
        // Per-search counters restart here, so after ChooseGround they describe only the last try.
        land.Places = 0;
        land.TheEnemyFirst = 0;
        land.NoGround = 0;
        land.TooSteep = 0;
        land.TooFlat = 0;
        land.AtTheEdge = 0;

        // side is forward turned a quarter turn, so across offsets run along the line's front.
        Spot side = new Spot(-forward.Y, forward.X);
        // The bar seeds the best score, so a candidate must beat it strictly to be kept.
        float bestScore = bar;
        GroundChoice? best = null;
        float bestAhead = 0f;
        float bestAcross = 0f;

        void Consider(float ahead, float across)
        {
            Spot at = new Spot(middle.X + forward.X * ahead + side.X * across, middle.Y + forward.Y * ahead + side.Y * across);
            float moved = Distance(at, middle);
            // Candidates outside the MostRunMetres circle, and the middle itself at offset 0,0,
            // are skipped without being counted.
            if (moved > MostRunMetres || moved < 0.01f)
                return;

            land.Places++;
            if (!CanReachFirst(at, moved, enemy))
            {
                land.TheEnemyFirst++;
                return;
            }

            foreach (Spot barredPlace in barred)
            {
                if (Distance(at, barredPlace) < BarredMetres)
                    return;
            }

            GroundRead? read = Read(at, enemy, width, heightAt);
            if (!read.HasValue || !HasGround(at, enemy, width, depth, heightAt))
            {
                land.NoGround++;
                return;
            }

            GroundRead ground = read.Value;
            if (ground.NearFall > MostNearFallMetres || ground.Tilt > MostTiltMetres)
            {
                land.TooSteep++;
                return;
            }
            if (roomHere && ground.Command < AlreadyGoodMetres)
            {
                land.TooFlat++;
                return;
            }
            if (!HasRoom(at, enemy, width, depth, inField))
            {
                land.AtTheEdge++;
                return;
            }

            // Running costs RunShare per metre, 1 for each 150 m, and ground behind the middle is
            // charged its backward distance a second time: 90 m straight back costs 0.6 + 0.6 =
            // 1.2.
            float score = ground.Score - moved * RunShare + Math.Min(0f, ahead) * RunShare;
            if (score > bestScore)
            {
                bestScore = score;
                bestAhead = ahead;
                bestAcross = across;
                best = new GroundChoice(at, Towards(at, enemy), ground.Command, moved, GroundCall.Moves);
            }
        }

        // Float steps of 20 from -200 are exact, so both ends of the range are visited.
        for (float ahead = -MostRunMetres; ahead <= MostRunMetres; ahead += LooksEveryMetres)
        {
            for (float across = -MostRunMetres; across <= MostRunMetres; across += LooksEveryMetres)
                Consider(ahead, across);
        }

        if (best.HasValue)
        {
            // The counters are saved before the fine pass and put back after it, so they report
            // the coarse grid only.
            int places = land.Places;
            int theEnemyFirst = land.TheEnemyFirst;
            int noGround = land.NoGround;
            int tooSteep = land.TooSteep;
            int tooFlat = land.TooFlat;
            int atTheEdge = land.AtTheEdge;

            float aroundAhead = bestAhead;
            float aroundAcross = bestAcross;
            // The fine pass revisits the coarse winner, which cannot beat its own score; fine
            // points may still fall outside the circle or near a barred place and be skipped.
            for (float ahead = aroundAhead - LooksEveryMetres; ahead <= aroundAhead + LooksEveryMetres; ahead += LooksCloserEveryMetres)
            {
                for (float across = aroundAcross - LooksEveryMetres; across <= aroundAcross + LooksEveryMetres; across += LooksCloserEveryMetres)
                    Consider(ahead, across);
            }

            land.Places = places;
            land.TheEnemyFirst = theEnemyFirst;
            land.NoGround = noGround;
            land.TooSteep = tooSteep;
            land.TooFlat = tooFlat;
            land.AtTheEdge = atTheEdge;
        }
        return best;
    }

    private static bool HasARoad(Spot place, float ran, float? road, Spot enemy)
    {
        // A 100 m run allows a road of up to 155 m, and a 155 m road then needs the enemy at least
        // 255 m from the place.
        if (!road.HasValue || !IsFinite(road.Value) || road.Value < 0f || road.Value > ran * PathShare + PathSpareMetres)
            return false;
        return CanReachFirst(place, road.Value, enemy);
    }

    private static bool CanReachFirst(Spot place, float ran, Spot enemy)
    {
        return Distance(place, enemy) >= Math.Max(KeepsFromEnemyMetres, ran + GetsThereFirstMetres);
    }

    private static bool HasGround(Spot place, Spot enemy, float width, float depth, Func<float, float, float?> heightAt)
    {
        Spot forward = Towards(place, enemy);
        Spot side = new Spot(-forward.Y, forward.X);
        Spot At(float ahead, float across)
        {
            return new Spot(place.X + forward.X * ahead + side.X * across, place.Y + forward.Y * ahead + side.Y * across);
        }

        float halfWidth = Math.Max(0f, width) / 2f;
        float back = Math.Max(0f, depth);
        // Five points must have readable heights: both front ends of the line, and the middle and
        // both ends of its rear at depth; Read covers the front middle. Negative width or depth
        // counts as zero.
        foreach (Spot corner in new[] { At(0f, halfWidth), At(0f, -halfWidth), At(-back, 0f), At(-back, halfWidth), At(-back, -halfWidth) })
        {
            float? height = heightAt(corner.X, corner.Y);
            if (!height.HasValue || !IsFinite(height.Value))
                return false;
        }
        return true;
    }

    private static bool HasRoom(Spot place, Spot enemy, float width, float depth, Func<float, float, bool> inField)
    {
        Spot forward = Towards(place, enemy);
        Spot side = new Spot(-forward.Y, forward.X);
        Spot At(float ahead, float across)
        {
            return new Spot(place.X + forward.X * ahead + side.X * across, place.Y + forward.Y * ahead + side.Y * across);
        }

        float halfWidth = Math.Max(0f, width) / 2f;
        float back = Math.Max(0f, depth);
        float edge = KeepsFromTheEdgeMetres;
        // The same five points, pushed KeepsFromTheEdgeMetres out sideways at the front and
        // backward at the rear; nothing ahead of the front is tested.
        foreach (Spot corner in new[] { At(0f, halfWidth + edge), At(0f, -halfWidth - edge), At(-back - edge, 0f), At(-back - edge, halfWidth), At(-back - edge, -halfWidth) })
        {
            if (!inField(corner.X, corner.Y))
                return false;
        }
        return true;
    }

    public static bool JoinsWhereItStands(float metresFromMainFoot)
    {
        return metresFromMainFoot <= JoinsWithinMetres;
    }

    public static bool ShieldWallNow(HoldKind kind, bool hasShields)
    {
        return hasShields && kind == HoldKind.Hold;
    }

    /// <summary>Keeps the current facing unless it has turned too far from the enemy.</summary>
    public static Spot Facing(Spot current, Spot here, Spot enemy)
    {
        Spot towards = Towards(here, enemy);
        // Small drifts keep the old facing, so the line turns only once it is well off the enemy
        // direction.
        if (current.X * towards.X + current.Y * towards.Y < TurnsBelowCosine)
            return towards;
        return current;
    }

    public static Spot Towards(Spot from, Spot to)
    {
        float distance = Distance(from, to);
        // Points closer than 0.001 have no direction; a fixed unit vector along X is returned so
        // callers always get unit length.
        if (distance < 0.001f)
            return new Spot(1f, 0f);
        return new Spot((to.X - from.X) / distance, (to.Y - from.Y) / distance);
    }

    internal static float Distance(Spot one, Spot other)
    {
        float dx = one.X - other.X;
        float dy = one.Y - other.Y;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    private static GroundRead? Read(Spot place, Spot enemy, float width, Func<float, float, float?> heightAt)
    {
        float? own = heightAt(place.X, place.Y);
        if (!own.HasValue || !IsFinite(own.Value))
            return null;

        float height = own.Value;
        Spot forward = Towards(place, enemy);
        Spot side = new Spot(-forward.Y, forward.X);
        // Readings that are missing or not finite fall back to the place's own height, so they
        // count as level ground.
        float near = HeightOr(height, place, forward, LooksAheadNearMetres, heightAt);
        float far = HeightOr(height, place, forward, LooksAheadFarMetres, heightAt);
        float left = HeightOr(height, place, side, width / 2f, heightAt);
        float right = HeightOr(height, place, side, -width / 2f, heightAt);
        // Example: own 20, near 14, far 10 give command 20 - 12 = 8 and near fall 6; sides 22 and
        // 17 give tilt (2 + 3) / 2 = 2.5 and score 8 - 1.25 = 6.75.
        float command = height - (near + far) / 2f;
        float tilt = (Math.Abs(left - height) + Math.Abs(right - height)) / 2f;
        return new GroundRead(command, command - tilt * TiltShare, height - near, tilt);
    }

    private static float HeightOr(float own, Spot place, Spot along, float metres, Func<float, float, float?> heightAt)
    {
        float? height = heightAt(place.X + along.X * metres, place.Y + along.Y * metres);
        if (!height.HasValue || !IsFinite(height.Value))
            return own;
        return height.Value;
    }

    internal static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Command is height over the ground ahead, Score is command less the tilt share, NearFall is
    /// the drop to the near point and Tilt is the mean sideways difference.
    /// </summary>
    private readonly record struct GroundRead(float Command, float Score, float NearFall, float Tilt);
}

/// <summary>A regiment holding a place: stays, leaves the fight alone, or goes back to it.</summary>
public sealed class HoldingRegiment
{
    public HoldingRegiment(Spot place)
    {
        Place = place;
    }

    public Spot Place { get; private set; }

    public void MoveTo(Spot place)
    {
        Place = place;
    }

    public HoldKind Next(Spot at, float nearestEnemyGap, bool fighting)
    {
        // Arrival is checked first, so a regiment at its place holds even while fighting.
        if (HoldTheGround.Distance(at, Place) <= HoldTheGround.ArrivedMetres)
            return HoldKind.Hold;
        if (fighting)
            return HoldKind.LeaveAlone;
        // The place moves to where the regiment stands, so later calls hold there too.
        if (nearestEnemyGap <= HoldTheGround.CaughtMetres)
        {
            Place = at;
            return HoldKind.Hold;
        }
        return HoldKind.GoToPlace;
    }
}

/// <summary>How long a stand has waited, been shot at or fought, and when it ends.</summary>
public sealed class TheStand
{
    private float _waitingSince;
    /// <summary>
    /// NaN marks a reading not yet taken: no nearest gap recorded, no fire, no fight.
    /// </summary>
    private float _nearest = float.NaN;
    private float _shotAtSince = float.NaN;
    private float _fightSince = float.NaN;
    private float _lastFight = float.NaN;

    public TheStand(float now)
    {
        _waitingSince = now;
    }

    public StandEnd End { get; private set; }

    /// <summary>
    /// End keeps its default value until an end rule sets it, and once set nothing here changes it.
    /// </summary>
    public bool Over => End != default;

    public void Reached(float now)
    {
        // Arriving restarts the wait and clears the nearest gap and fire timer, but leaves fight
        // timing alone.
        _waitingSince = now;
        _nearest = float.NaN;
        _shotAtSince = float.NaN;
    }

    public void CounterAttack()
    {
        if (!Over)
            End = StandEnd.CounterAttack;
    }

    public bool Fighting(float now)
    {
        return !float.IsNaN(_lastFight) && now - _lastFight <= HoldTheGround.ReservesLullSeconds;
    }

    public void Tick(float now, float nearestGap, bool fighting, bool underFire)
    {
        if (Over)
            return;

        if (fighting)
        {
            // A new fight period starts on the first fight or after a pause longer than
            // ReservesLullSeconds; shorter pauses keep the old start.
            if (float.IsNaN(_fightSince) || now - _lastFight > HoldTheGround.ReservesLullSeconds)
                _fightSince = now;
            _lastFight = now;
        }

        // The nearest gap is recorded the first time and then only when it drops by more than
        // ClosingMetres, so a slow approach adds up: against 100, gaps of 97 then 94 count as
        // closing on the 94.
        bool closing = !float.IsNaN(_nearest) && nearestGap < _nearest - HoldTheGround.ClosingMetres;
        if (float.IsNaN(_nearest) || closing)
            _nearest = nearestGap;

        // Any sign of the enemy coming restarts the wait and clears the fire timer.
        if (fighting || closing || nearestGap <= HoldTheGround.ComingMetres)
        {
            _waitingSince = now;
            _shotAtSince = float.NaN;
            return;
        }

        if (underFire)
        {
            if (float.IsNaN(_shotAtSince))
                _shotAtSince = now;
            // Fire must go on without a break; a tick without fire clears the timer below.
            if (now - _shotAtSince >= HoldTheGround.UnderFireSeconds)
            {
                End = StandEnd.OnlyShotAt;
                return;
            }
        }
        else
        {
            _shotAtSince = float.NaN;
        }

        // Fire alone does not restart the wait, so a stand under fire can still end as NobodyCame.
        if (now - _waitingSince >= HoldTheGround.WaitSeconds)
            End = StandEnd.NobodyCame;
    }

    public bool GoesFor(float now, float gap, bool inTheLine = false)
    {
        // Settled in means the fight is current and began at least ReservesWaitSeconds ago:
        // fighting since 100 with the last fight at 135, at 140 a reserve goes for enemies within
        // 200 and a line regiment for those within 60.
        bool settledIn = !float.IsNaN(_fightSince) && now - _lastFight <= HoldTheGround.ReservesLullSeconds && now - _fightSince >= HoldTheGround.ReservesWaitSeconds;
        float reach = inTheLine
            ? settledIn ? HoldTheGround.LineHelpsMetres : HoldTheGround.LineReachMetres
            : settledIn ? HoldTheGround.ReservesReachMetres : HoldTheGround.ReachMetres;
        return gap <= reach;
    }
}

/// <summary>What an order asks of one horse archer regiment.</summary>
/// <param name="Kind">What to do.</param>
/// <param name="Place">Where to be once there.</param>
/// <param name="Facing">Which way to face once there.</param>
public readonly record struct HorseArcherOrder(HorseArcherOrderKind Kind, Spot Place = default, Spot Facing = default);
