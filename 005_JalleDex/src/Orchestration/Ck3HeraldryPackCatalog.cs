using System.Text.Json;
using System.Text.Json.Serialization;
using JalleDex.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// <summary>
/// A generated heraldry pack as it lies in its folder: its manifest (manifest.json) and the Bannerlord mask each
/// CK3 texture channel was made into.
/// </summary>
public sealed class Ck3HeraldryPackCatalog
{
    private const string ManifestFile = "manifest.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Dictionary<Ck3HeraldryMaskKey, Ck3HeraldryPackMask> _masks;

    private Ck3HeraldryPackCatalog(string directory, Ck3HeraldryPackManifest manifest,
        Dictionary<Ck3HeraldryMaskKey, Ck3HeraldryPackMask> masks)
    {
        Directory = directory;
        Manifest = manifest;
        _masks = masks;
    }

    /// <summary>The pack's folder.</summary>
    public string Directory { get; }

    public Ck3HeraldryPackManifest Manifest { get; }

    public static string SerializeManifest(Ck3HeraldryPackManifest manifest) => JsonSerializer.Serialize(manifest, Json);

    /// <summary>The pack in the default folder.</summary>
    public static bool TryLoad(out Ck3HeraldryPackCatalog? catalog, out string problem) =>
        TryLoad(Ck3HeraldryPackPath.DefaultDirectory, out catalog, out problem);

    /// <summary>Reads the pack's manifest; false, with why, when there is none or it cannot be used.</summary>
    public static bool TryLoad(string directory, out Ck3HeraldryPackCatalog? catalog, out string problem)
    {
        catalog = null;
        string path = Path.Combine(directory, ManifestFile);
        Ck3HeraldryPackManifest? manifest;
        try
        {
            if (!File.Exists(path))
            {
                problem = "no generated CK3 heraldry pack is at " + directory;
                return false;
            }
            manifest = JsonSerializer.Deserialize<Ck3HeraldryPackManifest>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or ArgumentException)
        {
            problem = "the CK3 heraldry pack manifest could not be read: " + ex.Message;
            return false;
        }
        if (manifest is null || manifest.Version != 1 || manifest.Masks is null || manifest.Materials is null
            || string.IsNullOrWhiteSpace(manifest.BannerIconsFile))
        {
            problem = "the CK3 heraldry pack manifest is not a version-1 manifest";
            return false;
        }
        var masks = new Dictionary<Ck3HeraldryMaskKey, Ck3HeraldryPackMask>();
        foreach (var mask in manifest.Masks)
        {
            if (mask is null || !masks.TryAdd(new Ck3HeraldryMaskKey(mask.SourceKind, mask.SourceTexture, mask.Channel), mask))
            {
                problem = "the CK3 heraldry pack manifest names one texture channel twice";
                return false;
            }
        }
        catalog = new Ck3HeraldryPackCatalog(directory, manifest, masks);
        problem = string.Empty;
        return true;
    }

    /// <summary>The Bannerlord mask made from one channel of a CK3 texture.</summary>
    public bool TryGetMask(Ck3HeraldryAssetKind kind, string texture, Ck3HeraldryMaskChannel channel, out Ck3HeraldryPackMask mask) =>
        _masks.TryGetValue(new Ck3HeraldryMaskKey(kind, texture, channel), out mask!);

    /// <summary>Bannerlord's banner catalogue with the pack's generated icons added.</summary>
    public bool TryAugment(BannerlordBannerCatalog bannerlord, out BannerlordBannerCatalog generated, out string problem)
    {
        bool merged = bannerlord.TryWithIcons(
            Manifest.Masks.Select(mask => new BannerlordBannerIcon(mask.IconId, mask.MaterialName, mask.TextureIndex)).Distinct(),
            out var catalogue, out problem);
        generated = catalogue!;
        return merged;
    }
}
