using JalleDex.Ck3.Agent;

namespace JalleDex.Host;

internal static class PanelStates
{
    /// Only a panel read as open takes a button; Unknown never does.
    internal static bool AllowsButton(PanelState panel) => panel == PanelState.Open;
}
