namespace JalleDex.Core.Ck3;

// Where a victory has moved a court's grandeur level, and why.
public sealed record CourtGrandeur(
    CourtGrandeurKind Kind,
    string Why,
    int Level = 0,      // the court's level after the move, clamped at zero
    double Value = 0,   // the signed move that was CK3's to take
    double Expected = 0,// the move that was to follow from the winner's standing
    int RawLevel = 0,   // the level before the clamp; negative for a court below zero
    bool InGrace = false);
