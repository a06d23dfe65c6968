namespace JalleDex.Core.Battlefield;

/// <summary>
/// What the player's speech does to her own men.
///
/// <para>
/// A switch, not a slider, and three gates rather than two. It reads what the
/// game has already done for that moment — +0.1 morale from the address and
/// ×1.2 health from the attack intent — so there is nothing to re-put and the
/// OFF setting never wrote anything in the first place.
/// </para>
/// <para>
/// It has to be the general, because that is who the address goes to: on a
/// defensive battle the commander is shown to the attacker's lead, and firing
/// for a speech she did not make would be worse than not firing at all.
/// </para>
/// </summary>
public static class SergeantsAfterTheSpeech
{
    /// <summary>
    /// An absolute floor rather than a tolerance: the multiplier arrives as
    /// the float 1.2 widened, and 1.2f is not above it, so a strict inequality
    /// here turns its own gate off by construction.
    /// </summary>
    public const float AppliedStep = 0.0001f;

    /// <summary>
    /// All four gates must hold. If the switch is off, nothing else is looked at.
    /// </summary>
    public static bool TakeCommand(
        bool? switchedOn,
        bool addressShown,
        float moraleDelta,
        float healthMultiplier,
        bool youAreTheGeneral) =>
        IsSwitchedOn(switchedOn) && addressShown && youAreTheGeneral
        && IsPositive(moraleDelta, healthMultiplier);

    /// <summary>
    /// On unless written <i>false</i>. A row without the setting in it — one
    /// put in before this one existed — reads back as ON.
    /// </summary>
    public static bool IsSwitchedOn(bool? switchedOn) => switchedOn is not false;

    /// <summary>
    /// Either effect is enough. A morale gain of 0.1 passes, and so does 1.2f - 1f, about 0.2. A
    /// multiplier of exactly 1 adds nothing.
    /// </summary>
    public static bool IsPositive(float moraleDelta, float healthMultiplier) =>
        moraleDelta > AppliedStep || healthMultiplier - 1f > AppliedStep;

    /// <summary>
    /// The bodyguard is where he said he would be; the command group only
    /// assaults, and a skirmish has no one missing.
    ///
    /// <para>
    /// A group that keeps its player to defend is held by group intent
    /// (<c>can_defend_current_position</c>), so the bodyguard is kept home even
    /// when the lord's own is a Boar or a Warrior that assaults — and so the
    /// general himself, who has no group at all and is nobody's to command by
    /// account. Without this the vanguard and the right flank advance to the
    /// enemy line while he stands in the middle of ours, which the first proof
    /// showed at 584yd and 489yd apart.
    /// </para>
    /// </summary>
    public static ISet<int> KeptBack(
        bool assault,
        int? commanderGroup,
        int? guardGroup,
        bool guardFollowsHim = false)
    {
        var holding = new HashSet<int>();
        // A guard that follows him is held back in every battle, not only in an assault.
        if (guardFollowsHim && guardGroup is { } mine)
        {
            holding.Add(mine);
        }

        // Outside an assault, only a following guard is ever held back.
        if (!assault)
        {
            return holding;
        }

        if (commanderGroup is { } group)
        {
            holding.Add(group);
        }

        // When the commander and the guard share a group, the set holds it once.
        if (guardGroup is { } guard)
        {
            holding.Add(guard);
        }

        return holding;
    }
}
