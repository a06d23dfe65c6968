namespace JalleDex.Ck3;

/// <summary>選擇規則已套用後的 CK3 coat of arms 結果，可直接交給未來渲染器。</summary>
/// <summary>Resolved CK3 coat of arms result after selection rules, ready for a future renderer.</summary>
public sealed record Ck3ResolvedCoatOfArms(
    string TitleKey,
    string DefinitionKey,
    Ck3CoatOfArmsSelectionKind SelectionKind,
    string SelectionRule,
    Ck3CoatOfArmsDefinition Definition,
    IReadOnlyList<Ck3CoatOfArmsLayer> DrawLayers);
