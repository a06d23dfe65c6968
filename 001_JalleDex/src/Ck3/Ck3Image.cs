using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JalleDex.Ck3;

/// <summary>
/// Read-only access to the CK3 executable on disk, for the one job of finding
/// where its string-ref databases live.
///
/// The database vtables are a cold diagnostic path, so the file is read whole
/// and scanned; nothing here touches the running process. Answers are per
/// image: a second executable gets its own set, never the first one's.
/// </summary>
public sealed class Ck3Image
{
    private readonly string _path;
    private byte[]? _data;
    private readonly List<Section> _sections = new();
    private readonly Dictionary<string, IReadOnlyList<long>> _vtableCache = new();

    public Ck3Image(string path)
    {
        _path = path;

        // An assumed preferred base until the file's own header has been read.
        ImageBase = 0x140000000;
    }

    /// <summary>
    /// Hand over vtables already resolved elsewhere, so they are not scanned for again.
    /// </summary>
    public void Seed(IReadOnlyDictionary<string, List<long>> vtables)
    {
        foreach (var (key, value) in vtables) _vtableCache[key] = value;
    }

    /// <summary>Every vtable resolution this image holds, by class name.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<long>> Resolved => _vtableCache;

    /// <summary>
    /// Whether this image's bytes were read off disk.
    /// </summary>
    public bool ReadTheFile { get; private set; }

    private byte[] Data()
    {
        if (_data is not null) return _data;
        ReadTheFile = true;
        _data = File.ReadAllBytes(_path);
        var data = _data;

        // PE header: e_lfanew at 0x3C, then FileHeader (NumberOfSections at +6,
        // SizeOfOptionalHeader at +20), then OptionalHeader64 (ImageBase at +24).
        int pe = BitConverter.ToInt32(data, 0x3C) + 4;
        ushort numSec = BitConverter.ToUInt16(data, pe + 2);
        ushort optSize = BitConverter.ToUInt16(data, pe + 16);
        int opt = pe + 20;
        ImageBase = BitConverter.ToInt64(data, opt + 24);
        int pos = opt + optSize;

        for (int i = 0; i < numSec; i++)
        {
            string name = Encoding.Latin1.GetString(data, pos, 8).TrimEnd('\0');
            _sections.Add(new Section(
                name,
                VirtualSize: BitConverter.ToUInt32(data, pos + 8),
                VirtualAddress: BitConverter.ToUInt32(data, pos + 12),
                RawSize: BitConverter.ToUInt32(data, pos + 16),
                RawPointer: BitConverter.ToUInt32(data, pos + 20),
                Characteristics: BitConverter.ToUInt32(data, pos + 36)));
            pos += 40;
        }
        return _data;
    }

    private readonly record struct Section(
        string Name,
        long VirtualSize,
        long VirtualAddress,
        long RawSize,
        long RawPointer,
        uint Characteristics);

    /// <summary>
    /// The image's writable, non-executable sections, by name, RVA and virtual size.
    /// </summary>
    public IReadOnlyList<(string Name, long Rva, int Size)> WritableDataSections()
    {
        Data();
        const uint Execute = 0x2000_0000;
        const uint Writable = 0x8000_0000;
        return _sections
            .Where(s => (s.Characteristics & Writable) != 0
                     && (s.Characteristics & Execute) == 0)
            .Where(s => s.VirtualSize > 0)
            .Select(s => (s.Name, s.VirtualAddress, (int)s.VirtualSize))
            .ToList();
    }

    /// <summary>The image's preferred base address, from its optional header once the file has been read.</summary>
    public long ImageBase { get; private set; }

    /// <summary>The executable's size on disk.</summary>
    public long Length => new FileInfo(_path).Length;

    private long? OffsetToRva(long offset)
    {
        foreach (var s in _sections)
            if (offset >= s.RawPointer && offset < s.RawPointer + s.RawSize)
                return s.VirtualAddress + (offset - s.RawPointer);
        return null;
    }

    /// <summary>The RVAs of the vtables whose object locators point at this class's RTTI type descriptor, cached per class name.</summary>
    public IReadOnlyList<long> VtableRvas(string className)
    {
        if (_vtableCache.TryGetValue(className, out var cached)) return cached;
        var result = FindVtableRvas(className);
        _vtableCache[className] = result;
        return result;
    }

    private List<long> FindVtableRvas(string className)
    {
        byte[] data = Data();
        var results = new List<long>();

        // RTTI type descriptor name: ".?AV<ClassName>@@\0"
        byte[] rttiName = Encoding.Latin1.GetBytes(".?AV" + className + "@@\0");
        int nameOff = IndexOf(data, rttiName, 0);
        if (nameOff < 0) return results;

        // The type descriptor starts 16 bytes before its name.
        long? cdRva = OffsetToRva(nameOff - 16);
        if (cdRva is null) return results;

        byte[] cdRvaBytes = BitConverter.GetBytes((uint)cdRva.Value);
        int cdOff = IndexOf(data, cdRvaBytes, 0);

        while (cdOff >= 0)
        {
            // signature (offset 0) must be 1 for x64 COL
            int sigOff = cdOff - 12; // offset of 'signature' field
            if (sigOff >= 0 && BitConverter.ToUInt32(data, sigOff) == 1)
            {
                long? colRva = OffsetToRva(sigOff);
                if (colRva is not null)
                {
                    byte[] colAddr = BitConverter.GetBytes(ImageBase + colRva.Value);
                    int colOff = IndexOf(data, colAddr, 0);
                    while (colOff >= 0)
                    {
                        long? vtabOff = OffsetToRva(colOff + 8); // vtable right after COL pointer
                        if (vtabOff is not null)
                            results.Add(vtabOff.Value);
                        colOff = IndexOf(data, colAddr, colOff + 1);
                    }
                }
            }
            cdOff = IndexOf(data, cdRvaBytes, cdOff + 1);
        }

        return results;
    }

    /// <summary>
    /// The class name of CK3's ref database over a class, in the form <see cref="VtableRvas"/> takes.
    /// </summary>
    public static string RefDatabaseOf(string className) => "?$TPdxRefDatabase@V" + className + "@@$07";

    public IReadOnlyList<long> RefDatabaseVtableRvas(string className)
        => VtableRvas(RefDatabaseOf(className));

    private static int IndexOf(byte[] haystack, byte[] needle, int start)
    {
        int limit = haystack.Length - needle.Length;
        for (int i = start; i <= limit; i++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
                if (haystack[i + j] != needle[j]) { match = false; break; }
            if (match) return i;
        }
        return -1;
    }
}
