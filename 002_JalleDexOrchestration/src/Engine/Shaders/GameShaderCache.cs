using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using JalleDex.Core;

namespace JalleDex.Orchestration.Engine.Shaders;

/// <summary>
/// The game's own shader cache folder, `%PROGRAMDATA%\Mount and Blade II Bannerlord\Shaders\CoreShaders\D3D11`.
/// The game looks every shader it needs up in `compressed_shader_cache.sack` beside its binary and in
/// this folder, and compiles any it finds in neither. This puts shaders the sack does not have into
/// the folder, in the numbered-file layout the game writes itself, so it does not have to compile them.
///
/// The folder's index, `shader_mapping.bin`, is `u32 magic | i32 buildLen | build | i32 modulesLen |
/// modules | (u32 hash | u32 options_hi | u32 options_lo | u32 system | u16 vtx | u8 stage | u32 file)*`.
///
/// <list type="bullet">
///   <item><description>when the index was written for the same sack, build and module list, its
///     records are kept and only the missing shaders are added;</description></item>
///   <item><description>with <c>keep_shader_cache_on_module_change=1</c> the module list is not
///     compared;</description></item>
///   <item><description>when a test for the game's own shaders is given and only the module list
///     differs, the records it accepts whose files exist are kept, and every other `.sacx` file is
///     removed;</description></item>
///   <item><description>otherwise the folder's `.sacx`, `.bin` and `.changeset` files are deleted and
///     the index is written anew. Identical shader bytes within one stage share one file.</description></item>
/// </list>
/// </summary>
public static class GameShaderCache
{
    /// <summary>The game's own index of its folder (the game writes this name).</summary>
    public const string IndexFile = "shader_mapping.bin";

    /// <summary>`%PROGRAMDATA%\Mount and Blade II Bannerlord\Shaders\CoreShaders\D3D11` — the game folder.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Mount and Blade II Bannerlord", "Shaders", "CoreShaders", "D3D11");

    /// <summary>The game's sack: `Shaders\D3D11\compressed_shader_cache.sack` under the given game folder.</summary>
    public static string Sack(string bannerlord) => Path.Combine(bannerlord, "Shaders", "D3D11", "compressed_shader_cache.sack");

    /// <summary>
    /// `Compile Changeset:` in the game's `package_info.txt`: the build the shaders were compiled
    /// against, a number of one to eight digits, or <c>null</c> when there is none.
    /// </summary>
    public static string? Build(string bannerlord)
    {
        string info = Path.Combine(bannerlord, "package_info.txt");
        if (!File.Exists(info)) return null;

        const string Key = "Compile Changeset:";
        foreach (string line in File.ReadLines(info))
        {
            if (!line.StartsWith(Key, StringComparison.Ordinal)) continue;
            string value = line[Key.Length..].Trim();
            // The first Compile Changeset line decides. If its value is empty, longer than eight
            // characters or not all ASCII digits, the result is null and later lines are not read.
            return value.Length is > 0 and < 9 && value.All(char.IsAsciiDigit) ? value : null;
        }
        return null;
    }

