namespace JalleDex.Core;

/// <summary>
/// The program's data folder: under the local application data, or, when that cannot be made, the
/// legacy folder in Documents that older builds used.
/// </summary>
public static class JalleDexPaths
{
    private const string PointerFile = "jalledex-data.txt";

    public static string LegacyRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "JalleDex");

    public static string DataRoot { get; }

    /// <summary>Why <see cref="DataRoot"/> is where it is.</summary>
    public static string Reason { get; }

    public static bool IsFallback { get; }

    static JalleDexPaths()
    {
        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalleDex");
        try
        {
            Directory.CreateDirectory(local);
            DataRoot = local;
            Reason = "the local application data folder";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            DataRoot = LegacyRoot;
            IsFallback = true;
            Reason = "JalleDex could not make its data folder " + local + " (" + ex.Message + "), so it keeps its data in " + LegacyRoot;
        }
    }

    /// <summary>A file directly in the data folder.</summary>
    public static string File(string name) => Path.Combine(DataRoot, name);

    /// <summary>A folder in the data folder, made if missing.</summary>
    public static string Folder(string name)
    {
        var folder = Path.Combine(DataRoot, name);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The battle request in the exchange folder that the Bannerlord module reads.</summary>
    public static string RequestFile() => Path.Combine(Folder("exchange"), "battle-request.json");

    /// <summary>Tells the module where the data folder is. Empty when written, else what went wrong.</summary>
    public static string WritePointer(string moduleRoot, string dataRoot)
    {
        try
        {
            var folder = Path.Combine(moduleRoot, "ModuleData");
            Directory.CreateDirectory(folder);
            AtomicFile.WriteAllText(Path.Combine(folder, PointerFile), dataRoot);
            return string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return ex.Message;
        }
    }
}
