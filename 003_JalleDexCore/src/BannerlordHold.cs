namespace JalleDex.Core;

/// <summary>
/// Whether the hold on Bannerlord is kept or released, and how a held window is frozen.
/// </summary>
public static class BannerlordHold
{
    /// <summary>
    /// How long a window gets to minimise into the taskbar before it is frozen anyway.
    /// </summary>
    public static readonly TimeSpan MinimiseWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Checks run in this order. A game that is not running needs nothing. Fighting or starting
    /// releases even when a hold is wanted. A hold is kept only when it is wanted and the game has
    /// settled.
    /// </summary>
    public static BannerlordHoldVerdict Decide(bool wanted, bool running, bool fighting, bool starting, bool settled)
    {
        if (!running) return BannerlordHoldVerdict.NothingToDo;

        // Checked before wanted, so a fight or a start is never frozen.
        if (fighting || starting) return BannerlordHoldVerdict.Release;

        // An unsettled game is released even when a hold is wanted.
        if (!wanted || !settled) return BannerlordHoldVerdict.Release;

        return BannerlordHoldVerdict.Hold;
    }

    /// <summary>
    /// What the freeze does next for one window: a window that is still there and not yet minimised is
    /// minimised first, for at most <see cref="MinimiseWait"/>.
    /// </summary>
    /// <remarks>
    /// <c>hasWindow</c> is whether the process's main window handle is still there to minimise. Without one
    /// the freeze is immediate.
    /// </remarks>
    public static BannerlordFreezeStep FreezeStep(bool hasWindow, bool minimised, TimeSpan waited)
        => hasWindow && !minimised && waited < MinimiseWait ? BannerlordFreezeStep.MinimiseFirst : BannerlordFreezeStep.Freeze;

    /// <summary>
    /// Whether the running copy has reported that it has reached the main menu or the custom battle menu.
    /// </summary>
    public static bool HasSettled(BannerlordReady? signal, ProcessInstanceIdentity? running)
        => signal is not null && signal.IsFrom(running)
            && signal.State is BannerlordReadyState.MainMenu or BannerlordReadyState.CustomBattle;
}
