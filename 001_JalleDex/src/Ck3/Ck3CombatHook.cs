using System.Text;

namespace JalleDex.Ck3;

/// <summary>
/// Locates the combat code in the game's executable, so a measurement can watch it run rather
/// than predict it.
///
/// The code is found by a masked byte pattern searched in the executable file; each match's raw
/// file offset is turned into a relative virtual address through the section table and rebased on
/// the module's base address in the running process. The RIP-relative operands inside the match
/// give the globals and the call target the site uses.
/// </summary>
public static class Ck3CombatHook
{
    /// <summary>Which bytes of <see cref="CombatPattern"/> must match ('x') and which are wildcards ('?').</summary>
    public const string CombatMask = "xxx????xxxxxx????xxx????xxxx?";

    /// <summary>
    /// Each mask must be as long as its pattern, or Search yields nothing. Each hook offset equals
    /// its pattern's length, so the three change together.
    /// </summary>
    public const string SiegeMask = "xxxxxxxxx????xxxxxxxxxxx";

    /// <summary>
    /// Where, relative to a combat pattern match, the hook is placed: just past the matched bytes.
    /// </summary>
    public const int CombatHookOffset = 29;

    /// <summary>
    /// Where, relative to a siege pattern match, the hook is placed: just past the matched bytes.
    /// </summary>
    public const int SiegeHookOffset = 24;

