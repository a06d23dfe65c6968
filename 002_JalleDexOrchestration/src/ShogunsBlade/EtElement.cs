/*
 * Holds an XML tree in ElementTree's model, where each element has a tag, ordered attributes,
 * text, tail and children, and namespaced names are written as {uri}local. Parse drives an
 * XmlReader over the input and routes each run of character data to one of two places. Data after
 * a start tag goes to that element's Text, and data after an end tag goes to the just-closed
 * element's Tail. ToBytes writes the tree back as UTF-8 without a byte-order mark or declaration.
 * Indent rewrites whitespace-only text and tails in place before writing.
 */
using System.Text;
using System.Xml;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// An element of game XML, reduced to what the data packs need, with ElementTree's text and tail folding reproduced exactly.
/// </summary>
/// <remarks>
/// The element itself owns its text and tail: element text is the character data before the first child element and tail is
/// the character data after the element's end, so preserved whitespace survives the round trip.
/// An attribute is an ordered pair, so attributes keep their document order.
/// </remarks>
public sealed class EtElement
{
    /// <summary>
    /// A list rather than a dictionary keeps attributes in document order; Get and Set act on the
    /// first pair with a matching key.
    /// </summary>
    private readonly List<KeyValuePair<string, string>> _attributes;
    private readonly List<EtElement> _children = [];

    public EtElement(string tag, IEnumerable<KeyValuePair<string, string>>? attributes = null)
    {
        Tag = tag;
        // ToList copies the caller's sequence, so later changes to it do not reach this element;
        // null gives no attributes.
        _attributes = attributes?.ToList() ?? [];
    }

    /// <summary>
    /// The cast binds this call to the enumerable constructor; without the cast, the array argument
    /// would bind back to this overload.
    /// </summary>
    public EtElement(string tag, params KeyValuePair<string, string>[] attributes) : this(tag, (IEnumerable<KeyValuePair<string, string>>)attributes) { }

    public string Tag { get; }

    public string? Text { get; set; }

    public string? Tail { get; set; }

    public IReadOnlyList<KeyValuePair<string, string>> Attributes => _attributes;

    public IReadOnlyList<EtElement> Children => _children;

    public int Count => _children.Count;

    public EtElement this[int index] => _children[index];

    public string? Get(string key)
    {
        foreach (KeyValuePair<string, string> pair in _attributes)
            if (pair.Key == key) return pair.Value;
        return null;
    }

    /// <summary>
    /// An existing key is replaced at its current position, so attribute order is kept; a new key
    /// goes at the end.
    /// </summary>
    public void Set(string key, string value)
    {
        for (int index = 0; index < _attributes.Count; index++)
            if (_attributes[index].Key == key)
            {
                _attributes[index] = new KeyValuePair<string, string>(key, value);
                return;
            }
        _attributes.Add(new KeyValuePair<string, string>(key, value));
    }

    /// <summary>
    /// Every pair with the key is removed, and an absent key is a no-op.
    /// </summary>
    public void RemoveAttribute(string key) => _attributes.RemoveAll(pair => pair.Key == key);

    public void Append(EtElement child) => _children.Add(child);

    public void Insert(int index, EtElement child) => _children.Insert(index, child);

    /// <summary>
    /// Children are matched by reference, so a structurally equal copy does not count as the child.
    /// </summary>
    public void Remove(EtElement child)
    {
        int index = IndexOf(child);
        if (index < 0) throw new InvalidOperationException($"<{child.Tag}> is not a child of <{Tag}>.");
        _children.RemoveAt(index);
    }

    public int IndexOf(EtElement child)
    {
        for (int index = 0; index < _children.Count; index++)
            if (ReferenceEquals(_children[index], child)) return index;
        return -1;
    }

    public EtElement SubElement(string tag, params (string Key, string Value)[] attributes)
    {
        EtElement child = new(tag, attributes.Select(a => new KeyValuePair<string, string>(a.Key, a.Value)));
        _children.Add(child);
        return child;
    }

    /// <summary>This element and every descendant, in document order.</summary>
    /// <remarks>
    /// With no tag, every element is yielded; with a tag, only the elements carrying it.
    /// </remarks>
    public IEnumerable<EtElement> Iter(string? tag = null)
    {
        // The traversal is pre-order, so a parent comes before its descendants, and a matching tag
        // deeper down is still found under a non-matching parent.
        if (tag is null || Tag == tag) yield return this;
        foreach (EtElement child in _children)
            foreach (EtElement found in child.Iter(tag))
                yield return found;
    }

