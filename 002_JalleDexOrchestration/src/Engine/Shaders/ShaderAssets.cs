/*
 * Indexes the resource tables of version-2 TPAC packages and decodes shader and material records
 * from them. Records reads one package's table into a kind, guid, name and data for each row. Read
 * takes shader records only from core.tpac and decodes each with ParseShader. It then gives an
 * option-less shader its parent's options, and indexes materials, meta meshes and textures across
 * core.tpac and the given packages. Material records stay raw until Material asks for one;
 * ParseMaterial then relies on the shader and texture maps that Read filled, and its result, null
 * included, is cached. Names inside record data are found by the heuristic Strings scan, not by a
 * fixed layout.
 */
using System.Buffers.Binary;
using System.Text;

namespace JalleDex.Orchestration.Engine.Shaders;

public sealed partial class ShaderAssets
{
    // The passes a shader name can have, by suffix.
    public static readonly string[] PassSuffixes = ["_gbuffer", "_shadowmap", "_pointlight", "_constant_output"];

    // The resource kinds in a TPAC's index, by their 16-byte guids.
    internal static class Kind
    {
        /// <summary>
        /// These are compared byte for byte with SequenceEqual against each row's first 16 table
        /// bytes, not as Guid values.
        /// </summary>
        public static readonly byte[] Shader    = Convert.FromHexString("df2865b44403f94f80f2e30cd6c4fcc3");
        public static readonly byte[] Material  = Convert.FromHexString("9313b01d0269194f83bab37a39830717");
        public static readonly byte[] MetaMesh  = Convert.FromHexString("978b8fa07c19ea4bb95b53846cae834e");
        public static readonly byte[] Texture   = Convert.FromHexString("cbcb74c91c5ff6499a322b5b6c92c2e8");
    }

    /// <summary>
    /// Holds the decoded shaders by record name, including aliases that took their options from a
    /// parent.
    /// </summary>
    private readonly Dictionary<string, ShaderDefinition> _shaders = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the same definitions keyed by record guid, which is how ParseMaterial resolves the
    /// shader guid stored in a material record; if two names share a guid, the later one wins.
    /// </summary>
    private readonly Dictionary<Guid, ShaderDefinition> _shadersByGuid = [];
    /// <summary>
    /// Holds raw material data, kept from the first package that defines the guid, and parsed only
    /// on demand.
    /// </summary>
    private readonly Dictionary<Guid, byte[]> _materialRecords = [];
    /// <summary>
    /// Holds each texture's name with every printable string in its record; ParseMaterial looks for
    /// flag names such as "has_alpha" and "BC5" in that list.
    /// </summary>
    private readonly Dictionary<Guid, (string Name, List<string> Flags)> _textures = [];
    private readonly Dictionary<string, byte[]> _metaMeshes = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches parse results, including null for a guid that is unknown or fails to parse, so a
    /// failed record is not parsed again.
    /// </summary>
    private readonly Dictionary<Guid, ShaderMaterial> _materials = [];
    /// <summary>
    /// A material is added in Read only when the package that first supplied it has a full path in
    /// the caller's own list, compared case-insensitively.
    /// </summary>
    private readonly HashSet<Guid> _own = [];            // defined by the module's own TPAC files
    private readonly Dictionary<Guid, string> _materialNames = [];
    /// <summary>
    /// When several guids share a name, only the first one read is kept.
    /// </summary>
    private readonly Dictionary<string, Guid> _materialByName = new(StringComparer.Ordinal);

    /// <summary>
    /// Every shader in core.tpac, definitions decoded lazily.
    /// </summary>
    public IReadOnlyDictionary<string, ShaderDefinition> Shaders => _shaders;

    public static string CoreTpac(string bannerlord) =>
        Path.Combine(bannerlord, "Modules", "Native", "AssetPackages", "core.tpac");

