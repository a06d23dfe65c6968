namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>One look at a Bannerlord's culture flavour packs: each pack's status, and the packs whose shaders are prepared.</summary>
public sealed record CultureFlavourState(string Root, IReadOnlyDictionary<string, FlavourPackStatus> Packs, ISet<string> ShadersPrepared);
