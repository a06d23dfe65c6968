namespace JalleDex.Orchestration.ShogunsBlade;

using JalleDex.Core.Localization;

/// <summary>
/// Only the first unmet need is reported: ShōgunsBlade, then the build, then the shaders. Any state
/// other than Yes or Outdated reads as needing a build.
/// </summary>
public static class ShogunateEditionReadiness
{
    /// <summary>
    /// Whether this install holds a built editions module, by its build record.
    /// </summary>
    public static bool BuiltIn(string bannerlord)
    {
        // A blank path is not an install and never reaches Path.Combine.
        if (string.IsNullOrWhiteSpace(bannerlord)) return false;
        // Only the record's presence is checked, not whether the build is current; a malformed
        // path counts as not built.
        try { return File.Exists(Path.Combine(ShogunateEditionInstall.ModuleFolder(bannerlord), "ModuleData/sbse-build.json")); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
    /// <summary>
    /// Why the edition cannot be played yet — or null, and go.
    /// </summary>
    public static JalleDex.Core.Localization.TextArgument? WhyNotReady(bool shogunsBladeReady, ShogunateEditionBuilt built, bool shadersPrepared = true) =>
        !shogunsBladeReady ? HostWords.Part("needs ShōgunsBlade") :
        built == ShogunateEditionBuilt.Outdated ? HostWords.Part("needs rebuilding; open ShōgunsBlade's book to rebuild it") :
        built != ShogunateEditionBuilt.Yes ? HostWords.Part("needs building; open ShōgunsBlade's book to build it")
        : !shadersPrepared ? HostWords.Part("needs its shaders prepared; open ShōgunsBlade's Prologue to prepare them")
        : null;
}
