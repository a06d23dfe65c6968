/*
 * Names the two games, with alias names sharing their values.
 */
namespace JalleDex.Orchestration.Installs;

public enum InstalledGame
{
    Ck3,
    Bannerlord,
    /// <summary>
    /// Aliases equal Ck3, so they compare and switch as Ck3.
    /// </summary>
    CrusaderKings3 = Ck3,
    CrusaderKingsIii = Ck3,
    MountAndBladeIiBannerlord = Bannerlord,
}
