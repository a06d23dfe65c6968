using System.Security.Cryptography;
using System.Text.Json;

namespace JalleDex.Orchestration;

/// <summary>A realm's banner prepared from the arms CK3 showed: the arms' fingerprint, the Bannerlord code, and the heraldry pack it needs.</summary>
public sealed record LiveRealmBannerEntry(string Fingerprint, string Code, string? RequiredHeraldry);

/// <summary>
/// The realm banners prepared while CK3 ran, kept in the heraldry folder (live-realm-banners.json) for the
/// heraldry pack and Bannerlord banner catalogue they were drawn against.
/// </summary>
public static class LiveRealmBannerCache
{
    private const string CacheFile = "live-realm-banners.json";

    private sealed record Stored(int Version, string? Heraldry, string Bannerlord, Dictionary<string, LiveRealmBannerEntry> Banners);

    /// <summary>Bannerlord's banner catalogue as one hash, or null when it cannot be read.</summary>
    public static string? FingerprintOfBannerlord(string? bannerlordInstallRoot)
    {
        if (string.IsNullOrWhiteSpace(bannerlordInstallRoot)) return null;
        try
        {
            string icons = Path.Combine(bannerlordInstallRoot, "Modules", "Native", "ModuleData", "banner_icons.xml");
            if (!File.Exists(icons)) return null;
            using var stream = File.OpenRead(icons);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Keeps the banners; false with <paramref name="said"/> as the reason, else <paramref name="said"/> is the file written.</summary>
    public static bool TrySave(string directory, string? heraldryFingerprint, string? bannerlordFingerprint,
        IReadOnlyDictionary<string, LiveRealmBannerEntry> banners, out string? said)
    {
        if (bannerlordFingerprint is null)
        {
            said = "Bannerlord's banner catalogue could not be identified, so the prepared realm banners were not kept";
            return false;
        }
        try
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, CacheFile);
            JalleDex.Core.AtomicFile.WriteAllText(path, JsonSerializer.Serialize(
                new Stored(1, heraldryFingerprint, bannerlordFingerprint, banners.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal))));
            said = path;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            said = "the prepared realm banners could not be kept: " + ex.Message;
            return false;
        }
    }

    /// <summary>The kept banners, when they were drawn against this heraldry pack and this Bannerlord; else none, with why.</summary>
    public static IReadOnlyDictionary<string, LiveRealmBannerEntry> Load(string directory, string? heraldryFingerprint,
        string? bannerlordFingerprint, out string reason)
    {
        var none = new Dictionary<string, LiveRealmBannerEntry>(StringComparer.Ordinal);
        string path = Path.Combine(directory, CacheFile);
        try
        {
            if (!File.Exists(path))
            {
                reason = string.Empty;
                return none;
            }
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
            if (stored is null || stored.Version != 1 || stored.Banners is null)
            {
                reason = "the prepared realm banners are not in a form this version reads";
                return none;
            }
            if (!string.Equals(stored.Bannerlord, bannerlordFingerprint, StringComparison.Ordinal)
                || !string.Equals(stored.Heraldry, heraldryFingerprint, StringComparison.Ordinal))
            {
                reason = "the prepared realm banners were drawn against another heraldry pack or Bannerlord, so they are not used";
                return none;
            }
            reason = string.Empty;
            return new Dictionary<string, LiveRealmBannerEntry>(stored.Banners, StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            reason = "the prepared realm banners could not be read: " + ex.Message;
            return none;
        }
    }
}
