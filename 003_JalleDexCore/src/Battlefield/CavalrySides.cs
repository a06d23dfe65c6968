namespace JalleDex.Core.Battlefield;

// ADR-027, Cavalry a commanders who is not with them (#690). From picking wings on the map: one to
// the left of the middle of the battle, one to the right, faster where they are going to get between
// the two (ADR-024). By picking wings, but only becomes one for incoming armies, and is hidden for now.
//
// A horseman has no side of his own -- Transport.PickSideTargets ranks the field for the nearest enemy
// infantry regardless of side -- so his side is worked out when he is ordered out, from the direction
// between his army and his target: to the left of the lie of the battle, or to the right of it. "Left" and "right" are right and left to him going forward, so
// what his order names as the left wing comes off to the right of his battle; DefendingKingdoms -- 
// Dukedoms works both sides the same way round when it tells a player which wing they are taking, and picks the rest, so an
// order is read the way the player was shown it. With no field to read the sides off -- a place that has
// not yet set up its own battlefield -- he keeps his side of 0.88.1's split.

/// <summary>
/// Which side of a battlefield a spot is on -- to the left or the right of the line of the battle,
/// looking the way the army is getting between the two armies. Over two axes ADR-001's flat plane
/// carries anyway.
/// </summary>
public static class CavalrySides
{
    /// <summary>
    /// Twenty swords across -- a wide battle line for the men on foot, so a horseman who is under
    /// orders is spoken for only by an enemy this close rather than one who merely holds the army's
    /// own side. He still rides in where he is going; he simply does not hand his power over to be
    /// shared while he does.
    /// </summary>
    public const float SideBySideMetres = 10f;

    /// <summary>
    /// How far across the battle line a spot is, along the line the armies face each other over.
    /// Positive is to the right of the lie of the battle going forward. Zero-centred at the point
    /// the two armies cross standing in.
    /// </summary>
    public static float Across(float middleX, float middleY, float leftX, float leftY, float x, float y)
    {
        // This is the dot product of the offset from the middle with (leftX, leftY), positive
        // along that direction. It is in metres, and so comparable with SideBySideMetres, only if
        // that direction has unit length. Example: middle (0,0), direction (1,0) and spot (3,4)
        // give 3.
        return (x - middleX) * leftX + (y - middleY) * leftY;
    }

    /// <summary>
    /// True where the left wing is on the right-hand side of the line and the right wing on the
    /// left-hand -- whether a right-hand side has been kept standing so long that the two wings have
    /// to change places rather than swap over side by side. In 0.88.1 the left
    /// side never had to change -- only the wing sent there crossed -- because a side was the
    /// rider's own to keep; cavalry under orders are kept to one side instead, and two that have
    /// been, or were ordered to, switch sides cross like the men on foot do (ADR-012).
    /// </summary>
    public static bool ChangePlaces(float leftWingAcross, float rightWingAcross)
    {
        // The wings must be more than SideBySideMetres out of order: left -15 with right 0 is
        // true, and exactly 10 apart is false. The finite check matters for infinity, which would
        // otherwise compare true; NaN already compares false.
        return Finite(leftWingAcross) && Finite(rightWingAcross) && leftWingAcross < rightWingAcross - SideBySideMetres;
    }

    /// <summary>
    /// True where a spot is far enough across to its wing's right that the other wing is foul to
    /// fight the way its order meant -- sitting out a horse, stood as the men on foot are, broken,
    /// dead -- and the army has no other, so the rider who is under orders may keep to the defensive
    /// after all, standing across it rather than coming down it.
    /// </summary>
    public static bool OnlyWingKeepsTheRight(float across)
    {
        // The test is strict: -10 is false and -10.5 is true. Negative infinity would pass without
        // the finite check.
        return Finite(across) && across < -SideBySideMetres;
    }

    /// <summary>
    /// float.IsFinite is not available on .NET Standard 2.0, hence this helper.
    /// </summary>
    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
