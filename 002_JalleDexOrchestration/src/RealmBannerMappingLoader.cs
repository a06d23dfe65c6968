using JalleDex.Core;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration;

/// <summary>
/// Reads the reviewed realm banners the player keeps in the data folder: a JSON object of CK3 title key to
/// Bannerlord banner code. Without the file no title has a reviewed banner.
/// </summary>
public static class RealmBannerMappingLoader
{
    public static string DefaultPath() => JalleDexPaths.File("realm-banner-mapping.json");

    public static (RealmBannerCatalog Catalog, IReadOnlyList<Issue> Issues) Load(string path)
    {
        if (!File.Exists(path)) return (RealmBannerCatalog.Empty, []);
        try
        {
            var byTitle = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                ?? new Dictionary<string, string>();
            return (new RealmBannerCatalog(byTitle), []);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return (RealmBannerCatalog.Empty,
                [new Issue(IssueSeverity.Warning, 0, $"the reviewed realm banners at {path} could not be read ({ex.Message}), so none is used")]);
        }
    }
}
