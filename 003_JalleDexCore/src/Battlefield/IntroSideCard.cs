using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// ONE side's card on the intro presence stage. A multi-member side
    /// is the SAME card shape: the leader's card grows by its joined
    /// members rather than each co-player getting a card of its own.
    /// `Rest`/`More` carry the overflow of names beyond those shown.
    /// </summary>
    public sealed record IntroSideCard(
        IntroMusterRealm Leader,
        System.Collections.Generic.IReadOnlyList<IntroMusterRealm> JoinedBy,
        System.Collections.Generic.IReadOnlyList<IntroMusterRealm> Rest,
        string More,
        /// <summary>
        /// The other realms also at war on this side, each with its OWN
        /// relation line. Empty when there are none.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<RequestWarRealm> AlsoAtWar,
        /// <summary>
        /// Overflow label for <c>AlsoAtWar</c>; empty by default.
        /// </summary>
        string AlsoMore = "");
}
