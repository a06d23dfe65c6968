namespace JalleDex.Core.Battlefield;

using System.Globalization;

/// <summary>
/// Which patch of field a duel is fought on, and which way it faces.
/// </summary>
public readonly struct DuelSpot
{
    public DuelSpot(float x, float y, float facingX, float facingY)
    {
        X = x;
        Y = y;
        FacingX = facingX;
        FacingY = facingY;
    }

    public float X { get; }

    public float Y { get; }

    public float FacingX { get; }

    public float FacingY { get; }

    /// <summary>What the mod writes down. One serialisation, shared by both sides.</summary>
    public override string ToString()
    {
        // Invariant culture keeps the decimal point the same on every machine; F1 and F2 round, so
        // the text does not carry the exact floats.
        return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}) facing ({2:F2}, {3:F2})", X, Y, FacingX, FacingY);
    }
}
