using JalleDex.Core;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.LateCultures;

namespace JalleDex.Orchestration.Installs;

/// <summary>Late Cultures and the culture flavour packs as one queue: the
/// packs that still need preparing.</summary>
public static class CulturePacksToPrepare
{
    /// <summary>The culture packs to prepare, from the statuses passed in:
    /// Late Cultures when it has sources but is not ready or lacks its
    /// shaders, and each flavour pack that is not prepared, outdated, or
    /// ready without its shaders.</summary>
    public static IReadOnlyList<string> Of(bool lateOn, LateCulturesStatus? late, bool lateShaders, bool flavourOn, IReadOnlyDictionary<string, FlavourPackStatus>? flavour, ISet<string>? flavourShaders)
    {
        var queue = new List<string>();
        // Late Cultures needs at least one source module, and is then queued when it is not ready
        // or its shaders are missing.
        if (lateOn && late is { SourceModules.Count: > 0 } && (!late.Ready || !lateShaders))
        {
            queue.Add("JalleDexLateCultures");
        }
        // The Late Cultures result is still returned when flavour packs are off or have no
        // statuses.
        if (!flavourOn || flavour == null)
        {
            return queue;
        }
        // The queue follows CultureFlavourAddOns order, and an id without a status is skipped.
        foreach (var id in BannerlordModuleFolder.CultureFlavourAddOns)
        {
            if (!flavour.TryGetValue(id, out var pack))
            {
                continue;
            }
            var notInTheBuild = pack.State is FlavourPackState.NotPrepared or FlavourPackState.Outdated;
            // NotPrepared and Outdated packs are always queued. A Ready pack is queued when the
            // shader set is null or lacks its id, and any other state is skipped.
            if (!notInTheBuild && (pack.State != FlavourPackState.Ready || flavourShaders != null && flavourShaders.Contains(id)))
            {
                continue;
            }
            queue.Add(id);
        }
        return queue;
    }
}
