namespace JalleDex.Core.Contract
{
    /// <summary>
    /// The rules about what an engagement may be staged as and what it means to
    /// get back to CK3.
    /// </summary>
    public static class Engagements
    {
        /// <summary>
        /// Why this engagement cannot be staged, or null when it can.
        /// </summary>
        public static string Refusal(EngagementKind kind) => kind switch
        {
            EngagementKind.Field or EngagementKind.Siege or EngagementKind.Joust
                or EngagementKind.Archery or EngagementKind.Melee or EngagementKind.Duel => null,

            // An absent field deserialises to the default, which is Unspecified - a
            // request the Host wrote without saying what kind of fight it is.
            // Refusing names the cause instead of guessing one.
            EngagementKind.Unspecified => "the request does not say what kind of fight it is"
                + " - a Host older than this module wrote it, or it was written by hand; add"
                + " \"engagement\": \"field\"",

            _ => $"this is a '{kind}' engagement, which this build does not know how to stage"
        };

        /// <summary>
        /// Why this engagement must never go back to CK3 as battle casualties,
        /// or null when a normal battle's commit is what it should get.
        /// </summary>
        public static string WritebackRefusal(EngagementKind kind) => kind switch
        {
            EngagementKind.Joust => "this was a tournament joust: its winner goes back through"
                + " CK3's bracket, never through battle casualties",

            EngagementKind.Archery => "this was tournament archery: its podium goes back"
                + " through the tournament itself, never through battle casualties",

            // A melee's losing side is a team, so it goes back through the
            // tournament rather than as casualties.
            EngagementKind.Melee => "this was a tournament melee: its team result goes back"
                + " through the tournament itself, never through the battle write-back",

            EngagementKind.Duel => "this was a duel, not a battle: its result goes back to"
                + " CK3 through the duel itself, never through the battle write-back",

            _ => null
        };
    }
}