    /// <summary>
    /// The stems of the shader sources under Shaders/Sources (*.rs), compared case-insensitively.
    /// </summary>
    public static HashSet<string> Sources(string bannerlord)
    {
        // A missing directory gives an empty set. Because the set ignores case, stems differing
        // only in case collapse into one entry.
        string sources = Path.Combine(bannerlord, "Shaders", "Sources");
        var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(sources)) return stems;
        foreach (string file in Directory.GetFiles(sources, "*.rs"))
            stems.Add(Path.GetFileNameWithoutExtension(file));
        return stems;
    }

    /// <summary>
    /// A shader's passes by suffix: its own name under "", and each suffixed name that its record
    /// lists or a source provides.
    /// </summary>
    internal static Dictionary<string, string> PassesOf(string name, ICollection<string> recordStrings,
        ISet<string>? sources)
    {
        // Example: for name "foo", record strings containing "foo_gbuffer" and sources containing
        // "foo_shadowmap", the result is {"": "foo", "_gbuffer": "foo_gbuffer", "_shadowmap":
        // "foo_shadowmap"}. The && binds tighter than ||, so null sources only skips the source
        // check.
        var passes = new Dictionary<string, string>(StringComparer.Ordinal) { [""] = name };
        foreach (string suffix in PassSuffixes)
        {
            string pass = name + suffix;
            if (recordStrings.Contains(pass) || sources != null && sources.Contains(pass)) passes[suffix] = pass;
        }
        return passes;
    }

    /// <summary>
    /// The hashes of every pass of every shader in core.tpac.
    /// </summary>
    public static HashSet<uint> GameShaderHashes(string coreTpac, ISet<string> sources)
    {
        // A name repeated in core.tpac keeps its last record here. Passing the key collection lets
        // ParseShader use it as an ICollection directly, with the dictionary's ordinal lookup.
        var shaders = new Dictionary<string, (Guid Guid, byte[] Meta)>(StringComparer.Ordinal);
        foreach (var (kind, guid, name, meta) in Records(coreTpac))
            if (kind.SequenceEqual(Kind.Shader)) shaders[name] = (guid, meta);

        var hashes = new HashSet<uint>();
        foreach (var (name, (guid, meta)) in shaders)
        {
            ShaderDefinition shader = ParseShader(name, guid, meta, shaders.Keys, sources);
            foreach (string pass in shader.Variants.Values) hashes.Add(shader.HashOf(pass));
        }
        return hashes;
    }

    /// <summary>
    /// Shaders have to be complete before the option inheritance pass, and that pass reads the map
    /// as it is being updated. Materials are not parsed here, only stored.
    /// </summary>
    public static ShaderAssets Read(string coreTpac, IEnumerable<string> packages, ISet<string>? sources,
        IEnumerable<string>? own = null)
    {
        // With own null, no material is marked as own. Full paths make relative and absolute
        // spellings of one file match.
        HashSet<string> ownFiles = new(own?.Select(Path.GetFullPath) ?? [], StringComparer.OrdinalIgnoreCase);
        var assets = new ShaderAssets();

        // Shaders: core.tpac holds every one of the game's.
        var shaderRecords = new Dictionary<string, (Guid Guid, byte[] Meta)>(StringComparer.Ordinal);
        foreach (var (kind, guid, name, meta) in Records(coreTpac))
            if (kind.SequenceEqual(Kind.Shader)) shaderRecords[name] = (guid, meta);

        foreach (var (name, (guid, meta)) in shaderRecords)
        {
            ShaderDefinition shader = ParseShader(name, guid, meta, shaderRecords.Keys, sources);
            assets._shaders[name] = shader;
            assets._shadersByGuid[guid] = shader;
        }

        // A shader without options inherits its parent's options.
        foreach (string name in assets._shaders.Keys.ToList())
        {
            ShaderDefinition shader = assets._shaders[name];
            if (shader.Options.Count > 0) continue;
            // The lookup into shaderRecords cannot miss, because every key of _shaders came from
            // it.
            string? parent = ParentOf(shaderRecords[name].Meta, name, shaderRecords.Keys);
            if (parent != null && assets._shaders.TryGetValue(parent, out ShaderDefinition? parentShader)
                && parentShader.Options.Count > 0)
            {
                // The alias is a copy with only Options replaced. It is written to both maps so
                // that a material naming the child's guid sees the inherited options.
                ShaderDefinition alias = shader with { Options = parentShader.Options };
                assets._shaders[name] = alias;
                assets._shadersByGuid[shaderRecords[name].Guid] = alias;
            }
        }

        // Materials, meta meshes and textures: core.tpac first, then the packages; the first record wins.
        foreach (string package in packages.Prepend(coreTpac).Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var (kind, guid, name, meta) in Records(package))
                if (kind.SequenceEqual(Kind.Material))
                {
                    // A guid already seen is skipped entirely, so its name, its name mapping and
                    // its own mark all come from the first package.
                    if (!assets._materialRecords.TryAdd(guid, meta)) continue;
                    assets._materialNames[guid] = name;
                    assets._materialByName.TryAdd(name, guid);
                    if (ownFiles.Contains(Path.GetFullPath(package))) assets._own.Add(guid);
                }
                else if (kind.SequenceEqual(Kind.MetaMesh))
                    assets._metaMeshes.TryAdd(name, meta);
                else if (kind.SequenceEqual(Kind.Texture))
                    assets._textures.TryAdd(guid, (name, Strings(meta).Select(s => s.Text).ToList()));

        return assets;
    }

    public bool IsOwn(Guid material) => _own.Contains(material);

    public bool HasMesh(string name) => _metaMeshes.ContainsKey(name);

    /// <summary>
    /// The materials a meta mesh binds, sorted: the distinct 16 bytes at each offset that name a
    /// material record.
    /// </summary>
    public IReadOnlyList<Guid>? MaterialsOf(string mesh)
    {
        // An unknown mesh gives null; a known mesh with no matching bytes gives an empty list.
        if (!_metaMeshes.TryGetValue(mesh, out byte[]? meta)) return null;
        var seen = new SortedSet<Guid>();
        // The scan tries every byte offset, overlapping windows included. A 40-byte record gives
        // 25 windows, at offsets 0 to 24, and a window counts only if it equals a known material
        // guid. The SortedSet removes repeats and orders the result.
        for (int i = 0; i + 16 <= meta.Length; i++)
        {
            var guid = new Guid(meta.AsSpan(i, 16).ToArray());
            if (_materialRecords.ContainsKey(guid)) seen.Add(guid);
        }
        return seen.ToList();
    }

    public Guid? MaterialNamed(string name) => _materialByName.TryGetValue(name, out Guid guid) ? guid : null;

    public ShaderMaterial? Material(Guid guid)
    {
        // A cached null also returns here, because TryGetValue succeeds with a null value.
        if (_materials.TryGetValue(guid, out ShaderMaterial? cached)) return cached;
        ShaderMaterial? material = null;
        if (_materialRecords.TryGetValue(guid, out byte[]? meta))
            material = ParseMaterial(guid, _materialNames.TryGetValue(guid, out string? name) ? name : $"{guid}", meta);
        _materials[guid] = material!;
        return material;
    }

    private ShaderMaterial? ParseMaterial(Guid guid, string name, byte[] meta)
    {
        int at = 0;
        // Each read advances the shared cursor. Reading past the end throws
        // ArgumentOutOfRangeException, which the catch below turns into null.
        uint U32() { uint v = BinaryPrimitives.ReadUInt32LittleEndian(meta.AsSpan(at, 4)); at += 4; return v; }
        string Text()
        {
            // A length of 2^31 or more becomes negative after the cast and is rejected.
            int n = (int)U32();
            if (n < 0 || at + n > meta.Length) throw new InvalidDataException($"material {name}: a string runs past its record");
            string s = Encoding.UTF8.GetString(meta, at, n);
            at += n;
            return s;
        }
        List<string> Texts()
        {
            uint n = U32();
            // Lists longer than 4096 are treated as malformed before any capacity is allocated.
            if (n > 4096) throw new InvalidDataException($"material {name}: {n} strings");
            var list = new List<string>((int)n);
            for (int i = 0; i < n; i++) list.Add(Text());
            return list;
        }

        try
        {
            // A record whose leading value is nonzero is not decoded and yields null.
            if (U32() != 0) return null;
            at += 16;                               // an id
            at += 8;                                // flags, relationship
            List<string> flags = Texts();
            at += 4;                                // programmer flags
            List<string> vertexFlags = Texts();
            string blend = Text();
            // The record layout continues in order with the blend string, a 16-byte shader guid, a
            // count of slot and texture-guid pairs, a bump level stored as float bits, and the
            // option list.
            Guid shader = new(meta.AsSpan(at, 16).ToArray()); at += 16;
            Dictionary<int, Guid> textures = [];
            uint textureCount = U32();
            for (int i = 0; i < textureCount; i++)
            {
                int slot = (int)U32();
                // A repeated slot keeps its last guid.
                textures[slot] = new Guid(meta.AsSpan(at, 16).ToArray()); at += 16;
            }
            float bumpLevel = BitConverter.Int32BitsToSingle((int)U32());
            List<string> options = Texts();
            // A material whose shader guid is not among core.tpac's shaders yields null.
            if (!_shadersByGuid.TryGetValue(shader, out ShaderDefinition? definition)) return null;

            // Each option contributes whatever bit the definition reports for it. Names missing
            // from the ShaderNames tables add 0 to their masks, and an unknown blend gives mode 0.
            ulong bits = 0; foreach (string o in options) bits |= definition.Bit(o);
            uint materialFlags = 0; foreach (string f in flags) materialFlags |= ShaderNames.MaterialFlags.TryGetValue(f, out uint bit) ? bit : 0u;
            uint meshFlags = 0; foreach (string f in vertexFlags) meshFlags |= ShaderNames.VertexFlags.TryGetValue(f, out uint bit) ? bit : 0u;
            byte mode = ShaderNames.BlendModes.TryGetValue(blend, out byte m) ? m : (byte)0;
            // opaque is true when slot 0 is empty, when its texture is not indexed, or when that
            // texture's strings include "has_alpha". It is false only for an indexed slot-0
            // texture without that string.
            bool opaque = !textures.TryGetValue(0, out Guid d0) || !_textures.TryGetValue(d0, out var d0info) || d0info.Flags.Contains("has_alpha");
            uint maps = 0;
            // Bit 18 is set when the slot-2 texture lists "BC5", and bit 19 when the slot-3
            // texture does; other slots never set bits.
            if (textures.TryGetValue(2, out Guid n1) && _textures.TryGetValue(n1, out var n1info) && n1info.Flags.Contains("BC5"))
                maps |= 1u << 18;
            if (textures.TryGetValue(3, out Guid n2) && _textures.TryGetValue(n2, out var n2info) && n2info.Flags.Contains("BC5"))
                maps |= 1u << 19;

            return new ShaderMaterial(guid, name, definition, bits, materialFlags, meshFlags, mode, bumpLevel, opaque, maps);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or InvalidDataException or ArgumentException)
        {
            // The null is cached by Material like any other miss.
            return null;                            // a malformed record
        }
    }

    /// <summary>
    /// One record's names, its passes, and the controls and flags it declares.
    /// </summary>
    private static ShaderDefinition ParseShader(string name, Guid guid, byte[] meta,
        IEnumerable<string> allNames, ISet<string>? sources)
    {
        // Read and GameShaderHashes pass dictionary key collections, so the HashSet copy is made
        // only for other enumerables.
        ICollection<string> all = allNames as ICollection<string> ?? allNames.ToHashSet(StringComparer.Ordinal);
        List<string> strings = Strings(meta).Select(s => s.Text).ToList();

        Dictionary<string, string> variants = PassesOf(name, strings, sources);
        // Pass names and the name ending in "_overdraw" are the shader's own names, so they are
        // never reported as controls.
        var own = new HashSet<string>(variants.Values, StringComparer.Ordinal) { name + "_overdraw" };
        string? parent = ParentOf(meta, name, all);

        var controls = new List<string>();
        // Only names before the first "DiffuseMap" are examined. If it is missing or comes first,
        // there are no controls and definitionFlags stays 0.
        int options = strings.IndexOf("DiffuseMap");
        uint definitionFlags = 0;
        if (options > 0)
        {
            foreach (string s in strings.Take(options))
                if (ShaderNames.ShaderFlags.TryGetValue(s, out uint flag)) definitionFlags |= flag;
            // Example: for strings [name, name + "_gbuffer", A, B, "DiffuseMap"] where A is a
            // ShaderFlags key and B matches nothing, definitionFlags gets A's bit and controls is
            // [B].
            controls.AddRange(strings.Take(options)
                .Where(s => !own.Contains(s) && s != parent && s != name && !ShaderNames.ShaderFlags.ContainsKey(s)));
        }

        // The shader's system flags, from every name in its record.
        uint flags = 0;
        // Trim strips spaces at either end, which Strings accepts as printable, before looking the
        // name up.
        foreach (string s in strings)
            if (ShaderNames.SystemFlags.TryGetValue(s.Trim(), out uint flag)) flags |= flag;

        // The id is the first four guid bytes read little-endian. Because the guid was built from
        // the table bytes, ToByteArray gives those same bytes back. The last argument is the
        // offset Tail returns, or 0 when Tail returns null.
        return new ShaderDefinition(name, BinaryPrimitives.ReadUInt32LittleEndian(guid.ToByteArray()), variants,
            controls, flags, Tail(meta)?.Offset ?? 0, definitionFlags);
    }

    /// <summary>
    /// The record's closing string, when it names another shader.
    /// </summary>
    private static string? ParentOf(byte[] meta, string name, IEnumerable<string> allNames)
    {
        ICollection<string> all = allNames as ICollection<string> ?? allNames.ToHashSet(StringComparer.Ordinal);
        string? tail = Tail(meta)?.Text;
        // The parent must be non-empty, differ from the shader's own name, and be another shader
        // record's name.
        return tail is { Length: > 0 } && tail != name && all.Contains(tail) ? tail : null;
    }

    internal static bool IsPrintable(ReadOnlySpan<byte> s)
    {
        // Only bytes 0x20 to 0x7E pass, so space counts as printable; an empty span passes.
        foreach (byte b in s)
            if (b < 0x20 || b >= 0x7F) return false;
        return true;
    }

    /// <summary>
    /// Whether a run of names is packed back to back, each starting where the last one ends.
    /// </summary>
    internal static bool Contiguous(List<(int Offset, string Text)> run)
    {
        // Example: (10, "ab") must be followed at offset 16, that is 10 + 4 + 2. Runs of zero or
        // one name always pass.
        for (int i = 1; i < run.Count; i++)
            if (run[i].Offset != run[i - 1].Offset + 4 + Encoding.ASCII.GetByteCount(run[i - 1].Text)) return false;
        return true;
    }

    /// <summary>
    /// The names in a record: each a 4-byte length and that many printable bytes; the scan
    /// resumes past each name found.
    /// </summary>
    internal static IEnumerable<(int Offset, string Text)> Strings(byte[] meta)
    {
        for (int i = 0; i + 4 <= meta.Length;)
        {
            int n = BinaryPrimitives.ReadInt32LittleEndian(meta.AsSpan(i, 4));
            // A value counts as a name only if its length is 1 to 200, it fits in the record, and
            // every byte is printable. Otherwise the scan moves one byte on, so unrelated bytes
            // that look like a name are also reported.
            if (n >= 1 && n <= 200 && i + 4 + n <= meta.Length && IsPrintable(meta.AsSpan(i + 4, n)))
            {
                yield return (i, Encoding.ASCII.GetString(meta, i + 4, n));
                // For example, bytes 03 00 00 00 'a' 'b' 'c' yield (0, "abc"), and the scan
                // resumes at offset 7.
                i += 4 + n;
            }
            else i++;
        }
    }

    /// <summary>
    /// The records in a version-2 TPAC's resource table: each one's kind, guid, name and data.
    /// </summary>
    internal static IEnumerable<(byte[] Kind, Guid Guid, string Name, byte[] Meta)> Records(string path)
    {
        byte[] table;
        uint rowCount;
        using (FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            byte[] head = new byte[36];
            // The 36-byte header holds the magic at offset 0, the version at 4, the row count at
            // 24 and the table length at 28. The table is read directly after the header.
            if (stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) != head.Length)
                throw new InvalidDataException($"{path}: shorter than a TPAC header");
            if (BinaryPrimitives.ReadUInt32LittleEndian(head) != 0x4341_5054 // "TPAC"
                || BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4)) != 2)
                throw new InvalidDataException($"{path}: not a version-2 TPAC");
            rowCount = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(24));
            uint tableLength = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(28));
            table = new byte[(int)tableLength];
            if (stream.ReadAtLeast(table, (int)tableLength, throwOnEndOfStream: false) != tableLength)
                throw new InvalidDataException($"{path}: resource table truncated");
        }

        // The capacity is capped so that a huge row count does not preallocate. The rows are
        // collected into a list, so the file is already closed and any format error is thrown when
        // Records is called.
        var records = new List<(byte[], Guid, string, byte[])>((int)Math.Min(rowCount, 100_000));
        int at = 0;
        // A row with an 8-byte name, 100 data bytes, one reader and no savers spans
        // 16+16+4+4+8+8+100+8+4+69+4 = 241 bytes. A short table throws ArgumentOutOfRangeException
        // from AsSpan, and oversized lengths throw OverflowException from checked.
        for (int i = 0; i < rowCount; i++)
        {
            byte[] kind = table.AsSpan(at, 16).ToArray(); at += 16;
            var guid = new Guid(table.AsSpan(at, 16).ToArray());    at += 16 + 4;    // guid, then a 4-byte field
            int nameLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(at, 4))); at += 4;
            string name = Encoding.UTF8.GetString(table, at, nameLength); at += nameLength;
            int size = checked((int)BinaryPrimitives.ReadUInt64LittleEndian(table.AsSpan(at, 8)));        at += 8;
            byte[] data = table.AsSpan(at, size).ToArray(); at += size + 8; // data, chunk
            uint readers = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(at, 4)); at += 4 + checked((int)readers * 69);
            uint savers = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(at, 4)); at += 4 + checked((int)savers * 48);
            records.Add((kind, guid, name, data));
        }
        return records;
    }
}
