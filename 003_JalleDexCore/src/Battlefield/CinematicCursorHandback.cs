namespace JalleDex.Core.Battlefield;

/// <summary>
/// What the game's mouse cursor is doing when a cinematic asks the battle to hand it back, seen as the
/// facts the decision is built from rather than as the game's cursor manager: who holds the cursor
/// (the name and whether it is the active one) and whether cinematic mode wants the cursor free.
/// </summary>
public readonly struct CursorClaim
{
    /// <summary>
    /// default(CursorClaim) skips this constructor: its Name is null and both flags are false, so
    /// MustRelease answers false for it.
    /// </summary>
    public CursorClaim(string name, bool isActive, bool wantsCursor)
    {
        // A null name is stored as empty, so Name is never null for a claim built here.
        Name = name ?? string.Empty;
        IsActive = isActive;
        WantsCursor = wantsCursor;
    }

    public string Name { get; }

    /// <summary>True when the name is the one battle state holds the cursor under.</summary>
    public bool IsActive { get; }

    /// <summary>True when the game's own cinematic handling is asking for the cursor free.</summary>
    public bool WantsCursor { get; }
}

/// <summary>
/// The one decision behind the mouse cursor's leaving the battle when a cinematic asks for it.
/// </summary>
public static class CinematicCursorHandback
{
    /// <summary>
    /// True only when the battle has handed the cursor back, the claim is the active one, and the
    /// cinematics still ask to keep the cursor free. Every other case answers false.
    /// </summary>
    public static bool MustRelease(CursorClaim claim, bool battleHandedBack)
        => battleHandedBack && claim.IsActive && claim.WantsCursor;
}
