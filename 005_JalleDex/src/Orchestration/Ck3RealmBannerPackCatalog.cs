using System.Text.Json;
using System.Text.Json.Serialization;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// <summary>The prebuilt realm banner pack (realm-banners-v4.json): one Bannerlord banner code per realm title, era and culture.</summary>
public sealed class Ck3RealmBannerPackCatalog
{
    private const string PackFile = "realm-banners-v4.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Dictionary<(string TitleKey, Ck3RealmBannerEra Era, Ck3RealmBannerCulture Culture), Ck3RealmBannerPackEntry> _entries;

    private Ck3RealmBannerPackCatalog(string directory, Ck3RealmBannerPackManifest manifest,
        Dictionary<(string, Ck3RealmBannerEra, Ck3RealmBannerCulture), Ck3RealmBannerPackEntry> entries)
    {
        Directory = directory;
        Manifest = manifest;
        _entries = entries;
    }

    public string Directory { get; }

    public Ck3RealmBannerPackManifest Manifest { get; }

    public int TitleCount => Manifest.TitleCount;

    public int EntryCount => Manifest.EntryCount;

    /// <summary>The titles that are realms: counties, duchies, kingdoms and empires.</summary>
    public static bool IsSupportedRealmTitle(string titleKey) =>
        titleKey is not null && (titleKey.StartsWith("c_", StringComparison.Ordinal) || titleKey.StartsWith("d_", StringComparison.Ordinal)
                                 || titleKey.StartsWith("k_", StringComparison.Ordinal) || titleKey.StartsWith("e_", StringComparison.Ordinal));

    public static string SerializeManifest(Ck3RealmBannerPackManifest manifest) => JsonSerializer.Serialize(manifest, Json);

    public static bool TryLoad(out Ck3RealmBannerPackCatalog? catalog, out string problem) =>
        TryLoad(Ck3HeraldryPackPath.DefaultDirectory, out catalog, out problem);

    /// <summary>Reads the pack in <paramref name="directory"/>; false, with why, when there is none or it cannot be used.</summary>
    public static bool TryLoad(string directory, out Ck3RealmBannerPackCatalog? catalog, out string problem)
    {
        catalog = null;
        string path = Path.Combine(directory, PackFile);
        Ck3RealmBannerPackManifest? manifest;
        try
        {
            if (!File.Exists(path))
            {
                problem = "no prebuilt realm banner pack is at " + directory;
                return false;
            }
            manifest = JsonSerializer.Deserialize<Ck3RealmBannerPackManifest>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or ArgumentException)
        {
            problem = "the realm banner pack could not be read: " + ex.Message;
            return false;
        }
        if (manifest is null || manifest.Version != 4 || manifest.Entries is null || manifest.Entries.Count != manifest.EntryCount)
        {
            problem = "the realm banner pack is not a complete version-4 pack";
            return false;
        }
        var entries = new Dictionary<(string, Ck3RealmBannerEra, Ck3RealmBannerCulture), Ck3RealmBannerPackEntry>();
        foreach (var entry in manifest.Entries)
        {
            if (entry is null || string.IsNullOrWhiteSpace(entry.Code) || !entries.TryAdd((entry.TitleKey, entry.Era, entry.Culture), entry))
            {
                problem = "the realm banner pack holds an empty or repeated entry";
                return false;
            }
        }
        catalog = new Ck3RealmBannerPackCatalog(directory, manifest, entries);
        problem = string.Empty;
        return true;
    }

    /// <summary>The banner of <paramref name="titleKey"/> for the culture and campaign year of the fight; false, with why, when the pack has none.</summary>
    public bool TryResolve(string titleKey, string? culture, int? campaignYear, ref Ck3RealmBannerPackEntry? entry, ref string? noEntry)
    {
        var context = Ck3RealmBannerContext.For(culture, campaignYear);
        if (_entries.TryGetValue((titleKey, context.Era, context.Culture), out var found))
        {
            entry = found;
            noEntry = null;
            return true;
        }
        entry = null;
        noEntry = $"the realm banner pack has no banner for {titleKey} ({context.Era}, {context.Culture})";
        return false;
    }
}
