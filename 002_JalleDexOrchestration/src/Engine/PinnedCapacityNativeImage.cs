/*
 * Loads a native engine file fully into memory, identifies it by the SHA-256 of its bytes and
 * accepts only a 64-bit PE32+ layout whose SizeOfImage matches the identified engine. Its checks
 * all run against these pinned bytes. Capacity edits must sit in executable sections, match the
 * file's preimage and avoid every base relocation. Executable bytes can be read by RVA, and a
 * function's unwind-table extent can be confirmed. Each RVA is mapped to a file offset by finding
 * the single section whose raw data holds the whole range and adding PointerToRawData minus
 * VirtualAddress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using JalleDex.Core.Engine;

namespace JalleDex.Orchestration.Engine;

public sealed class PinnedCapacityNativeImage
{
    private readonly byte[] _bytes;
    private readonly PEHeaders _headers;

    public BannerlordEngine Engine { get; }

    /// <summary>
    /// The stream is copied to its end but not disposed, so the caller keeps ownership. An unknown
    /// hash throws before the PE headers are parsed.
    /// </summary>
    public PinnedCapacityNativeImage(Stream source)
    {
        using (var copy = new MemoryStream())
        {
            source.CopyTo(copy);
            _bytes = copy.ToArray();
        }
        Engine = BannerlordEngine.For(Convert.ToHexString(SHA256.HashData(_bytes)))
            ?? throw new InvalidDataException("This native engine file has no verified JalleDex capacity patch.");
        using (var reader = new PEReader(new MemoryStream(_bytes, writable: false)))
        {
            _headers = reader.PEHeaders;
            // For a non-PE32+ file, PEHeader can be null, and the null-conditional makes the magic
            // test fail before SizeOfImage is dereferenced.
            if (_headers.CoffHeader.Machine != Machine.Amd64
                || _headers.PEHeader?.Magic != PEMagic.PE32Plus
                || _headers.PEHeader.SizeOfImage != Engine.ImageSize)
                throw new InvalidDataException("The native engine image layout is unsupported.");
        }
    }

    public void ValidateRelocations(IReadOnlyList<BannerlordCapacityPlan.Edit> edits)
    {
        foreach (var edit in edits)
        {
            // Single throws if no section, or more than one, holds the range. Ranges in a
            // section's zero-filled tail beyond SizeOfRawData are refused. For example, a section
            // at VA 0x1000 with raw pointer 0x400 maps RVA 0x1234 to file offset 0x634.
            var section = _headers.SectionHeaders.Single(header => edit.Rva >= header.VirtualAddress
                && (long)edit.Rva + edit.Before.Length <= (long)header.VirtualAddress + header.SizeOfRawData);
            if ((section.SectionCharacteristics & SectionCharacteristics.MemExecute) == 0)
                throw new InvalidDataException("A capacity edit is outside executable native code.");
            int raw = checked(section.PointerToRawData + edit.Rva - section.VirtualAddress);
            if (!_bytes.AsSpan(raw, edit.Before.Length).SequenceEqual(edit.Before))
                throw new InvalidDataException("A capacity preimage differs from the pinned source file.");
        }
        // The overlap check runs only after every edit's preimage has matched.
        RejectRelocationOverlap(edits, Relocations());
    }

    public byte[] ReadExecutable(int rva, int length)
    {
        // A bad length is also reported under the rva parameter name.
        if (rva < 0 || length <= 0)
            throw new ArgumentOutOfRangeException(nameof(rva));
        var section = _headers.SectionHeaders.Single(header => rva >= header.VirtualAddress
            && (long)rva + length <= (long)header.VirtualAddress + header.SizeOfRawData);
        if ((section.SectionCharacteristics & SectionCharacteristics.MemExecute) == 0)
            throw new InvalidDataException("The requested native function is outside executable code.");
        return _bytes.AsSpan(checked(section.PointerToRawData + rva - section.VirtualAddress), length).ToArray();
    }

    /// <summary>
    /// Scans the x64 exception directory, whose 12-byte entries start with begin and end RVAs.
    /// Exactly one entry may begin at rva, and its end must equal expectedEnd. Zero or duplicate
    /// matches throw.
    /// </summary>
    public void RequireFunctionExtent(int rva, int expectedEnd)
    {
        var directory = _headers.PEHeader.ExceptionTableDirectory;
        var section = _headers.SectionHeaders.Single(header =>
            directory.RelativeVirtualAddress >= header.VirtualAddress
            && (long)directory.RelativeVirtualAddress + directory.Size <= (long)header.VirtualAddress + header.SizeOfRawData);
        int raw = checked(section.PointerToRawData + directory.RelativeVirtualAddress - section.VirtualAddress);
        if (directory.Size <= 0 || directory.Size % 12 != 0)
            throw new InvalidDataException("Invalid native unwind table.");
        int matches = 0;
        for (int at = 0; at < directory.Size; at += 12)
        {
            if (BitConverter.ToInt32(_bytes, raw + at) != rva)
                continue;
            matches++;
            if (BitConverter.ToInt32(_bytes, raw + at + 4) != expectedEnd)
                throw new InvalidDataException("The reviewed native function extent differs.");
        }
        if (matches != 1)
            throw new InvalidDataException("The reviewed native function has no unique unwind extent.");
    }

    /// <summary>
    /// Enumerates lazily, so malformed blocks throw only while the caller is iterating. Each block
    /// holds an 8-byte header with the page RVA and the block size, followed by 2-byte entries. In
    /// each entry the top 4 bits give the type and the low 12 bits the offset. Type 0 is padding
    /// and is skipped, type 3 patches 4 bytes and type 10 patches 8. For example, page 0x2000 with
    /// entry 0xA010 yields (0x2010, 8).
    /// </summary>
    private IEnumerable<(int Rva, int Size)> Relocations()
    {
        var directory = _headers.PEHeader.BaseRelocationTableDirectory;
        if (directory.Size == 0)
            yield break;
        var section = _headers.SectionHeaders.Single(header =>
            directory.RelativeVirtualAddress >= header.VirtualAddress
            && (long)directory.RelativeVirtualAddress + directory.Size <= (long)header.VirtualAddress + header.SizeOfRawData);
        int position = checked(section.PointerToRawData + directory.RelativeVirtualAddress - section.VirtualAddress);
        int end = checked(position + directory.Size);
        while (position < end)
        {
            if (end - position < 8)
                throw new InvalidDataException("Incomplete native relocation block.");
            uint page = BitConverter.ToUInt32(_bytes, position);
            int blockSize = checked((int)BitConverter.ToUInt32(_bytes, position + 4));
            // The block size must cover at least its header, hold whole 2-byte entries and stay
            // inside the directory.
            if (blockSize < 8 || (blockSize & 1) != 0 || blockSize > end - position)
                throw new InvalidDataException("Invalid native relocation block.");
            for (int at = position + 8; at < position + blockSize; at += 2)
            {
                ushort entry = BitConverter.ToUInt16(_bytes, at);
                int size = (entry >> 12) switch
                {
                    0 => 0,
                    3 => 4,
                    10 => 8,
                    _ => throw new InvalidDataException("Unsupported native relocation type.")
                };
                if (size != 0)
                    yield return (checked((int)page + (entry & 0xfff)), size);
            }
            // Stepping by blockSize always advances, because blockSize is at least 8.
            position += blockSize;
        }
    }

    /// <summary>
    /// Uses half-open interval overlap, taking each edit's length from its preimage. For example, a
    /// relocation at 0x2010 of size 8 covers 0x2010 to 0x2017, so a 3-byte edit at 0x2016 is
    /// rejected, while one at 0x2018 passes.
    /// </summary>
    internal static void RejectRelocationOverlap(IReadOnlyList<BannerlordCapacityPlan.Edit> edits,
        IEnumerable<(int Rva, int Size)> relocations)
    {
        var ordered = edits.OrderBy(edit => edit.Rva).ToArray();
        foreach (var relocation in relocations)
        {
            if (ordered.Any(edit => edit.Rva < (long)relocation.Rva + relocation.Size
                && relocation.Rva < (long)edit.Rva + edit.Before.Length))
                throw new InvalidDataException("A capacity instruction overlaps a loader relocation.");
        }
    }
}
