/*
 * Reads Bannerlord module definitions. Files walks the XmlNode registrations in SubModule.xml,
 * keeps those of one type whose game types pass a filter, and maps each path under ModuleData to
 * an XML file or to every XML file in a folder. Read parses those files, checks the root and
 * yields its children, with nested Item elements removed from items. Parse and Bytes convert
 * between bytes and XElement, and Required and ItemType read attributes.
 */
using System.Xml.Linq;

namespace JalleDex.Orchestration.CultureFlavour;

static class ModuleDefinitions
{
    /// <summary>
    /// A registration passes when the filter is off, when it names no game types, or when it
    /// includes CustomGame.
    /// </summary>
    public static IReadOnlyList<string> Files(string module, string type, bool customGameOnly = false) =>
        Files(module, type, modes => !customGameOnly || modes.Count == 0 || modes.Contains("CustomGame"));

    /// <summary>The armouries that exist only in a campaign, where JalleDex never reaches.</summary>
    public static IReadOnlyList<string> CampaignOnlyFiles(string module, string type) =>
        Files(module, type, JalleDex.Core.Editor.OtherArmouries.CampaignOnly);

    /// <summary>
    /// Returns true only when Official's value equals "true" ignoring case. A missing element gives
    /// false.
    /// </summary>
    public static bool IsOfficial(string module) =>
        string.Equals((string?)Parse(File.ReadAllBytes(Path.Combine(module, "SubModule.xml")))
            .Element("Official")?.Attribute("value"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Results follow the order of the registrations. A folder expands to its XML files in ordinal
    /// order; otherwise ".xml" is appended without any check that the file exists, so "items/arms"
    /// becomes ModuleData/items/arms.xml.
    /// </summary>
    static IReadOnlyList<string> Files(string module, string type, Func<IReadOnlyCollection<string>, bool> read)
    {
        var moduleData = Path.Combine(module, "ModuleData");
        var files = new List<string>();
        var submodule = Parse(File.ReadAllBytes(Path.Combine(module, "SubModule.xml")));
        foreach (var node in submodule.Element("Xmls")?.Elements("XmlNode") ?? []) {
            var name = node.Element("XmlName");
            if ((string?)name?.Attribute("id") != type) continue;
            var modes = (node.Element("IncludedGameTypes")?.Elements("GameType") ?? [])
                .Select(mode => (string?)mode.Attribute("value") ?? "").ToList();
            if (!read(modes)) continue;
            // Throws if the registration has no path.
            var path = ModuleDefinitions.Required(name, "path");
            /// <summary>A registered path is data, not a place to read from: no empty or dot segment, no backslash, no drive</summary>
            if (path.Split('/').Any(segment => segment is "" or "." or ".." || segment.Contains('\\') || segment.Contains(':')))
                throw new InvalidDataException($"Unsafe {type} registration in {module}: {path}");
            var file = Path.Combine(moduleData, path.Replace('/', Path.DirectorySeparatorChar));
            if (Directory.Exists(file)) files.AddRange(Directory.EnumerateFiles(file, "*.xml").Order(StringComparer.Ordinal));
            else files.Add(file + ".xml");
        }
        return files;
    }

    public static IEnumerable<XElement> Read(string module, string type, string documentRoot, bool customGameOnly = false) {
        foreach (var file in Files(module, type, customGameOnly)) {
            var document = Parse(File.ReadAllBytes(file));
            // A file whose root does not match documentRoot stops the whole enumeration with an
            // exception.
            if (document.Name != documentRoot) throw new InvalidDataException($"Unexpected {type} root in {file}.");
            foreach (var element in document.Elements())
                yield return element.Name.LocalName == "Item" ? WithoutItemsInside(element) : element;
        }
    }

    /// <summary>A complete item may contain mesh Items, which are not catalogue items.</summary>
    public static XElement WithoutItemsInside(XElement item) {
        // Changes the given element in place and returns the same instance.
        item.Elements("Item").Remove();
        return item;
    }

    public static string Version(string module, string id) {
        var submodule = Parse(File.ReadAllBytes(Path.Combine(module, "SubModule.xml")));
        // The root must be Module and its Id must match before the version is read.
        if (submodule.Name != "Module" || Required(submodule.Element("Id"), "value") != id)
            throw new InvalidDataException($"Expected Bannerlord module {id} at {module}.");
        return Required(submodule.Element("Version"), "value");
    }

    /// <summary>
    /// The capitalised attribute is tried first, then the lower-case one, and an empty string is
    /// returned if neither exists.
    /// </summary>
    public static string ItemType(XElement item) => (string?)item.Attribute("Type")
        ?? (string?)item.Attribute("type") ?? "";

    public static string Required(XElement? element, string attribute) {
        var value = (string?)element?.Attribute(attribute);
        // An empty value counts as missing.
        if (value is not { Length: > 0 }) throw new InvalidDataException(
            $"A {element?.Name.LocalName ?? "definition"} is missing its {attribute}.");
        return value;
    }

    public static XElement Parse(byte[] file) {
        using var stream = new MemoryStream(file);
        // DTDs are refused, and input is capped at 33,554,432 characters.
        using var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit, MaxCharactersInDocument = 1L << 25
        });
        return XElement.Load(reader);
    }

    public static byte[] Bytes(XElement root) {
        using var stream = new MemoryStream();
        // Writes UTF-8 without a byte order mark, indented, with "\n" line endings.
        using var writer = System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings {
            Encoding = new System.Text.UTF8Encoding(false), Indent = true, NewLineChars = "\n",
        });
        root.Save(writer);
        return stream.ToArray();
    }
}