    /// <summary>Every element at <paramref name="path"/> — child steps only.</summary>
    public IEnumerable<EtElement> FindAll(string path)
    {
        // Each step replaces the current set with the children carrying that tag; "." steps are
        // skipped. For example, "./ItemComponent/Armor" yields the Armor children of every
        // ItemComponent child.
        IEnumerable<EtElement> current = [this];
        foreach (string step in Steps(path))
            current = [.. current.SelectMany(e => e._children.Where(c => c.Tag == step))];
        return current;
    }

    /// <summary>The first element at <paramref name="path"/>, or <c>null</c> — ElementTree's <c>find</c>.</summary>
    public EtElement? Find(string path) => FindAll(path).FirstOrDefault();

    public EtElement DeepCopy()
    {
        // The constructor copies the attribute list, so editing the copy's attributes leaves the
        // source unchanged.
        EtElement copy = new(Tag, _attributes) { Text = Text, Tail = Tail };
        foreach (EtElement child in _children)
            copy._children.Add(child.DeepCopy());
        return copy;
    }

    private static IEnumerable<string> Steps(string path)
    {
        foreach (string step in path.Split('/'))
        {
            if (step == ".") continue;
            // An empty step means a leading, trailing or doubled slash, and an empty path also
            // ends up here.
            if (step.Length == 0 || step.Contains('*') || step.Contains('[') || step.Contains('@'))
                throw new NotSupportedException($"Path '{path}' is not one this reader supports.");
            yield return step;
        }
    }

    public static EtElement Parse(byte[] data)
    {
        using MemoryStream stream = new(data, writable: false);
        return Parse(stream);
    }

    public static EtElement ParseFile(string path)
    {
        using FileStream stream = System.IO.File.OpenRead(path);
        return Parse(stream);
    }