    public static IReadOnlyList<HookSite> FindCombatSites(
        Ck3Process process, IReadOnlyCollection<long>? combatDatabases = null)
    {
        if (process == null) throw new ArgumentNullException(nameof(process));
        byte[] image;
        // The pattern is searched in the file on disk, not in process memory, so every match is a
        // file offset that needs the section table to become an address.
        try { image = File.ReadAllBytes(process.ExePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The executable is not readable from here, so the address of the function cannot be
            // found, and no site is returned.
            return Array.Empty<HookSite>();
        }
        var sections = ReadSections(image);
        var sites = new List<HookSite>();
        // Every match becomes a site, overlapping ones included; choosing among them is left to
        // Resolve.
        foreach (var off in Search(image, CombatPattern, CombatMask))
        {
            // A match outside every section's raw data, such as in the headers, has no RVA and is
            // dropped.
            if (OffsetToRva(sections, off) is not { } rva) continue;
            // The mask's wildcard runs at 3..6, 13..16 and 20..23 are the three 32-bit
            // displacements read here. Each is relative to the byte just past its four bytes: 7,
            // 17 and 24. For example, rva 0x1000 with disp 0x200 gives target 0x1207.
            var disp = BitConverter.ToInt32(image, off + 3);
            var target = rva + 7 + disp; // rip ends the 7-byte load; target RVA
            var module = process.ModuleBase.ToInt64();
            var glob = module + target;
            var dbPtrAddr = module + rva + 24 + BitConverter.ToInt32(image, off + 20);
            var callArg = module + rva + 17 + BitConverter.ToInt32(image, off + 13);
            // A failed read leaves DatabasePointer null; such a site can still serve through its
            // manager.
            var database = process.ReadInt64(glob);
            sites.Add(new HookSite(
                Address: module + rva,
                HookAt: module + rva + CombatHookOffset,
                GlobalAddress: glob,
                DatabasePointer: database,
                SecondGlobal: dbPtrAddr,
                SecondValue: process.ReadInt64(dbPtrAddr),
                CallTarget: callArg,
                ManagerHoldsDatabase: HoldsAny(process, database, combatDatabases)));
        }
        return sites;
    }

    /// <summary>
    /// The combat site that serves one of the given combat databases — by its database pointer, or
    /// by its manager holding one of them.
    ///
    /// Only a unique match is an answer: when none or more than one site serves, this is
    /// <c>null</c>.
    /// </summary>
    public static HookSite? Resolve(
        Ck3Process process, IReadOnlyCollection<long>? combatDatabases)
    {
        // With nothing to match against, the executable is not even read.
        if (combatDatabases == null || combatDatabases.Count == 0) return null;
        var hits = FindCombatSites(process, combatDatabases)
            .Where(s => s.Serves(combatDatabases)).ToList();
        // No match and several matches both give null, so an ambiguous executable never picks a
        // site by order.
        return hits.Count == 1 ? hits[0] : null;
    }

    /// <summary>
    /// Whether a manager holds one of the given databases in any 8-byte slot of its first 2 KB.
    /// </summary>
    private static bool HoldsAny(
        Ck3Process process, long? manager, IReadOnlyCollection<long>? databases)
    {
        if (manager is not { } m || m == 0 || databases == null || databases.Count == 0) return false;
        // 2 KB, so the check does not depend on where in the manager the databases are kept.
        var blob = process.Read(m, 2048);
        if (blob == null) return false;
        // Only 8-byte-aligned slots are compared; a trailing partial slot of a short read is
        // ignored.
        for (var off = 0; off + 8 <= blob.Length; off += 8)
        {
            var slot = BitConverter.ToInt64(blob, off);
            if (databases.Contains(slot)) return true;
        }
        return false;
    }

    /// <summary>
    /// Every offset at which the masked pattern matches — overlapping hits included. Exposed for
    /// direct testing.
    ///
    /// An iterator, not a list, so a caller that needs only the first hit or a count does not pay
    /// for a list of them.
    /// </summary>
    public static IEnumerable<int> Search(byte[] image, byte[] pattern, string mask)
    {
        // This check runs on the first enumeration, not at the call. Mismatched lengths end the
        // sequence instead of indexing past the mask.
        if (image == null || pattern == null || mask == null
            || pattern.Length != mask.Length) yield break;
        // An image shorter than the pattern makes last negative, so nothing is yielded.
        var last = image.Length - pattern.Length;
        for (var i = 0; i <= last; i++)
        {
            var ok = true;
            for (var p = 0; p < pattern.Length && ok; p++)
                if (mask[p] == 'x' && image[i + p] != pattern[p]) ok = false;
            if (ok) yield return i;
        }
    }

    /// <summary>
    /// The image's section table as file-offset/RVA pairs. Empty when the header is not one this
    /// reads, which the search then sees as "nothing found" — the right failure.
    /// </summary>
    public static IReadOnlyList<Section> ReadSections(byte[] image)
    {
        var sections = new List<Section>();
        // 0x40 bytes are needed to read the PE header offset stored at 0x3C.
        if (image.Length < 0x40) return sections;
        var pe = BitConverter.ToInt32(image, 0x3C);
        // pe + 0x18 bounds the reads of the section count at pe+6 and the optional-header size at
        // pe+20.
        if (pe <= 0 || pe + 0x16 + 2 > image.Length) return sections;
        var count = BitConverter.ToUInt16(image, pe + 6);
        var optSize = BitConverter.ToUInt16(image, pe + 20);
        // The section table follows the 4-byte signature, the 20-byte file header and the optional
        // header.
        var secTable = pe + 0x18 + optSize;
        for (var i = 0; i < count; i++)
        {
            var e = secTable + i * 40;
            // A truncated table keeps the whole 40-byte entries read before it.
            if (e + 40 > image.Length) break;
            var name = Encoding.ASCII.GetString(image, e, 8).TrimEnd('\0');
            sections.Add(new Section(name,
                VirtualAddress: BitConverter.ToInt32(image, e + 12),
                VirtualSize: BitConverter.ToInt32(image, e + 8),
                RawAddress: BitConverter.ToInt32(image, e + 20),
                RawSize: BitConverter.ToInt32(image, e + 16)));
        }
        return sections;
    }

    /// <summary>The RVA of a raw-file offset, so it can be rebased to wherever the runtime put it.</summary>
    public static int? OffsetToRva(IReadOnlyList<Section> sections, int offset)
    {
        foreach (var s in sections)
            if (s.RawSize > 0 && offset >= s.RawAddress && offset < s.RawAddress + s.RawSize)
                return s.VirtualAddress + (offset - s.RawAddress);
        return null;
    }

    /// <summary>The bytes the combat site is found by; wildcarded bytes are zero here.</summary>
    public static readonly byte[] CombatPattern =
    {
        0x48, 0x8B, 0x0D, 0x00, 0x00, 0x00, 0x00, 0x48, 0x8D, 0x54, 0x24, 0x38, 0xE8, 0x00, 0x00,
        0x00, 0x00, 0x48, 0x8B, 0x15, 0x00, 0x00, 0x00, 0x00, 0x48, 0x85, 0xD2, 0x74, 0x00,
    };

    /// <summary>The bytes the siege site is found by; wildcarded bytes are zero here.</summary>
    public static readonly byte[] SiegePattern =
    {
        0x40, 0x53, 0x48, 0x83, 0xEC, 0x30, 0x4C, 0x8B, 0x05, 0x00, 0x00, 0x00, 0x00, 0x48, 0x8B,
        0xDA, 0x4C, 0x8B, 0xD9, 0x4D, 0x85, 0xC0, 0x74, 0x2C,
    };

    /// <summary>One section of an image — the offsets relate a raw file position to a relative
    /// virtual address.</summary>
    public readonly record struct Section(
        string Name, int VirtualAddress, int VirtualSize, int RawAddress, int RawSize);
}

/// <summary>
/// One match of the combat pattern in the running process: where it is, where the hook goes, and
/// what the globals it references hold.
/// </summary>
public sealed record HookSite(
    long Address,
    long HookAt,
    long GlobalAddress,
    long? DatabasePointer,
    long SecondGlobal = 0,
    long? SecondValue = null,
    long CallTarget = 0,
    bool ManagerHoldsDatabase = false)
{
    /// <summary>Whether this site's database pointer is one of the given databases, or its manager holds one.</summary>
    public bool Serves(IReadOnlyCollection<long> databases)
        => (DatabasePointer is { } db && databases.Contains(db)) || ManagerHoldsDatabase;
}
