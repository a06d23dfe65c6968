namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// A formation that can be commanded: its id, class, number of men, whether the AI controls
    /// it, and its power.
    /// </summary>
    public sealed record CommandableFormation(string Id, PhysicalClass Class, int Men, bool AiControlled, float Power);

    /// <summary>
    /// Which formation a commanded formation follows.
    /// </summary>
    /// <remarks>
    /// <paramref name="FollowsId"/> is the id of the formation it follows, or <c>null</c> when it
    /// follows none.
    /// </remarks>
    public sealed record FormationCommandAssignment(string Id, string? FollowsId);
}
