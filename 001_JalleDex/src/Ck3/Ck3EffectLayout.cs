namespace JalleDex.Ck3;

/// <summary>
/// Per-build field offsets for the CK3 melee effect tree.
/// </summary>
public sealed record Ck3EffectLayout(
    int PhaseOnEnd,
    int Children,
    int ScriptedTemplate,
    int ScriptedArguments,
    int TemplateCache,
    int TemplateLock,
    int TemplatePlain,
    int SelectorPicks,
    int SelectorFlags,
    int SourceFile,
    int SourceLine,
    int IfElse,
    int SaveKey,
    int ContextRandom,
    int ContextSize,
    uint AgentProtocol)
{
    /// <summary>Whether the source file field is read as a view on this build.</summary>
    public bool SourceFileIsView { get; init; }

    public static readonly Ck3EffectLayout Build120 = new(880, 48, 80, 120, 224, 264, 272, 168, 172, 16, 40, 552, 80, 40, 48, 1u);

    public static readonly Ck3EffectLayout Build121 = new(616, 64, 96, 136, 256, 296, 304, 184, 188, 32, 56, 360, 96, 48, 56, 2u);

    /// <summary>
    /// This is the only layout that sets SourceFileIsView. The other layouts leave it false.
    /// </summary>
    public static readonly Ck3EffectLayout Build119 = new(880, 64, 96, 136, 240, 284, 288, 184, 188, 16, 32, 600, 96, 40, 48, 3u)
    {
        SourceFileIsView = true,
    };
}
