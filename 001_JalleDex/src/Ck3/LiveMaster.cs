/*
 * Immutable value record pairing a memory address with related numeric fields.
 */
namespace JalleDex.Ck3;

/// <summary>
/// When omitted, Lord defaults to -1 and LordTraced to false.
/// </summary>
public sealed record LiveMaster(long Address, int Men, int Handle, long Vtable, int ChunkIndex = 0, long SlotAddress = 0, int Lord = -1, bool LordTraced = false);
