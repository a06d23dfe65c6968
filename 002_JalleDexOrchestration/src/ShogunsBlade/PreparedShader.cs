namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// The established shader build of an installed DLC: the record of it, and the
/// store caching its compiled shaders.
/// </summary>
public sealed record PreparedShaderStore(string RecordFile, string Folder);

/// <summary>What the shader compile of a preparation reached, and where it left off.</summary>
public sealed record ShaderPreparationOutcome(int Shaders, int Files, int Compiles, int Failed,
    int Seconds, string FirstFailure)
{
    /// <summary>The compiled shader files that were needed.</summary>
    public int Needed { get; init; }

    /// <summary>The shaders that were lost.</summary>
    public int Lost { get; init; }
}

/// <summary>
/// The record a shader build leaves, telling one whether the build may be had
/// again rather than compiled afresh.
/// </summary>
public sealed record PreparedShaders(string Identity, string Index, int Shaders,
    int Compiled, int Seconds, DateTime PreparedUtc);
