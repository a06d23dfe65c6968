namespace JalleDex.Orchestration.Engine.Shaders;

public sealed partial class ShaderAssets
{
    /// <summary>The record's closing string, with where it starts; null when the record holds none.</summary>
    private static (int Offset, string Text)? Tail(byte[] meta)
    {
        (int Offset, string Text)? last = null;
        foreach (var found in Strings(meta)) last = found;
        return last;
    }
}
