namespace JalleDex.Core.Battlefield;

/// <summary>
/// One graphics setting applied to battles: the option, its config key and the value it
/// is held to, as a ceiling, or as a floor where <c>Minimum</c> is set.
/// </summary>
public sealed record BattleGraphicsRule(string Option, string ConfigKey, float Value, bool Minimum = false)
{
    /// <summary>
    /// With a Value of 2 and a current of 3, a ceiling gives 2 and a floor keeps 3.
    /// </summary>
    public float Apply(float current) => Minimum ? System.Math.Max(current, Value) : System.Math.Min(current, Value);
}
