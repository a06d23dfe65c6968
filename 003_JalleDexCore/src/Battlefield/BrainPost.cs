namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// A post with its orientation.
    /// </summary>
    public readonly record struct BrainPost(float Across, float Ahead, float FacingAcross, float FacingAhead);
}
