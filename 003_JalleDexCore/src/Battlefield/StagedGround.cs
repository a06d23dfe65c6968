namespace JalleDex.Core.Battlefield;

/// <summary>
/// The note a staged battle's order carries about the ground it is fought on.
/// </summary>
public static class StagedGround
{
    /// <summary>
    /// Appended to a staged battle's order note: the requested terrain where the ground was honoured,
    /// and the fallback ground — with the terrain the request named, if any — where it fell back.
    /// </summary>
    public static string Describe(string? requestedTerrain, bool fellBack) =>
        fellBack
            ? $" (Swenryn Plains, {TerrainKind.Plain} - the request named no scene" +
              (string.IsNullOrWhiteSpace(requestedTerrain)
                  ? ")"
                  : $", so its {requestedTerrain} is not the ground being fought on)")
            : string.IsNullOrWhiteSpace(requestedTerrain)
                ? " (no terrain given)"
                : $" ({requestedTerrain})";
}
