namespace JalleDex.Ck3;

/// <summary>
/// The scripted defines that decide how siege defender morale is computed — read straight off
/// the executable rather than typed in.
/// </summary>
/// <remarks>
/// These are globals, not heap objects, so the database machinery is blind to them and they are read
/// by RVA. The RVAs are per build; where a build's are not known there are none, and the caller must
/// say the number is computed rather than read.
/// </remarks>
public static class Ck3SiegeDefines
{
    /// <summary>The defines and where each lives, for the builds they are known for.</summary>
    static readonly Dictionary<string, Statics> Known = new(StringComparer.Ordinal)
    {
        ["1.19.0.6"] = new(BaseDefenderMorale: 0x570EB30, MoralePerFortLevel: 0x570EB38),
        ["1.20.1"]   = new(BaseDefenderMorale: 0x5C7D558, MoralePerFortLevel: 0x5C7D568),
        ["1.20.1.1"] = new(BaseDefenderMorale: 0x5C7D4D8, MoralePerFortLevel: 0x5C7D4E8),
        ["1.20.1.2"] = new(BaseDefenderMorale: 0x5C7E698, MoralePerFortLevel: 0x5C7E690),
        ["1.21.0"]   = new(BaseDefenderMorale: 0x68B2AD0, MoralePerFortLevel: 0x68B2AC8),
        ["1.21.1.1"] = new(BaseDefenderMorale: 0x691F550, MoralePerFortLevel: 0x691F558),
    };

    /// <summary>The defines' (RVA) for <paramref name="build"/>, or null when they are not known for it.</summary>
    public static Statics? For(string? build)
        => build is { Length: > 0 } && Known.TryGetValue(build, out var statics) ? statics : null;

    /// <summary>
    /// Read the two defines from the game, or refuse with the reason in <paramref name="problem"/>.
    /// </summary>
    public static bool TryRead(ICk3Memory? memory, string? build, out long baseDefenderMorale, out long moralePerFortLevel, out string problem)
    {
        // The outs are zeroed first, so every refusal leaves both at 0.
        baseDefenderMorale = 0;
        moralePerFortLevel = 0;
        if (memory == null) { problem = "no CK3 memory to read the siege defines from"; return false; }
        var statics = For(build);
        if (statics == null) { problem = "the siege defines' statics are not known for CK3 " + (build ?? "(unknown build)") + "; they are RVAs into one specific executable"; return false; }

        // The statics are RVAs, offsets from the module's load address. That address can differ
        // from run to run, so each absolute address is base plus RVA.
        long image = memory.ModuleBase.ToInt64();
        var baseRead = memory.ReadInt64(image + statics.BaseDefenderMorale);
        var perRead = memory.ReadInt64(image + statics.MoralePerFortLevel);
        // Both reads must succeed. A pair with one value missing is refused rather than returned
        // with a 0 in it.
        if (baseRead == null || perRead == null) { problem = "the siege defines could not be read from CK3"; return false; }

        baseDefenderMorale = baseRead.Value;
        moralePerFortLevel = perRead.Value;
        // Empty on success, so callers should go by the return value, not by the text.
        problem = string.Empty;
        return true;
    }

    /// <summary>Where in the executable the two defines live.</summary>
    public sealed record Statics(long BaseDefenderMorale, long MoralePerFortLevel);
}
