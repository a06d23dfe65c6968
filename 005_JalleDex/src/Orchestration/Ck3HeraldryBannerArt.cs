using System.Security.Cryptography;

namespace JalleDex.Orchestration;

/// <summary>
/// JalleDex's own banner art in the form the painter paints from: the CK3 heraldry pack's decoded masks
/// (each its material's atlas and the slot the material meta gives it), and Bannerlord's palette.
/// </summary>
/// <remarks>A mask whose material the pack does not carry is absent, as is an atlas that cannot be read or whose hash disagrees.</remarks>
public sealed class Ck3HeraldryBannerArt : IBannerlordBannerArt
{
    /// <summary>How many decoded atlases may stay resident before the cache is cleared.</summary>
    private const int KeptAtlases = 48;

    private readonly IReadOnlyDictionary<int, BannerlordBannerColor> _colors;
    private readonly string _directory;
    private readonly Dictionary<int, (Ck3HeraldryPackMaterial Material, int TextureIndex)> _icons = new();
    private readonly Dictionary<string, DdsImage> _atlases = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Binds the pack beside its manifest with Bannerlord's palette, indexing which material each pack icon's slot bears.</summary>
    public Ck3HeraldryBannerArt(Ck3HeraldryPackCatalog pack, BannerlordBannerCatalog palette)
    {
        ArgumentNullException.ThrowIfNull(pack);
        ArgumentNullException.ThrowIfNull(palette);
        _directory = pack.Directory;
        _colors = palette.Colors;
        Fingerprint = pack.Manifest.SourceFingerprint;
        var materials = new Dictionary<string, Ck3HeraldryPackMaterial>(StringComparer.Ordinal);
        foreach (var material in pack.Manifest.Materials)
            materials.TryAdd(material.Name, material);
        foreach (var mask in pack.Manifest.Masks)
        {
            // A mask naming a material the pack lacks is dropped, so TryIcon reports its icon as
            // absent.
            if (materials.TryGetValue(mask.MaterialName, out var material))
                _icons[mask.IconId] = (material, mask.TextureIndex);
        }
    }

    /// <summary>The source fingerprint this art was minted for.</summary>
    public string Fingerprint { get; }

    /// <summary>Whether this art belongs to the given heraldry build.</summary>
    public bool Matches(string heraldryFingerprint) =>
        !string.IsNullOrWhiteSpace(Fingerprint) &&
        string.Equals(heraldryFingerprint, Fingerprint, StringComparison.OrdinalIgnoreCase);

    /// <summary>One of Bannerlord's colours by its palette id.</summary>
    public bool TryColor(int colorId, out BannerlordRgb color)
    {
        if (_colors.TryGetValue(colorId, out var entry))
        {
            color = entry.Rgb;
            return true;
        }
        color = default;
        return false;
    }

    /// <summary>The atlas and slot of one of Bannerlord's emblems a JalleDex mask speaks for.</summary>
    public bool TryIcon(int iconId, out DdsImage? atlas, out int textureIndex)
    {
        atlas = null;
        textureIndex = 0;
        if (!_icons.TryGetValue(iconId, out var entry))
            return false;
        if (!_atlases.TryGetValue(entry.Material.Name, out var image))
        {
            // The whole cache is cleared at 48 atlases rather than evicting a single one.
            if (_atlases.Count >= KeptAtlases)
                _atlases.Clear();
            image = Load(entry.Material);
            // A failed load is cached as null, so it is not reread until the cache is next
            // cleared.
            _atlases[entry.Material.Name] = image;
        }
        if (image == null)
            return false;
        atlas = image;
        textureIndex = entry.TextureIndex;
        return true;
    }

    private DdsImage? Load(Ck3HeraldryPackMaterial material)
    {
        try
        {
            var full = Path.GetFullPath(Path.Combine(_directory, material.File));
            var bytes = File.ReadAllBytes(full);
            // A blank hash skips the check. The comparison ignores case because ToHexString gives
            // uppercase.
            if (!string.IsNullOrWhiteSpace(material.Sha256) &&
                !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), material.Sha256, StringComparison.OrdinalIgnoreCase))
                return null;
            return DdsCodec.Decode(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                        or NotSupportedException or InvalidDataException)
        {
            return null;
        }
    }
}
