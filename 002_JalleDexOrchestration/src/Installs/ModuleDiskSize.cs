namespace JalleDex.Orchestration.Installs;

/// <summary>
/// What a folder occupies, by walking it.
/// </summary>
public static class ModuleDiskSize
{
    /// <summary>The number of bytes of every file under <paramref name="folder"/>, in whatever subfolder;
    /// reparse points and entries that cannot be read are skipped. Zero when the folder does not
    /// exist.</summary>
    public static long Of(string folder)
    {
        if (!Directory.Exists(folder)) return 0;
        // Reparse points are neither counted nor followed, so linked folders add nothing and
        // cannot loop. Entries that cannot be read are skipped instead of throwing.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = true,
        };
        long bytes = 0;
        // Adds each file's length, not the space the disk allocates for it.
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options)) bytes += file.Length;
        return bytes;
    }
}
