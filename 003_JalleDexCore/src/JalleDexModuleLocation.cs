using System.Text.RegularExpressions;

namespace JalleDex.Core;

/// <summary>Where JalleDex's own Bannerlord module is: in the game's Modules folder, or a Steam Workshop copy.</summary>
public static class JalleDexModuleLocation
{
    private const string WorkshopAppId = "261550";

    /// <summary>Modules/JalleDex under the game, whether or not it is there.</summary>
    public static string InModules(string bannerlordRoot) =>
        Path.Combine(bannerlordRoot, "Modules", BannerlordModuleFolder.JalleDex);

    /// <summary>Every copy of the module, in the order the game reads them: Modules first, then workshop copies.</summary>
    public static IReadOnlyList<string> Copies(string bannerlordRoot)
    {
        var copies = new List<string>();
        if (string.IsNullOrWhiteSpace(bannerlordRoot)) return copies;
        var own = InModules(bannerlordRoot);
        if (File.Exists(Path.Combine(own, "SubModule.xml"))) copies.Add(own);
        try
        {
            // steamapps/common/<game> sits beside steamapps/workshop/content/<app>.
            var steamapps = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(bannerlordRoot).TrimEnd('\\', '/')));
            var workshop = steamapps is null ? null : Path.Combine(steamapps, "workshop", "content", WorkshopAppId);
            if (workshop is not null && Directory.Exists(workshop))
                copies.AddRange(Directory.GetDirectories(workshop).OrderBy(d => d, StringComparer.Ordinal)
                    .Where(d => string.Equals(ModuleId(d), BannerlordModuleFolder.JalleDex, StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
        return copies;
    }

    /// <summary>The copy the game reads first, or null when there is none.</summary>
    public static string? Find(string bannerlordRoot) => Copies(bannerlordRoot).FirstOrDefault();

    /// <summary>The copy found, else where it would be installed.</summary>
    public static string Folder(string bannerlordRoot) => Find(bannerlordRoot) ?? InModules(bannerlordRoot);

    /// <summary>The module's own version label from its SubModule.xml, or null.</summary>
    public static string? Version(string moduleFolder) => Attribute(moduleFolder, "Version");

    private static string? ModuleId(string moduleFolder) => Attribute(moduleFolder, "Id");

    private static string? Attribute(string moduleFolder, string element)
    {
        try
        {
            var text = File.ReadAllText(Path.Combine(moduleFolder, "SubModule.xml"));
            var match = Regex.Match(text, "<" + element + @"\s+value\s*=\s*""(?<v>[^""]*)""");
            return match.Success ? match.Groups["v"].Value : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
