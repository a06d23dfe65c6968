namespace JalleDex.Orchestration;

/// <summary>How a TPAC resource segment's pixels are stored.</summary>
internal enum StorageFormat : byte { Raw = 0 }
