using JalleDex.Ck3.Agent;

namespace JalleDex.Host;

// When CK3's duel and contest screens are worth reading. With the agent's screen hooks they are read when a
// screen changes and for a moment after; without them, on a steady beat. A screen known to be closed is not read.
internal static class ScreenHooks
{
    internal static bool LookNow(bool hooked, bool changed, bool settling, bool beatDue) =>
        changed || settling || (!hooked && beatDue);

    // A duel is offered in an event window.
    internal static bool LooksAtDuels(PanelState eventWindow, PanelState eventShown) =>
        eventWindow != PanelState.Closed || eventShown != PanelState.Closed;

    // Bouts, melees and archery are on the tournament's activity screen or its events.
    internal static bool LooksAtContests(PanelState activity, PanelState eventShown) =>
        activity != PanelState.Closed || eventShown != PanelState.Closed;
}
