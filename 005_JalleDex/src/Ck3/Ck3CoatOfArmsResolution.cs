using JalleDex.Core;

namespace JalleDex.Ck3;

/// <summary>CK3 title coat of arms 選擇規則的解析結果與相關 issue。</summary>
/// <summary>Result of resolving a CK3 title's coat-of-arms selection rules, with related issues.</summary>
public sealed record Ck3CoatOfArmsResolution(Ck3ResolvedCoatOfArms? CoatOfArms, IReadOnlyList<Issue> Issues)
{
    /// <summary>解析是否成功。</summary>
    /// <summary>Whether resolution succeeded.</summary>
    public bool Resolved => CoatOfArms is not null;
}
