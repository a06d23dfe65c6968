/*
 * Immutable records: one gathers the handles, addresses, vtable bytes, source location and layout
 * of a melee effect plan, the other pairs a plan with a reason.
 */
namespace JalleDex.Ck3;

public sealed record Ck3MeleeEffectPlan(
    int ActivityHandle,
    int PhaseIndex,
    long DatabaseGlobal,
    long ActivityDatabase,
    long ActivityAddress,
    long ActivityVtable,
    long PhaseDefinition,
    long PhaseVtable,
    long OnEnd,
    long ScriptedCall,
    long Template,
    long CompiledEffect,
    long Selector,
    long Branches,
    long AlphaBranch,
    long BetaBranch,
    long OriginalVtable,
    long OriginalExecute,
    long ExecuteBranch,
    byte[] VtableBytes,
    string SourceFile,
    int SourceLine,
    Ck3EffectLayout Layout)
{
    /// <summary>
    /// Set only by an object initializer or `with`; otherwise keeps this fixed default.
    /// </summary>
    public int ActivityTag { get; init; } = 1097036905;
}

/// <summary>
/// Why holds free text.
/// </summary>
public sealed record Ck3MeleeEffectReading(Ck3MeleeEffectPlan Plan, string Why);
