using System.Collections.Generic;

namespace JalleDex.Ck3;

/// <summary>One selector of the archery effect plan</summary>
public sealed record Ck3ArcherySelector( long Selector, long CandidateBuilder, long Children, long SaveEffect, uint Place, uint SaveKey );

/// <summary>CK3's archery activity effect, located for a plan</summary>
public sealed record Ck3ArcheryEffectPlan(
	int ActivityHandle, int PhaseIndex, long DatabaseGlobal, long ActivityDatabase, long ActivityAddress,
	long PhaseDefinition, long CompiledEffect, long OriginalVtable, long OriginalSelect,
	long BuildCandidates, long ExecuteChild,
	IReadOnlyList<Ck3ArcherySelector> Selectors, Ck3EffectLayout Layout )
{
	/// <summary>
	/// This is an init-only property with a default value, outside the positional list.
	/// Deconstruction skips it, but record equality still compares it.
	/// </summary>
	public int ActivityTag { get; init; } = 0x41637469;
}
