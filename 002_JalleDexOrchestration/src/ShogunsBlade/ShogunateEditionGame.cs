using System.Security.Cryptography;
using System.Text;
using JalleDex.Orchestration.Engine.Shaders;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>The state of the game an edition is built on.</summary>
public static class ShogunateEditionGame
{
	/// <summary>The game's shader cache build, or empty.</summary>
	public static string Build(string bannerlord)
	{
		return GameShaderCache.Build(bannerlord) ?? string.Empty;
	}

	/// <summary>The engine data and item tables an edition builds on.</summary>
	public static IReadOnlyList<string> Files(string bannerlord)
	{
		return NativeEngineData.Files.Select((string file) => Path.Combine(bannerlord, "Modules", "Native", "ModuleData", file)).Append(Path.Combine(bannerlord, "Modules/Native/ModuleData/item_holsters.xml".Replace('/', Path.DirectorySeparatorChar))).Concat(ShogunsBladeRoster.GameItemFiles(bannerlord))
			.ToList();
	}

	private static readonly object Gate = new object();

	private static (string Key, string Value)? _known;

	/// <summary>A SHA-256 of the game files an edition depends on, cached by their sizes and write
	/// times so building many editions hashes the game's item tables once.</summary>
	public static string Digest(string bannerlord)
	{
		IReadOnlyList<string> files = Files(bannerlord);
		StringBuilder stamps = new StringBuilder(bannerlord);
		foreach (string file in files)
		{
			FileInfo info = new FileInfo(file);
			string stamp = info.Exists
				? info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "@" + info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
				: "none";
			stamps.Append('|').Append(file).Append('@').Append(stamp);
		}
		string key = stamps.ToString();
		lock (Gate)
		{
			if (_known is { } known && known.Key == key)
			{
				return known.Value;
			}
		}
		using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		foreach (string file in files)
		{
			hash.AppendData(Encoding.UTF8.GetBytes(Path.GetRelativePath(bannerlord, file).Replace('\\', '/') + "\n"));
			hash.AppendData(File.Exists(file) ? SHA256.HashData(File.ReadAllBytes(file)) : Encoding.UTF8.GetBytes("none"));
		}
		string digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
		lock (Gate)
		{
			_known = (key, digest);
		}
		return digest;
	}
}
