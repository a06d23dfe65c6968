using JalleDex.Core.Ck3;

namespace JalleDex.Core.Mapping;

/// <summary>Finds and reads the troop mapping, the troop-pack folders and the culture flavours.</summary>
public static class MappingLoader
{
    private const string Resource = "JalleDex.TroopMapping.json";

    /// <summary>A mapping the player keeps in the data folder; without it the built-in one is used.</summary>
    public static string DefaultPath() => JalleDexPaths.File("troop-mapping.json");

    public static (TroopMapping? Mapping, IReadOnlyList<Issue> Issues) Load(string path)
    {
        var issues = new List<Issue>();
        try
        {
            string json;
            if (File.Exists(path)) json = File.ReadAllText(path);
            else
            {
                using var stream = typeof(MappingLoader).Assembly.GetManifestResourceStream(Resource)
                    ?? throw new FileNotFoundException("the built-in troop mapping is missing", Resource);
                using var reader = new StreamReader(stream);
                json = reader.ReadToEnd();
            }
            return (TroopMapping.Parse(json), issues);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or FormatException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            issues.Add(new Issue(IssueSeverity.Error, 0, $"the troop mapping at {path} could not be read: {ex.Message}"));
            return (null, issues);
        }
    }

    /// <summary>A module's ModuleData folder, or null when Bannerlord or the module is not there.</summary>
    public static string? AddOnModuleDataPath(string? bannerlordInstallRoot, string moduleId)
    {
        if (string.IsNullOrWhiteSpace(bannerlordInstallRoot) || string.IsNullOrWhiteSpace(moduleId)) return null;
        var module = string.Equals(moduleId, BannerlordModuleFolder.JalleDex, StringComparison.OrdinalIgnoreCase)
            ? JalleDexModuleLocation.Folder(bannerlordInstallRoot!)
            : Path.Combine(bannerlordInstallRoot!, "Modules", moduleId);
        var data = Path.Combine(module, "ModuleData");
        return Directory.Exists(data) ? data : null;
    }

    /// <summary>A module's troop-pack root (ModuleData/packs), or null.</summary>
    public static string? AddOnPacksPath(string? bannerlordInstallRoot, string moduleId) =>
        AddOnModuleDataPath(bannerlordInstallRoot, moduleId) is { } data && Directory.Exists(Path.Combine(data, "packs"))
            ? Path.Combine(data, "packs") : null;

    /// <summary>JalleDex's own packs, then each add-on's, in the order given.</summary>
    public static IReadOnlyList<string> PackRoots(string? bannerlordInstallRoot, IEnumerable<string>? addOns) =>
        new[] { BannerlordModuleFolder.JalleDex }.Concat(addOns ?? Array.Empty<string>())
            .Select(id => AddOnPacksPath(bannerlordInstallRoot, id)).Where(path => path is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList()!;

    /// <summary>The culture flavours of the add-ons, in the order given.</summary>
    public static (CultureFlavours Flavours, IReadOnlyList<Issue> Issues) Flavours(string? bannerlordInstallRoot, IEnumerable<string>? addOns) =>
        CultureFlavourFile.LoadAll((addOns ?? Array.Empty<string>())
            .Select(id => (Module: id, Folder: AddOnModuleDataPath(bannerlordInstallRoot, id)))
            .Where(item => item.Folder is not null)
            .Select(item => (item.Module, item.Folder!)).ToList());
}
