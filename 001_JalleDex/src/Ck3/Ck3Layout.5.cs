using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Ck3;

/// <summary>Per-build CK3 data-layout constants.</summary>
public sealed partial record Ck3Layout
{
    /// <summary>Every record we currently know the layout for.</summary>
    public static IReadOnlyList<Ck3Layout> Supported => Known.Value;

    /// <summary>Looks up record matching ck3.exe's sha256, or null if unsupported.</summary>
    public static Ck3Layout ForExe(Ck3BuildIdentity identity) =>
        identity is null
            ? null
            : Known.Value.FirstOrDefault(l => identity.Matches(l.Sha256));
}
