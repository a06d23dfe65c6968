/*
 * Declares request records that name where troops and heroes come from, plus role helpers in which
 * CommanderAndKnight counts as both commanding and holding a knight role.
 */
namespace JalleDex.Core.Contract;

public sealed record RequestTroopSource(
    TroopSourceKind Kind,
    int Count,
    string? BaseType = null,
    int RealmIndex = 0,
    int? ArmyIndex = null,
    int? RegimentIndex = null,
    int? Max = null,
    string? UnitBaseType = null);

public static class HeroRoles
{
    public static bool Commands(this HeroRole role)
        => role == HeroRole.Commander || role == HeroRole.CommanderAndKnight;

    public static bool HasKnightRole(this HeroRole role)
        => role == HeroRole.Knight || role == HeroRole.CommanderAndKnight;

    public static bool Duels(this HeroRole role)
        => role == HeroRole.Duellist;

    /// <summary>
    /// A zero role counts as no role. Two distinct nonzero roles become Knight when neither
    /// commands, Commander when neither holds a knight role, and otherwise CommanderAndKnight. For
    /// example, Commander with Knight gives CommanderAndKnight, and Duellist with Knight gives
    /// Knight.
    /// </summary>
    public static HeroRole Combine(HeroRole first, HeroRole second)
    {
        if (first == second)
        {
            return first;
        }

        if (first == 0)
        {
            return second;
        }

        if (second == 0)
        {
            return first;
        }

        if (!first.Commands() && !second.Commands())
        {
            return HeroRole.Knight;
        }

        if (!first.HasKnightRole() && !second.HasKnightRole())
        {
            return HeroRole.Commander;
        }

        return HeroRole.CommanderAndKnight;
    }
}

public sealed record RequestHeroSource(int? CommanderIndex = null, int? KnightIndex = null);
