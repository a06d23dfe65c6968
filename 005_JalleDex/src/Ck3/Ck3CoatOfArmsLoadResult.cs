using JalleDex.Core;

namespace JalleDex.Ck3;

/// <summary>CK3 coat of arms 目錄的載入結果與相關 issue。</summary>
/// <summary>Result of loading the CK3 coat of arms catalog, with related issues.</summary>
public sealed record Ck3CoatOfArmsLoadResult(Ck3CoatOfArmsCatalog? Catalog, IReadOnlyList<Issue> Issues);
