/*
 * Describes how a duel ended; Abandoned carries no loser, downer or time.
 */
namespace JalleDex.Core.Battlefield
{
    public sealed record DuelEnding(string LoserId, string DownedById = null, double? MissionTime = null)
    {
        public static readonly DuelEnding Abandoned = new(null);
    }
}
