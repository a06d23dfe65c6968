using System.Collections.Generic;
using System.Xml.Linq;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>
/// Assembled flavour data for one CK3 tier: <c>Items</c> carries the essences/flavor rooms of every aggregated file
/// plus the ACU uniforms block; <c>List</c> is the CSV-derived <see cref="FlavourPack"/>; <c>Art</c> is the
/// per-template CMA asset keys; <c>Worn</c> is the vanilla worn-template id list per component and gear class —
/// all optional inputs of <see cref="FlavourGenerator.Generate"/>.
/// </summary>
internal sealed record FlavourBuild(
    XElement Items,
    FlavourPack List,
    IReadOnlyList<string> Art,
    IReadOnlyDictionary<string, IReadOnlyList<int>> Worn);
