/*
 * Declares a record that links a setup mod to its label, action button, chapter number and flag.
 */
using System.Collections.Concurrent;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    private sealed record SetupModRow(JalleDexSetupMod Mod, Label Line, ActionButton Action, int Chapter, bool Shoguns);
}
