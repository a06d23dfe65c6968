namespace JalleDex.Core.Battlefield;

/// <summary>A group the player has not put on the field.</summary>
public sealed record OutsideGroup(
    int Slot, PhysicalClass Class, bool AiControlled, bool Committed,
    bool HasPlace, bool InTheFight, int? KeptBy = null,
    float X = 0f, float Y = 0f);
