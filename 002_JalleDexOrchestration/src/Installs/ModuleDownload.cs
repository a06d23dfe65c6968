namespace JalleDex.Orchestration.Installs;

/// <summary>One workshop module's files: the module's id, its version, the folder name it is kept under,
/// and for each file its relative path, byte size and signature.</summary>
public sealed record ModuleDownload(string ModuleId, string Version, string FolderName,
    IReadOnlyList<(string Path, long Size, string Signature)> Files);
