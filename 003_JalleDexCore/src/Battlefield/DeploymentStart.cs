namespace JalleDex.Core.Battlefield;

public static class DeploymentStart
{
    /// <summary>
    /// True once deployment has been staged (<paramref name="staged"/>) and every
    /// man on the team is in a group with a class.
    /// </summary>
    public static bool EveryManHasHisGroup(bool staged, int menInGroupsWithAClass, int menOnTheTeam)
    {
        // menOnTheTeam > 0 keeps an empty team, where 0 equals 0, from counting as ready.
        return staged && menOnTheTeam > 0 && menInGroupsWithAClass == menOnTheTeam;
    }
}
