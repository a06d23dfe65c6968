/*
 * Declares a record that bundles a label with an era pack, two strings and a flag.
 */
using JalleDex.Ck3;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    private sealed record EraAddition(Label Line, string What, EraPack Pack, string Source, bool Shoguns);
}
