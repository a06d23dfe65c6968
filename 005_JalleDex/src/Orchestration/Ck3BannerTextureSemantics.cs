namespace JalleDex.Orchestration;

/// <summary>The family a CK3 banner mask belongs to, identified by source role rather than by texture-name wording.</summary>
public enum Ck3BannerTextureFamily
{
    /// <summary>JalleDex's solid designer tincture mask; paints whole in the tincture's own colour.</summary>
    Solid,

    /// <summary>The vanilla raven in Odin's age; paints whole in its own black.</summary>
    Raven,

    /// <summary>The vanilla longship masks; paints whole in the bearer colour CK3's legacy shader draws it in.</summary>
    Ship,

    /// <summary>The vanilla vertical stripes, which paint as the runtime multi-texture they are.</summary>
    VerticalStripes,

    /// <summary>A two-colour pattern; an emblem of it paints in its first colour alone.</summary>
    TwoColor,

    /// <summary>A three-colour pattern; a field of it takes its first colour for both shades.</summary>
    ThreeColor,
}

/// <summary>
/// The verified semantic of one reviewed CK3 banner texture: its source family, the Bannerlord asset it
/// corresponds to, and the exact resource and slot that approval is permitted to vouch for.
/// </summary>
/// <param name="Family">The reviewed source texture family.</param>
/// <param name="Role">Whether the proof may inspect Bannerlord's background palette or emblem atlas.</param>
/// <param name="BannerlordId">The Bannerlord background or emblem id.</param>
/// <param name="ExpectedResourceName">The installed resource name that is accepted for this reviewed id.</param>
/// <param name="ExpectedTextureIndex">The reviewed atlas slot for an emblem; null for a palette background.</param>
public readonly record struct Ck3BannerTextureSemantic(
	Ck3BannerTextureFamily Family,
	BannerlordBannerAssetRole Role,
	int BannerlordId,
	string ExpectedResourceName,
	int? ExpectedTextureIndex)
{
	/// <summary>Accepts only the exact installed resource this reviewed mapping names, including atlas slot when present.</summary>
	public bool TryValidateInstalledResource(BannerlordBannerCatalog catalog, out string problem)
	{
		// Any role other than Background is treated as an emblem.
		if (Role == BannerlordBannerAssetRole.Background)
		{
			if (!catalog.Backgrounds.TryGetValue(BannerlordId, out var background))
			{
				problem = $"Bannerlord background {BannerlordId} is not installed";
				return false;
			}

			if (!string.Equals(background.MeshName, ExpectedResourceName, StringComparison.Ordinal))
			{
				problem =
					$"Bannerlord background {BannerlordId} is '{background.MeshName}', not the reviewed '{ExpectedResourceName}'";
				return false;
			}

			problem = string.Empty;
			return true;
		}

		if (!catalog.Icons.TryGetValue(BannerlordId, out var icon))
		{
			problem = $"Bannerlord emblem {BannerlordId} is not installed";
			return false;
		}

		// With a null expected slot, the comparison is always unequal, so an emblem mapping must
		// name its slot.
		if (!string.Equals(icon.MaterialName, ExpectedResourceName, StringComparison.Ordinal)
			|| icon.TextureIndex != ExpectedTextureIndex)
		{
			problem =
				$"Bannerlord emblem {BannerlordId} is '{icon.MaterialName}' slot {icon.TextureIndex}, " +
				$"not the reviewed '{ExpectedResourceName}' slot {ExpectedTextureIndex}";
			return false;
		}

		problem = string.Empty;
		return true;
	}
}

/// <summary>The reviewed CK3 banner texture semantics; an unreviewed texture is unavailable.</summary>
public static class Ck3BannerTextureSemantics
{
	/// <summary>
	/// Keys ignore case. Both solid patterns map to background 11, and both ship textures map to
	/// emblem 333 slot 10.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, Ck3BannerTextureSemantic> Known =
		new Dictionary<string, Ck3BannerTextureSemantic>(StringComparer.OrdinalIgnoreCase)
		{
			["pattern_solid"] = new(
				Ck3BannerTextureFamily.Solid,
				BannerlordBannerAssetRole.Background,
				11,
				"banner_background_test_11",
				null),
			["pattern__solid_designer"] = new(
				Ck3BannerTextureFamily.Solid,
				BannerlordBannerAssetRole.Background,
				11,
				"banner_background_test_11",
				null),
			["ce_norse_odins_raven"] = new(
				Ck3BannerTextureFamily.Raven,
				BannerlordBannerAssetRole.Emblem,
				118,
				"custom_banner_icons_02",
				0),
			["ce_norse_longship_figureheads"] = new(
				Ck3BannerTextureFamily.Ship,
				BannerlordBannerAssetRole.Emblem,
				333,
				"custom_banner_icons_13",
				10),
			["ce_ship_lymphad"] = new(
				Ck3BannerTextureFamily.Ship,
				BannerlordBannerAssetRole.Emblem,
				333,
				"custom_banner_icons_13",
				10),
			["ce_vertical_stripes_08"] = new(
				Ck3BannerTextureFamily.VerticalStripes,
				BannerlordBannerAssetRole.Background,
				1,
				"banner_background_test_1",
				null),
		};

	/// <summary>Finds the reviewed semantic for a CK3 texture leaf or path, ignoring directories and the texture extension.</summary>
	public static bool TryResolve(string? ck3Texture, out Ck3BannerTextureSemantic semantic)
	{
		semantic = default;
		if (string.IsNullOrWhiteSpace(ck3Texture))
			return false;
		// For example, "gfx\\coat_of_arms\\ce_ship_lymphad.dds" reduces to the key
		// "ce_ship_lymphad".
		var key = ck3Texture.Trim().Replace('\\', '/');
		var slash = key.LastIndexOf('/');
		if (slash >= 0)
			key = key[(slash + 1)..];
		var dot = key.LastIndexOf('.');
		// Only the last extension is stripped. A leaf that starts with a dot keeps the dot.
		if (dot > 0)
			key = key[..dot];
		return Known.TryGetValue(key, out semantic);
	}
}
