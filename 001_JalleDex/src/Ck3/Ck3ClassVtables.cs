using System.Collections.Concurrent;

namespace JalleDex.Ck3;

/// <summary>
/// Where one CK3 build lays down the vtables of the classes this program reads.
/// </summary>
/// <param name="Province">Into the module: the province vtable's RVA.</param>
/// <param name="Character">Into the module: the character vtable's RVA.</param>
/// <param name="StaticModifier">Into the module: the static modifier vtable's RVA.</param>
public sealed record Ck3ClassVtableRoute(long Province, long Character, long StaticModifier);

public static class Ck3ClassVtables
{
    /// <summary>
    /// Keyed by the exact build string with ordinal comparison. Any other build, even one differing
    /// only in case, gets no route.
    /// </summary>
    private static readonly Dictionary<string, Ck3ClassVtableRoute> Known = new(StringComparer.Ordinal)
    {
        ["1.19.0.6"] = new(70215968, 70412808, 71363824),
    };

    /// <summary>The build's route, or null when its pins have not been recorded.</summary>
    public static Ck3ClassVtableRoute? For(string tables) =>
        !string.IsNullOrWhiteSpace(tables) && Known.TryGetValue(tables, out var route) ? route : null;

    /// <summary>
    /// Whether the object at <paramref name="province"/> is a province, read from memory.
    /// </summary>
    public static bool IsProvince(ICk3Memory memory, Ck3Layout layout, long province) =>
        RealProvince(memory, layout, province) == true;

    /// <summary>
    /// Whether the object is a province: by its tag when the layout has one, otherwise by its
    /// vtable. Null when nothing certain can be said.
    /// </summary>
    public static bool? RealProvince(ICk3Memory memory, Ck3Layout layout, long province)
    {
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(layout);

        // A negative offset means the layout has no tag. When a tag exists it always decides, even
        // if the build also has a vtable route.
        if (layout.ProvinceTag >= 0)
        {
            // An unreadable tag gives null, not false. Only a tag that was read can make the
            // answer false.
            return memory.ReadInt32(province + layout.ProvinceTag) is not { } kind
                ? null
                : kind == 1349676918;
        }

        // RVAs are relative to the module, so a zero module base or an unknown build leaves
        // nothing to compare against.
        var module = memory.ModuleBase.ToInt64();
        if (For(layout.Tables) is not { } route || module == 0 ||
            memory.ReadInt64(province) is not { } vtbl)
        {
            return null;
        }

        return vtbl == module + route.Province;
    }

    /// <summary>
    /// Whether the object is a character: by its tag when an offset is given, otherwise by its
    /// vtable. Null when nothing certain can be said.
    /// </summary>
    public static bool? RealCharacter(ICk3Memory memory, Ck3Layout layout, int tagOffset, long character)
    {
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(layout);

        // Follows the same order as provinces, but the tag offset comes from the caller rather
        // than the layout.
        if (tagOffset >= 0)
        {
            return memory.ReadInt32(character + tagOffset) is not { } kind
                ? null
                : kind == 1130914162;
        }

        var module = memory.ModuleBase.ToInt64();
        if (For(layout.Tables) is not { } route || module == 0 ||
            memory.ReadInt64(character) is not { } vtbl)
        {
            return null;
        }

        return vtbl == module + route.Character;
    }

    /// <summary>
    /// Whether <paramref name="address"/> holds exactly the vtable at RVA
    /// <paramref name="vtableRva"/>.
    /// </summary>
    public static bool IsOf(ICk3Memory memory, long address, long vtableRva)
    {
        ArgumentNullException.ThrowIfNull(memory);

        var module = memory.ModuleBase.ToInt64();
        // An RVA of zero means no recorded vtable, so it never matches.
        if (module == 0 || vtableRva == 0)
        {
            return false;
        }

        return memory.ReadInt64(address) is { } held && held == module + vtableRva;
    }
}
