using JalleDex.Core;

namespace JalleDex.Ck3;


/// <summary>One candidate entry. Empty lists mean no restriction.</summary>
public sealed record FlavorEntry(
    string Key,
    string? Type,
    string? Gender,
    string? Special,
    string? Tier,
    int Priority,
    IReadOnlyList<string> Governments,
    IReadOnlyList<string> NameLists,
    IReadOnlyList<string> Heritages,
    IReadOnlyList<string> Titles,
    bool Unevaluable,
    string? DomicileType = null,
    string? Flag = null);
