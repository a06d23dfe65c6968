using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.LateCultures;

namespace JalleDex.Host;

// One look at a Bannerlord's culture packs: the late cultures and the flavour packs, and whose shaders are prepared.
internal sealed record CulturePacksLook(
    string Root,
    LateCulturesStatus Late,
    bool LateShaders,
    IReadOnlyDictionary<string, FlavourPackStatus> Flavour,
    ISet<string> FlavourShaders);
