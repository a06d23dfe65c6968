using JalleDex.Core;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration;

/// <summary>
/// A generated realm banner catalog and the issues found while generating it.
/// </summary>
public sealed record RealmBannerGeneration(
    RealmBannerCatalog Catalog,
    IReadOnlyList<Issue> Issues);
