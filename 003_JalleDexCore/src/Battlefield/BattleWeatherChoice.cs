namespace JalleDex.Core.Battlefield;

/// <summary>
/// What a battle's conditions become once this module has finished with them, and
/// why. Nulls are caller defaults, not conditions.
/// </summary>
/// <param name="Why">
/// A tag's name, or null when the module has nothing to say.
/// </param>
public sealed record BattleWeatherChoice(
    string? Season, float? Rain, float? Snow, string? Atmosphere, string? Why)
{
    /// <summary>
    /// Why alone doesn't count, so a choice carrying only a reason changes nothing.
    /// </summary>
    public bool Changes => Season is not null || Rain is not null || Snow is not null || Atmosphere is not null;
}