    /// <summary>
    /// The module list written into the index: the module ids without duplicates, ordinally
    /// sorted and joined with `;`, so it is the same string whatever order they came in.
    /// </summary>
    public static string ModulesLine(IEnumerable<string> moduleIds) =>
        string.Join(";", moduleIds.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal));

    /// <summary>One shader's keys, as the index records them.</summary>
    public readonly record struct Key(uint Hash, ushort VertexDeclaration, ulong Options, uint System, byte Stage)
    {
        /// <summary>From the packer's key.</summary>
        public static Key Of(ShaderKey key) => new(key.Hash, key.VertexDeclaration, key.Options, key.System, key.Stage);
    }

    /// <summary>The game's sack, as far as it is read. <c>Keys</c> is empty when it was read without them.</summary>
    public sealed record SackIndex(uint Magic, HashSet<Key> Keys, IReadOnlyDictionary<byte, uint> HighestFile);

    /// <summary>The folder's index: its magic, build, module list and records. Several records can share one file.</summary>
    public sealed record Index(uint Magic, string Build, string Modules, List<(Key Key, uint File)> Records);

    /// <summary>What an install did. <c>Wiped</c>: the folder's shader files and index were deleted first.</summary>
    public sealed record InstallOutcome(bool Wiped, int Added, int Present, int Files)
    {
        /// <summary>The records of the game's own that were kept when only the module list had changed.</summary>
        public int Kept { get; init; }
        /// <summary>The records that were dropped in that case.</summary>
        public int Dropped { get; init; }
    }

    /// <summary>
    /// Reads the sack's index: its magic, every record's key (unless <paramref name="keys"/> is
    /// false) and the highest file number of each stage.
    /// </summary>
    public static SackIndex ReadSack(string sack, bool keys = true)
    {
        byte[] index;
        using (FileStream stream = new(sack, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Span<byte> length = stackalloc byte[4];
            if (stream.ReadAtLeast(length, 4, throwOnEndOfStream: false) != 4)
                throw new InvalidDataException($"{sack}: too short");
            int count = BinaryPrimitives.ReadInt32LittleEndian(length);
            // The length must cover more than the 4-byte magic and cannot exceed the file. A
            // corrupt length is rejected before the buffer is allocated.
            if (count <= 4 || count > stream.Length)
                throw new InvalidDataException($"{sack}: its index length {count} does not fit");
            index = new byte[count];
            if (stream.ReadAtLeast(index, count, throwOnEndOfStream: false) != count)
                throw new InvalidDataException($"{sack}: index truncated");
        }

        int at = 0;
        uint Magic()
        {
            uint value = BinaryPrimitives.ReadUInt32LittleEndian(index.AsSpan(at));
            at += 4;
            return value;
        }

        uint magic = Magic();
        // The sack header holds 16 pairs of length-prefixed blobs before the record count. They
        // are only stepped over.
        for (int string_ = 0; string_ < 16; string_++)
            for (int packed = 0; packed < 2; packed++)
            {
                int length = BinaryPrimitives.ReadInt32LittleEndian(index.AsSpan(at));
                at += 4 + length;
            }
        int records = BinaryPrimitives.ReadInt32LittleEndian(index.AsSpan(at));
        at += 4;
        // The long cast keeps records * 24 from overflowing int. Example: 100,000,000 records need
        // 2,400,000,000 bytes.
        if (records < 0 || at + (long)records * 24 > index.Length)
            throw new InvalidDataException($"{sack}: {records} records do not fit its index");

        // No capacity is reserved when keys are not kept.
        HashSet<Key> keysHeld = new(keys ? records : 0);
        Dictionary<byte, uint> highest = new();
        for (int record = 0; record < records; record++)
        {
            (Key key, uint file) = Record(index.AsSpan(at, 24));
            if (keys) keysHeld.Add(key);
            /// <summary>
            /// A stage seen for the first time starts from 0.
            /// </summary>
            highest[key.Stage] = Math.Max(highest.GetValueOrDefault(key.Stage), file);
            at += 24;
        }
        return new SackIndex(magic, keysHeld, highest);
    }

    /// <summary>
    /// Reads the folder's index, or <c>null</c> when there is none or it cannot be read.
    /// </summary>
    public static Index? ReadIndex(string folder)
    {
        string path = Path.Combine(folder, IndexFile);
        if (!File.Exists(path)) return null;
        byte[] data = File.ReadAllBytes(path);

        try
        {
            int at = 0;
            string Text()
            {
                int length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
                // The long cast keeps a huge length from wrapping past the check.
                if (length < 0 || at + 4 + (long)length > data.Length)
                    throw new InvalidDataException("a header string runs past the file");
                string value = Encoding.UTF8.GetString(data, at + 4, length);
                at += 4 + length;
                return value;
            }

            // Fewer than 4 bytes throws ArgumentOutOfRangeException, which the catch below turns
            // into null.
            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
            at += 4;
            string build = Text();
            string modules = Text();

            List<(Key, uint)> records = new();
            // A trailing piece shorter than 24 bytes is ignored.
            while (at + 24 <= data.Length)
            {
                records.Add(Record(data.AsSpan(at, 24)));
                at += 24;
            }
            return new Index(magic, build, modules, records);
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or InvalidDataException)
        {
            // A header that does not fit the file: treat it as no index.
            return null;
        }
    }

    /// <summary>
    /// One 24-byte record: hash, options high and low, system, vertex declaration, stage, and the
    /// file number at <c>r[20..24]</c>.
    /// </summary>
    private static (Key Key, uint File) Record(ReadOnlySpan<byte> r)
    {
        uint hash = BinaryPrimitives.ReadUInt32LittleEndian(r);
        uint optionsHigh = BinaryPrimitives.ReadUInt32LittleEndian(r[4..]);
        uint optionsLow = BinaryPrimitives.ReadUInt32LittleEndian(r[8..]);
        uint system = BinaryPrimitives.ReadUInt32LittleEndian(r[12..]);
        ushort vertex = BinaryPrimitives.ReadUInt16LittleEndian(r[16..]);
        byte stage = r[18];
        uint file = BinaryPrimitives.ReadUInt32LittleEndian(r[20..]);
        // Options are stored high word first, in bytes 4 to 7, then the low word in bytes 8 to 11.
        // Byte 19 is never read.
        return (new Key(hash, vertex, (ulong)optionsHigh << 32 | optionsLow, system, stage), file);
    }

    /// <summary>Encoded the way <see cref="Record"/> reads it, for vendoring one in.</summary>
    public static byte[] RecordBytes(Key key, uint file)
    {
        byte[] buffer = new byte[24];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, key.Hash);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(4), (uint)(key.Options >> 32));
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(8), (uint)key.Options);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(12), key.System);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(16), key.VertexDeclaration);
        // Byte 19 stays zero.
        buffer[18] = key.Stage;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(20), file);
        return buffer;
    }

    /// <summary>The index's header: the magic, then the build and the module list, each length-prefixed.</summary>
    public static byte[] HeaderBytes(uint magic, string build, string modules)
    {
        byte[] building = Encoding.UTF8.GetBytes(build);
        byte[] packed = Encoding.UTF8.GetBytes(modules);
        // The 8 bytes are the magic and the build length; the 4 are the module-list length.
        // Example: build "12345" and modules "a;b" make 8 + 5 + 4 + 3 = 20 bytes.
        byte[] header = new byte[8 + building.Length + 4 + packed.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(header, magic);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), building.Length);
        building.CopyTo(header, 8);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8 + building.Length), packed.Length);
        packed.CopyTo(header, 12 + building.Length);
        return header;
    }

    /// <summary>Installs shaders whose bytes are already at hand.</summary>
    public static InstallOutcome Install(string folder, SackIndex sack, string build,
        IEnumerable<string> moduleIds, IReadOnlyList<(Key Key, byte[] Full)> shaders,
        bool keepOnModuleChange, Func<uint, bool>? gamesOwn = null) =>
        Install(folder, sack, build, moduleIds,
            shaders.Select(shader => (shader.Key, (Func<byte[]>)(() => shader.Full))).ToList(),
            keepOnModuleChange, gamesOwn);

    /// <summary>
    /// Deferred form: only shaders whose key is neither in the sack nor already listed (nor earlier
    /// in the same list) are written, and only their delegates are called.
    /// </summary>
    public static InstallOutcome Install(string folder, SackIndex sack, string build,
        IEnumerable<string> moduleIds, IReadOnlyList<(Key Key, Func<byte[]> Full)> shaders,
        bool keepOnModuleChange, Func<uint, bool>? gamesOwn = null)
    {
        // The folder must exist before ReadIndex and the GetFiles calls below.
        Directory.CreateDirectory(folder);

        string modules = ModulesLine(moduleIds);
        Index? existing = ReadIndex(folder);
        // owns means the index is for this sack and build. seen adds the same module list, unless
        // keepOnModuleChange skips that test. keep covers the case where only the module list
        // differs and a test was given.
        bool owns = existing is not null && existing.Magic == sack.Magic && existing.Build == build;
        bool seen = owns && (keepOnModuleChange || existing!.Modules == modules);
        bool keep = owns && !seen && gamesOwn is not null;
        // These are the keys of this install's shaders, whether or not they end up written.
        HashSet<Key> ours = shaders.Select(shader => shader.Key).ToHashSet();
        Func<(Key Key, uint File), bool> onDisk = record =>
            File.Exists(Path.Combine(folder, FileName(record.Key, record.File)));
        // With a matching index, records for shaders outside this list stay as they are. A listed
        // shader's record stays only if its file still exists; otherwise its key is not in
        // present, and the shader is written again below.
        List<(Key Key, uint File)> kept = seen ? existing!.Records.Where(r => !ours.Contains(r.Key) || onDisk(r)).ToList()
            : keep ? existing!.Records.Where(r => gamesOwn!(r.Key.Hash) && onDisk(r)).ToList()
            : [];
        // This counts the records left out by either filter. It is reported only in the keep case.
        int dropped = seen || keep ? existing!.Records.Count - kept.Count : 0;
        HashSet<Key> present = kept.Select(r => r.Key).ToHashSet();

        int alreadyPresent = 0;
        List<(Key Key, byte[] Full)> wanted = new();
        foreach ((Key key, Func<byte[]> full) in shaders)
        {
            // A key is skipped when the sack already has it or it was seen earlier (kept, or a
            // duplicate in this list). Only the remaining delegates run, and they all run before
            // any file is deleted, so a throwing delegate leaves the folder untouched.
            if (sack.Keys.Contains(key) || !present.Add(key)) { alreadyPresent++; continue; }
            wanted.Add((key, full()));
        }

        bool wiped = false;
        // An index that is not for this sack and build: its files are cleared before writing anew.
        if (!seen && !keep)
        {
            foreach (string pattern in new[] { "*.sacx", "*.bin", "*.changeset" })
                foreach (string path in Directory.GetFiles(folder, pattern))
                {
                    File.Delete(path);
                    wiped = true;
                }
            // Clearing this gives the new header below and rules out the early return.
            existing = null;
        }

        Dictionary<byte, uint> numbering = new();
        // New numbers start past the sack's highest file in each stage and past any kept record.
        // Example: sack highest 40 and a kept file 45 in one stage, so the next file there is 46.
        foreach ((byte stage, uint file) in sack.HighestFile) numbering[stage] = file + 1;
        foreach ((Key key, uint file) in kept)
            numbering[key.Stage] = Math.Max(numbering.GetValueOrDefault(key.Stage), file + 1);

        Dictionary<(byte Stage, string Hash), uint> written = new();
        int added = 0;
        int copied = 0;
        List<byte[]> appended = new();
        // These are the names of the files some record will list, used by the cleanup after the
        // index is written.
        HashSet<string> have = kept.Select(r => FileName(r.Key, r.File)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach ((Key key, byte[] full) in wanted)
        {
            // The SHA-256 of the bytes identifies the content within a stage. A second key with
            // the same bytes gets only a record pointing at the first file, and copied does not
            // grow.
            string copyOf = Convert.ToHexString(SHA256.HashData(full));
            if (!written.TryGetValue((key.Stage, copyOf), out uint file))
            {
                // Identical bytes within one stage share one file.
                file = numbering.GetValueOrDefault(key.Stage, 1u);
                numbering[key.Stage] = file + 1;

                WriteFile(Path.Combine(folder, FileName(key, file)), full);
                written[(key.Stage, copyOf)] = file;
                copied++;
            }
            appended.Add(RecordBytes(key, file));
            have.Add(FileName(key, file));
            added++;
        }

        // Nothing to add, nothing dropped, and the index is already there -- skip the rewrite.
        if (!keep && !wiped && added == 0 && dropped == 0 && existing is not null)
            return new InstallOutcome(false, 0, alreadyPresent, 0);

        using MemoryStream index = new();
        // A fresh folder takes the sack's magic. The keep case keeps the old magic under the new
        // build and module list. A matching index keeps its header unchanged, so with
        // keepOnModuleChange the old module list stays.
        byte[] header = existing is null ? HeaderBytes(sack.Magic, build, modules)
            : keep ? HeaderBytes(existing.Magic, build, modules)
            : HeaderBytes(existing.Magic, existing.Build, existing.Modules);

        index.Write(header);
        foreach ((Key key, uint file) in kept) index.Write(RecordBytes(key, file));
        foreach (byte[] record in appended) index.Write(record);
        // The index is written only after every shader file it lists, so it never names a file
        // that is not there yet.
        WriteFile(Path.Combine(folder, IndexFile), index.ToArray());

        // Only the game's own were kept, so every shader file no record lists goes.
        if (keep)
        {
            // This runs after the new index is in place. have ignores case, as the folder's file
            // names do.
            foreach (string path in Directory.GetFiles(folder, "*.sacx"))
                if (!have.Contains(Path.GetFileName(path))) File.Delete(path);
        }

        // Kept and Dropped are reported only when the game's own were kept under a changed module
        // list.
        return new InstallOutcome(wiped, added, alreadyPresent, copied)
        {
            Kept = keep ? kept.Count : 0,
            Dropped = keep ? dropped : 0,
        };
    }

    /// <summary>
    /// Rewrites the folder's index under the current module list, keeping only the records
    /// <paramref name="gamesOwn"/> accepts whose files exist. Null when there is no index,
    /// <paramref name="keepOnModuleChange"/> is set, the build differs or the module list is
    /// unchanged.
    /// </summary>
    public static InstallOutcome? KeepTheGamesOwn(string folder, string build,
        IEnumerable<string> moduleIds, Func<uint, bool> gamesOwn, bool keepOnModuleChange)
    {
        ArgumentNullException.ThrowIfNull(gamesOwn);
        Index? existing = ReadIndex(folder);
        if (existing is null || keepOnModuleChange || existing.Build != build) return null;

        string modules = ModulesLine(moduleIds);
        if (existing.Modules == modules) return null;   // already under their own list

        // The index's own magic makes owns true. The build was checked above and the module list
        // differs, so Install takes the keep path with no sack keys and no numbering floor.
        SackIndex empty = new(existing.Magic, [], new Dictionary<byte, uint>());
        // With no shaders, nothing is added; records are only kept or dropped.
        return Install(folder, empty, build, moduleIds, Array.Empty<(Key, Func<byte[]>)>(),
            keepOnModuleChange, gamesOwn);
    }

    private static string FileName(Key key, uint file) =>
        file.ToString(CultureInfo.InvariantCulture) + ShaderNames.StageLetter[key.Stage] + ".sacx";

    /// <summary>Written whole, under a name of its own, then moved over -- a reader never sees a half-written file.</summary>
    private static void WriteFile(string path, byte[] bytes)
    {
        const string Temp = ".tmp";
        // The temporary file sits beside the target, so the move is a rename within one folder.
        // CreateNew fails rather than reuse an existing file.
        string temp = path + "." + Guid.NewGuid().ToString("n")[..8] + Temp;
        try
        {
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Into the file, not only into the cache, before it is moved over the one the
                // game will open.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this deletes only what a
            // failure left behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Where the game reads its engine options.</summary>
    public static string EngineConfig => BannerlordDisplayMode.ConfigPath(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

    /// <summary>
    /// The shader quality bits for the engine config's <c>shader_quality</c>: 1024 for 2, 512 for 0,
    /// none for any other number, and 1024 when the setting cannot be read.
    /// </summary>
    public static uint QualityBits(string engineConfig)
    {
        try
        {
            if (File.Exists(engineConfig))
                foreach (string line in File.ReadLines(engineConfig))
                {
                    // Splitting at the first '=' only leaves any later '=' in the value. A line
                    // whose value does not parse is skipped, so a later shader_quality line can
                    // still decide.
                    string[] pair = line.Split('=', 2);
                    if (pair.Length == 2 && pair[0].Trim() == "shader_quality"
                        && int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int quality))
                        return quality == 2 ? 1024u
                            : quality == 0 ? 512u
                            : 0u;
                }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

        // This covers a missing file, no matching line and a read failure.
        return 1024u;
    }

    /// <summary>
    /// Whether the engine config sets <c>keep_shader_cache_on_module_change</c> to a non-zero number.
    /// </summary>
    public static bool KeepsCacheOnModuleChange(string engineConfig)
    {
        try
        {
            if (!File.Exists(engineConfig)) return false;
            foreach (string line in File.ReadLines(engineConfig))
            {
                string[] pair = line.Split('=', 2);
                // Here the first matching line decides. A value that does not parse counts as
                // false.
                if (pair.Length == 2 && pair[0].Trim() == "keep_shader_cache_on_module_change")
                    return int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                        && value != 0;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return false;
    }
}
