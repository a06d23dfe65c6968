using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Orchestration.KingsArms;

/// <summary>One file of the built module, as the build record lists it.</summary>
public sealed record KingsArmsOutputFile(string Path, long Size, long LastWriteUtcTicks, string Sha256);

/// <summary>One file of the official source, pinned by size and hash.</summary>
public sealed record KingsArmsSourceFile(string Path, long Size, string Sha256);

/// <summary>The pinned official weapon pack: the archive's hash and the files taken from it (kingsarms/source-lock.json).</summary>
public sealed record KingsArmsSourceLock(int SchemaVersion, string ArchiveSha256, IReadOnlyList<KingsArmsSourceFile> Files);

/// <summary>The build record written beside the built module (kingsarms-build.json).</summary>
public sealed record KingsArmsReceipt(int SchemaVersion, int LayoutVersion, string Module, string JalleDexVersion,
    string InputsSha256, string SourceArchiveSha256, string NativeDefinitionsSha256,
    IReadOnlyList<KingsArmsOutputFile> Files, IReadOnlyList<string> ItemIds, int ArtResources);

/// <summary>The file chores of the royal weapon build: safe paths, hashes, XML and the build record's JSON.</summary>
internal static class KingsArmsFiles
{
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Whether two folders are the same or one lies inside the other.</summary>
    public static bool Overlaps(string a, string b)
    {
        string first = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string second = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return first.StartsWith(second, StringComparison.OrdinalIgnoreCase) || second.StartsWith(first, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Refuses a path, or any folder above it up to <paramref name="root"/>, or anything inside it, that is a link.</summary>
    public static void ForbidLinks(string path, string? root)
    {
        string? above = Path.GetDirectoryName(Path.GetFullPath(path));
        string top = root is null ? string.Empty : Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        while (above is not null && above.TrimEnd(Path.DirectorySeparatorChar).Length > top.Length)
        {
            if (Directory.Exists(above) && (File.GetAttributes(above) & FileAttributes.ReparsePoint) != 0)
                throw new KingsArmsBuildException("The royal weapon folders cannot pass through a link: " + above);
            above = Path.GetDirectoryName(above);
        }
        Inside(path);

        static void Inside(string path)
        {
            if (!Directory.Exists(path) && !File.Exists(path)) return;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new KingsArmsBuildException("The royal weapon folders cannot hold links: " + path);
            if (Directory.Exists(path))
                foreach (string child in Directory.EnumerateFileSystemEntries(path)) Inside(child);
        }
    }

    /// <summary>A '/'-separated relative path under <paramref name="root"/>; refused when it would leave it.</summary>
    public static string SafeFile(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains('\\') || relative.Contains(':')
            || relative.Split('/').Any(part => part is "" or "." or ".."))
            throw new KingsArmsBuildException("A royal weapon path is unsafe: " + relative);
        string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase))
            throw new KingsArmsBuildException("A royal weapon path leaves its folder: " + relative);
        return path;
    }

    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>One hash over the files in order, each by name and contents; <paramref name="named"/> puts the file names in.</summary>
    public static string Fingerprint(IEnumerable<string> files, bool named)
    {
        var text = new StringBuilder();
        foreach (string file in files)
        {
            if (named) text.Append(Path.GetFileName(file)).Append('\n');
            text.Append(Hash(file)).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }

    /// <summary>The fingerprint of the shipped inputs and the JalleDex version they are built for.</summary>
    public static string InputsFingerprint(KingsArmsBuildInputs inputs) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Fingerprint([inputs.Lock, inputs.SubModule, inputs.Credits, inputs.Catalog], true) + "\n" + inputs.JalleDexVersion)))
            .ToLowerInvariant();

    public static XDocument ReadXml(string path)
    {
        using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(reader);
    }

    public static void WriteXml(string path, XElement root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) });
        new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(writer);
    }

    /// <summary>A built file as the build record lists it.</summary>
    public static KingsArmsOutputFile Describe(string path, string root)
    {
        var info = new FileInfo(path);
        return new KingsArmsOutputFile(Path.GetRelativePath(root, path).Replace('\\', '/'), info.Length,
            info.LastWriteTimeUtc.Ticks, Hash(path));
    }
}
