namespace JalleDex.Core
{
    /// <summary>
    /// What was found out about whether a module is loaded, and where from.
    /// </summary>
    public sealed record ModuleAnswer(bool Loaded, ModuleEvidence From, string Said);

    /// <summary>
    /// Where an answer came from, so a settings screen can say which side was asked rather than merely
    /// that nothing was found.
    /// </summary>
    public enum ModuleEvidence
    {
        /// <summary>The running Bannerlord was asked, and said these are the modules it loaded.</summary>
        RunningGame,

        /// <summary>No game was running, so the launcher's own list of modules ticked was asked.</summary>
        Launcher,

        /// <summary>Neither source gave an answer; <see cref="ModuleAnswer.Loaded"/> is false, not a finding.</summary>
        Unknown,

        /// <summary>The module's own folder in Bannerlord's Modules was read.</summary>
        Folder,
    }
}
