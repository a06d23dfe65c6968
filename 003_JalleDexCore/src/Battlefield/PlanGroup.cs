namespace JalleDex.Core.Battlefield;

/// <summary>A group Bannerlord's plan orders, as the decision sees it.</summary>
public sealed record PlanGroup(
    int Slot, PhysicalClass Class, bool InTheFight,
    float X = 0f, float Y = 0f, bool Charging = false);
