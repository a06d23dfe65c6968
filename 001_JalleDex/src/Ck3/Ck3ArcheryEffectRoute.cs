namespace JalleDex.Ck3;

/// <summary>
/// Per-build vtable of the archery contest's save effect, the one its podium selectors end in. The
/// value is an RVA into one specific executable.
/// </summary>
public sealed record Ck3ArcheryEffectRoute(long SaveVtable)
{
    /// <summary>The route for a build; null for every build whose save effect has not been charted, which is all of them so far.</summary>
    public static Ck3ArcheryEffectRoute? For(string? tables) => tables switch
    {
        _ => null,
    };
}
