namespace JalleDex.Orchestration;

/// <summary>Puts a finished file in place of another in one step, so a reader sees the old file whole or the new one whole.</summary>
internal static class Ck3HeraldryAtomicFiles
{
    public static void Replace(string finished, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        if (File.Exists(destination)) File.Replace(finished, destination, null, ignoreMetadataErrors: true);
        else File.Move(finished, destination);
    }
}

public static partial class Ck3HeraldryPackBuilder
{
    private static void ReplaceAtomic(string finished, string destination) => Ck3HeraldryAtomicFiles.Replace(finished, destination);
}

public static partial class Ck3HeraldryPackageInstaller
{
    private static void Publish(string finished, string destination) => Ck3HeraldryAtomicFiles.Replace(finished, destination);
}

public static partial class Ck3HeraldryPrivatePackageBuilder
{
    private static void Publish(string finished, string destination) => Ck3HeraldryAtomicFiles.Replace(finished, destination);
}