    private static EtElement Parse(Stream stream)
    {
        // DTDs are ignored and no resolver is set, so no external entity is fetched. Text on
        // either side of a dropped comment or processing instruction joins into one buffered run.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Ignore,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = false,
            XmlResolver = null,
        };
        using XmlReader reader = XmlReader.Create(stream, settings);
        // The stack holds open elements. The variable last is the element most recently started or
        // ended, and lastEnded picks whether pending data becomes its Tail or its Text.
        Stack<EtElement> stack = new();
        EtElement? root = null;
        EtElement? last = null;
        bool lastEnded = false;
        StringBuilder data = new();
        // Flush runs before each start and end tag. In <a>x<b/>y</a>, "x" becomes a.Text at <b>,
        // and "y" becomes b.Tail at </a>.
        void Flush()
        {
            if (data.Length == 0) return;
            if (last is not null)
            {
                if (lastEnded) last.Tail = data.ToString();
                else last.Text = data.ToString();
            }
            data.Clear();
        }
        while (reader.Read())
        {
            switch (reader.NodeType)
            {
            case XmlNodeType.Element:
                Flush();
                EtElement element = new(Name(reader.NamespaceURI, reader.LocalName),
                    ReadAttributes(reader));
                if (stack.Count == 0)
                {
                    if (root is not null) throw new XmlException("More than one root element.");
                    root = element;
                }
                else stack.Peek()._children.Add(element);
                last = element;
                lastEnded = false;
                // A self-closing element produces no EndElement node, so it counts as ended at
                // once and is never pushed.
                if (reader.IsEmptyElement) lastEnded = true;
                else stack.Push(element);
                break;
            case XmlNodeType.EndElement:
                Flush();
                last = stack.Pop();
                lastEnded = true;
                break;
            case XmlNodeType.Text:
            case XmlNodeType.CDATA:
            case XmlNodeType.Whitespace:
            case XmlNodeType.SignificantWhitespace:
                // Character data outside the root, such as whitespace after its end tag, is
                // discarded, so the root's Tail stays null.
                if (stack.Count > 0) data.Append(reader.Value);
                break;
            }
        }
        return root ?? throw new XmlException("The document has no root element.");
    }

    private static List<KeyValuePair<string, string>> ReadAttributes(XmlReader reader)
    {
        List<KeyValuePair<string, string>> attributes = [];
        if (reader.MoveToFirstAttribute())
        {
            do
            {
                // Namespace declarations are not kept as attributes; they live only in the {uri}
                // form of names.
                if (reader.Prefix == "xmlns") continue;
                if (reader.Prefix.Length == 0 && reader.LocalName == "xmlns") continue;
                attributes.Add(new KeyValuePair<string, string>(
                    Name(reader.NamespaceURI, reader.LocalName), reader.Value));
            } while (reader.MoveToNextAttribute());
            // Returning to the element node lets the IsEmptyElement check and the next Read start
            // from the element.
            reader.MoveToElement();
        }
        return attributes;
    }

    private static string Name(string namespaceUri, string localName)
        => namespaceUri.Length == 0 ? localName : "{" + namespaceUri + "}" + localName;

    public byte[] ToBytes()
    {
        StringBuilder output = new();
        Serialise(this, output);
        // The output has no byte-order mark and no XML declaration.
        return new UTF8Encoding(false).GetBytes(output.ToString());
    }

    private static void Serialise(EtElement element, StringBuilder output)
    {
        Refuse(element.Tag);
        output.Append('<').Append(element.Tag);
        foreach (KeyValuePair<string, string> attribute in element._attributes)
        {
            Refuse(attribute.Key);
            output.Append(' ').Append(attribute.Key).Append("=\"")
                .Append(EscapeAttribute(attribute.Value)).Append('"');
        }
        // An element with empty text and no children is written self-closing, because empty text
        // is treated like null.
        if (!string.IsNullOrEmpty(element.Text) || element._children.Count > 0)
        {
            output.Append('>');
            if (!string.IsNullOrEmpty(element.Text)) output.Append(EscapeText(element.Text));
            foreach (EtElement child in element._children) Serialise(child, output);
            output.Append("</").Append(element.Tag).Append('>');
        }
        else output.Append(" />");
        // The tail follows the element's own close, so it sits between this element and its next
        // sibling or its parent's end tag.
        if (!string.IsNullOrEmpty(element.Tail)) output.Append(EscapeText(element.Tail));
    }

    private static void Refuse(string name)
    {
        // Names in {uri}local form cannot be written because no prefixes are declared in the
        // output.
        if (name.StartsWith('{'))
            throw new NotSupportedException(name + ": writing a namespaced name is not supported.");
    }

    private static string EscapeText(string text)
        => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    private static string EscapeAttribute(string text)
        => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
               .Replace("\"", "&quot;")
               .Replace("\r", Reference('\r')).Replace("\n", Reference('\n')).Replace("\t", Reference('\t'));

    /// <summary>
    /// The D2 format pads the code to two digits, giving &amp;#13;, &amp;#10; and &amp;#09;.
    /// </summary>
    private static string Reference(char c) => "&#" + ((int)c).ToString("D2", System.Globalization.CultureInfo.InvariantCulture) + ";";

    /// <summary>
    /// ElementTree's indent — whitespace-only text and tails are reset so each level sits one <paramref name="space"/> deeper.
    /// </summary>
    public static void Indent(EtElement tree, string space = "\t")
    {
        // A childless root keeps its text unchanged.
        if (tree._children.Count == 0) return;
        // Entry i is a newline followed by i copies of space; entries are added lazily as deeper
        // levels are reached.
        List<string> indentations = ["\n"];
        void IndentChildren(EtElement element, int level)
        {
            int depth = level + 1;
            if (indentations.Count <= depth) indentations.Add(indentations[level] + space);
            string subelementIndent = indentations[depth];
            if (string.IsNullOrEmpty(element.Text) || IsPythonWhitespace(element.Text))
                element.Text = subelementIndent;
            EtElement? sub = null;
            foreach (EtElement child in element._children)
            {
                sub = child;
                // Recursion enters only children that have children of their own, so a leaf's text
                // is never touched.
                if (sub._children.Count > 0) IndentChildren(child, depth);
                if (string.IsNullOrEmpty(sub.Tail) || IsPythonWhitespace(sub.Tail))
                    sub.Tail = subelementIndent;
            }
            // The last child's tail is pulled back to the parent's level so the closing tag lines
            // up. For example, root>a>b with a tab produces root.Text "\n\t", a.Text "\n\t\t",
            // b.Tail "\n\t" and a.Tail "\n".
            if (sub is not null && IsPythonWhitespace(sub.Tail!)) sub.Tail = indentations[level];
        }
        IndentChildren(tree, 0);
    }

    /// <remarks>Python's isspace() — space, and the bytes 28-31 the platform's Char.IsWhiteSpace does not report.</remarks>
    private static bool IsPythonWhitespace(string text)
    {
        // An empty string passes this test, so callers check for empty separately where that
        // matters.
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c)) continue;
            if (c >= 28 && c <= 31) continue;
            return false;
        }
        return true;
    }
}
