/*
 * Defines the heraldry pack contract: a speech-result record, fixed limits and naming rules for
 * generated banner icon atlases, a validator for the generated BannerIcons XML, and helpers that
 * build paths to pack files. TryValidate checks a generated file against icon references the
 * caller supplies and reports the first mismatch as text. PackageMarkerMaterialName derives a
 * stable name from a source fingerprint. Ck3HeraldryPackPath resolves receipt, manifest and
 * package files either under the data root or inside an installed Bannerlord module. Every member
 * is stateless, and callers pass paths and expectations on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using JalleDex.Core;

namespace JalleDex.Core.Contract;

public sealed record ResultSpeech(string? HeroId, string? Name, string? Quality, int? Score, float? MoraleDelta, float? HealthMultiplier, int? Martial, int MartialPoints, int? Diplomacy, int DiplomacyPoints, IReadOnlyList<ResultSpeechTrait> Traits, int? TraitPoints, SpeechWithheld Withheld = SpeechWithheld.Unknown, int? MartialNeeded = null, bool SergeantsTookCommand = false)
{
	/// <summary>
	/// Re-declaring the positional Traits property replaces a null argument with an empty array, so
	/// consumers can enumerate Traits without a null check.
	/// </summary>
	public IReadOnlyList<ResultSpeechTrait> Traits { get; init; } = Traits ?? Array.Empty<ResultSpeechTrait>();
}
public sealed record Ck3HeraldryBannerIconReference(int IconId, string MaterialName, int TextureIndex);
public static class Ck3HeraldryBannerIconsDocument
{
	/// <summary>
	/// This 16 MiB cap applies both to the file's size on disk and to the number of characters the
	/// XML reader accepts.
	/// </summary>
	private const long MaximumDocumentBytes = 16777216L;

	/// <summary>
	/// Expected failures return false with a reason instead of throwing, and problem is empty only
	/// on success. The checks run cheapest first: the inputs, then the file size, then the XML
	/// structure, then each icon against its expectation.
	/// </summary>
	public static bool TryValidate(string? path, IReadOnlyCollection<Ck3HeraldryBannerIconReference>? expectedIcons, out string problem)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			problem = "the generated BannerIcons path is empty";
			return false;
		}
		if (expectedIcons == null || expectedIcons.Count == 0)
		{
			problem = "the generated BannerIcons expectation is empty";
			return false;
		}
		Dictionary<int, Ck3HeraldryBannerIconReference> dictionary;
		try
		{
			// ToDictionary throws ArgumentException on a repeated IconId. It is caught here so
			// that duplicates in the expectation are reported separately from errors in the file.
			dictionary = expectedIcons.ToDictionary((Ck3HeraldryBannerIconReference icon) => icon.IconId);
		}
		catch (ArgumentException)
		{
			problem = "the generated BannerIcons expectation repeats an icon id";
			return false;
		}
		try
		{
			string fullPath = Path.GetFullPath(path);
			// A missing file makes Length throw FileNotFoundException, which is an IOException and
			// is handled by the catch below. A zero-length file is also rejected.
			long length = new FileInfo(fullPath).Length;
			if (length <= 0 || length > MaximumDocumentBytes)
			{
				problem = "the generated BannerIcons file has an unreasonable size";
				return false;
			}
			// Prohibiting DTDs and clearing both resolvers stops loading from expanding entities
			// or fetching external resources.
			XmlReaderSettings settings = new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Prohibit,
				XmlResolver = null,
				MaxCharactersInDocument = MaximumDocumentBytes
			};
			XmlDocument document = new XmlDocument
			{
				XmlResolver = null
			};
			using (XmlReader reader = XmlReader.Create(fullPath, settings))
			{
				document.Load(reader);
			}
			XmlNodeList dataNodes = document.SelectNodes("/base/BannerIconData");
			XmlNodeList groupNodes = document.SelectNodes("//BannerIconGroup");
			// The group must be the only BannerIconGroup anywhere in the document and sit directly
			// under the single /base/BannerIconData. Its id must be 7000 written without sign or
			// whitespace (NumberStyles.None), and is_pattern must be "false" in any letter case.
			// The literal 7000 equals BannerIconGroupId, which the message reports.
			if (dataNodes == null || dataNodes.Count != 1 || groupNodes == null || groupNodes.Count != 1 || !(groupNodes[0] is XmlElement group) || group.ParentNode != dataNodes[0] || !int.TryParse(group.GetAttribute("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var groupId) || groupId != 7000 || !string.Equals(group.GetAttribute("is_pattern"), "false", StringComparison.OrdinalIgnoreCase))
			{
				problem = "the generated BannerIcons file must contain exactly one non-pattern group with id " + Ck3HeraldryPackLimits.BannerIconGroupId.ToString(CultureInfo.InvariantCulture);
				return false;
			}
			XmlNodeList directIcons = group.SelectNodes("./Icon");
			// Requiring the document-wide Icon count to equal the direct count rejects Icon
			// elements placed outside the group. The foreign-child test looks only at elements, so
			// comments and whitespace inside the group are still accepted.
			XmlNodeList allIcons = document.SelectNodes("//Icon");
			bool hasForeignChild = (from child in @group.ChildNodes.OfType<XmlElement>()
				where !string.Equals(child.Name, "Icon", StringComparison.Ordinal)
				select child).Any();
			if (directIcons == null || allIcons == null || directIcons.Count != dictionary.Count || allIcons.Count != directIcons.Count || hasForeignChild)
			{
				problem = "the generated BannerIcons group does not contain exactly the expected direct icon set";
				return false;
			}
			// The counts already match and seenIds rejects repeats, so if every expected id is
			// found once, the file holds exactly the expected set. For example, expecting ids
			// 700000 and 700001 while the file lists 700000 twice passes the count check but fails
			// here on the second 700000.
			HashSet<int> seenIds = new HashSet<int>();
			foreach (XmlNode item in directIcons)
			{
				// A missing attribute yields null. int.TryParse rejects null, and string.Equals
				// with null fails, so an incomplete Icon element fails the check.
				string idText = item.Attributes?["id"]?.Value;
				string materialName = item.Attributes?["material_name"]?.Value;
				string textureIndexText = item.Attributes?["texture_index"]?.Value;
				if (!int.TryParse(idText, NumberStyles.None, CultureInfo.InvariantCulture, out var iconId) || !int.TryParse(textureIndexText, NumberStyles.None, CultureInfo.InvariantCulture, out var textureIndex) || !dictionary.TryGetValue(iconId, out var expected) || !seenIds.Add(iconId) || !string.Equals(materialName, expected.MaterialName, StringComparison.Ordinal) || textureIndex != expected.TextureIndex)
				{
					problem = "the generated BannerIcons file disagrees with its expected icon set";
					return false;
				}
			}
			problem = string.Empty;
			return true;
		}
		catch (Exception reason) when (reason is IOException || reason is UnauthorizedAccessException || reason is ArgumentException || reason is NotSupportedException || reason is System.Security.SecurityException || reason is XmlException)
		{
			problem = "the generated BannerIcons file could not be validated (" + reason.Message + ")";
			return false;
		}
	}
}
public static class Ck3HeraldryPackLimits
{
	public const int FirstIconId = 700000;

	public const int BannerIconGroupId = 7000;

	public const string MaterialNamePrefix = "jalledex_ck3_coa_";

	public const string PackageMarkerMaterialNamePrefix = "jalledex_ck3_pack_";

	public const string PrivateAssetPackageFileName = "jalledex_ck3_heraldry_private.tpac";

	public const string LegacyMaterialShellPackageFileName = "jalledex_ck3_heraldry_materials.tpac";

	/// <summary>
	/// Combined with MaximumAtlasCount, this gives MaximumIconCount: 16 × 512 = 8192.
	/// </summary>
	public const int IconsPerAtlas = 16;

	public const int AtlasSize = 512;

	public const int MaximumAtlasCount = 512;

	public const int MaximumIconCount = 8192;

	public const long MaximumAtlasFileBytes = 536936448L;

	public static string MaterialName(int atlasIndex)
	{
		// 512 must stay equal to MaximumAtlasCount. D3 pads the index, so index 7 becomes
		// "jalledex_ck3_coa_007".
		if (atlasIndex < 0 || atlasIndex >= 512)
		{
			throw new ArgumentOutOfRangeException("atlasIndex", atlasIndex, $"CK3 heraldry atlas indexes must be between 0 and {512 - 1}.");
		}
		return "jalledex_ck3_coa_" + atlasIndex.ToString("D3", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The result is deterministic, so the same fingerprint always yields the same name. It hashes
	/// the UTF-8 text with SHA-256 and appends the first 16 bytes, as 32 lowercase hex digits, to
	/// the prefix.
	/// </summary>
	public static string PackageMarkerMaterialName(string sourceFingerprint)
	{
		if (string.IsNullOrWhiteSpace(sourceFingerprint))
		{
			throw new ArgumentException("the heraldry source fingerprint cannot be blank", "sourceFingerprint");
		}
		using (SHA256 sha = SHA256.Create())
		{
			byte[] array = sha.ComputeHash(Encoding.UTF8.GetBytes(sourceFingerprint));
			StringBuilder stringBuilder = new StringBuilder(32);
			for (int i = 0; i < 16; i++)
			{
				stringBuilder.Append(array[i].ToString("x2", CultureInfo.InvariantCulture));
			}
			return string.Concat("jalledex_ck3_pack_", stringBuilder);
		}
	}
}
public static class Ck3HeraldryPackPath
{
	public const string RuntimeReadyFileName = "runtime-ready-v1.txt";

	public const string PrivatePackageReceiptFileName = "private-package-v1.txt";

	public const int RealmBannerManifestVersion = 4;

	public const string RealmBannerManifestFileName = "realm-banners-v4.json";

	/// <summary>
	/// Each file helper below falls back to this folder when directory is null.
	/// </summary>
	public static string DefaultDirectory => Path.Combine(JalleDexPaths.DataRoot, "CK3Heraldry");

	public static string RealmBannerManifestFile(string? directory = null)
	{
		return Path.Combine(directory ?? DefaultDirectory, "realm-banners-v4.json");
	}

	public static string RuntimeReadyFile(string? directory = null)
	{
		return Path.Combine(directory ?? DefaultDirectory, "runtime-ready-v1.txt");
	}

	public static string PrivatePackageReceiptFile(string? directory = null)
	{
		return Path.Combine(directory ?? DefaultDirectory, "private-package-v1.txt");
	}

	public static string PrivateAssetPackageFile(string directory)
	{
		return Path.Combine(directory, "jalledex_ck3_heraldry_private.tpac");
	}

	public static string LegacyCachedPrivateAssetPackageFile(string? directory = null)
	{
		return PrivateAssetPackageFile(directory ?? DefaultDirectory);
	}

	/// <summary>
	/// Tries JalleDexModuleLocation.Find first, then the first folder from
	/// BannerlordModuleFolder.All that exists under Modules. If none exists, it still returns the
	/// path for the first listed folder, so callers may receive a directory that does not exist
	/// yet.
	/// </summary>
	public static string InstalledModuleDirectory(string bannerlordInstallRoot)
	{
		string located = JalleDexModuleLocation.Find(bannerlordInstallRoot);
		if (located != null)
		{
			return located;
		}
		foreach (string folder in BannerlordModuleFolder.All)
		{
			string candidate = Path.Combine(bannerlordInstallRoot, "Modules", folder);
			if (Directory.Exists(candidate))
			{
				return candidate;
			}
		}
		return Path.Combine(bannerlordInstallRoot, "Modules", BannerlordModuleFolder.All[0]);
	}

	public static IEnumerable<string> AllModuleDirectories(string bannerlordInstallRoot)
	{
		// The paths are built lazily during enumeration and, unlike in InstalledModuleDirectory,
		// are not checked for existence.
		return BannerlordModuleFolder.All.Select((string folder) => Path.Combine(bannerlordInstallRoot, "Modules", folder));
	}

	public static string LegacyInstalledModuleDirectory(string bannerlordInstallRoot)
	{
		return Path.Combine(bannerlordInstallRoot, "Modules", "CrusaderBlade");
	}

	public static string InstalledAssetPackagesDirectory(string bannerlordInstallRoot)
	{
		// This inherits InstalledModuleDirectory's fallback, so the returned AssetPackages folder
		// may not exist.
		return Path.Combine(InstalledModuleDirectory(bannerlordInstallRoot), "AssetPackages");
	}

	public static string InstalledPrivateAssetPackageFile(string bannerlordInstallRoot)
	{
		return PrivateAssetPackageFile(InstalledAssetPackagesDirectory(bannerlordInstallRoot));
	}
}
