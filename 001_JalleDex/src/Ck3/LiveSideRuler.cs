namespace JalleDex.Ck3;

using JalleDex.Core.Ck3;

/// <summary>
/// Decides which identity a parsed side carries.
/// </summary>
public static class LiveSideRuler
{
    /// <summary>
    /// Returns the side's identity only when the army and every army on the
    /// side have no owner; otherwise null.
    /// </summary>
    public static LiveSideIdentity? IdentityFor(LiveSide side, LiveArmy army)
    {
        if (army.OwnerHandle != -1)
        {
            return null;
        }

        // An empty side yields null: All would be true for no armies, so the count check stops
        // that.
        if (side.Armies.Count == 0 || !side.Armies.All(a => a.OwnerHandle == -1))
        {
            return null;
        }

        return side.Identity;
    }
}
