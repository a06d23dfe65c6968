/*
 * Hashes with SHA-256 the ModuleData XML files that declare any of the requested NPCCharacter ids,
 * and throws if some id is found in none of them. Files are visited in ordinal file-name order.
 * Each matching file adds its name and its content, with CRLF reduced to LF, so the lowercase hex
 * digest does not depend on enumeration order or line-ending style.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// Computes a byte-stable digest of the ModuleData files that define the
/// requested donor templates.
/// </summary>
public static class ShogunsBladeTemplates
{
    public static string Digest(string moduleData, IEnumerable<string> templateIds)
    {
        // needed stays fixed for lookups, while remaining shrinks as ids are found and ends up
        // holding the unmatched ones.
        var needed = templateIds.ToHashSet(StringComparer.Ordinal);
        var remaining = new HashSet<string>(needed, StringComparer.Ordinal);
        using var combined = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Only *.xml files directly inside moduleData are visited, because no recursive search
        // option is given.
        foreach (string file in Directory.EnumerateFiles(moduleData, "*.xml").OrderBy(Path.GetFileName, StringComparer.Ordinal))
        {
            HashSet<string> found;
            try
            {
                using var reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
                found = new HashSet<string>(StringComparer.Ordinal);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "NPCCharacter")
                    {
                        string? id = reader.GetAttribute("id");
                        if (id is not null && needed.Contains(id)) found.Add(id);
                    }
                }
            }
            catch (XmlException)
            {
                // A file that is not well-formed XML is skipped entirely. Ids read before the
                // error are discarded with it, so they still count as missing unless another file
                // declares them.
                continue;
            }
            if (found.Count == 0) continue;
            remaining.ExceptWith(found);
            // The file name plus a zero byte goes before the content, so which file contributed
            // which bytes is part of the digest.
            combined.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(file) + "\0"));
            var raw = File.ReadAllBytes(file);
            var normalized = new List<byte>(raw.Length + 1);
            for (int index = 0; index < raw.Length; index++)
            {
                // Only a CR directly followed by LF is dropped, and a lone CR is kept. For
                // example, bytes 41 0D 0A 42 become 41 0A 42.
                if (raw[index] == 13 && index + 1 < raw.Length && raw[index + 1] == 10) continue;
                normalized.Add(raw[index]);
            }
            // A trailing zero byte closes this file's content before the next file's name is
            // added.
            normalized.Add(0);
            combined.AppendData(normalized.ToArray());
        }
        if (remaining.Count > 0)
        {
            throw new ShogunsBladeBuildException("Missing JalleDex donor templates: " + string.Join(", ", remaining.OrderBy(id => id, StringComparer.Ordinal)));
        }
        return Convert.ToHexString(combined.GetHashAndReset()).ToLowerInvariant();
    }
}
