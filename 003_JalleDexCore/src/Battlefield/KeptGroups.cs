// src/JalleDex.Core/Battlefield/KeptGroups.cs
#nullable enable

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// One group's men as the battle begins, counted the way the mod assigns them: the named champions
    /// JalleDex put in this group, the guards among them, the sergeants that carried a champion in, and
    /// any other man the fight brought to the group.
    /// </summary>
    /// <param name="Index">Bannerlord's own index, which is what the group prints as.</param>
    /// <param name="Named">Named champions the mod put in this group before the battle began.</param>
    /// <param name="Guards">The king's guards among them.</param>
    /// <param name="Bearers">The sergeants that carried a named champion in.</param>
    /// <param name="Others">Anyone else the fight brought to this group.</param>
    public sealed record GroupAtStart(int Index, int Named, int Guards, int Bearers, int Others);

    /// <summary>
    /// Decides from its facts whether a group holds where the mod put it, on a defended wall, so the others
    /// can storm the ladders.
    ///
    /// One rule, for the Kingsguard and the Blades alike: a group is kept when it was made of named men and
    /// guards that no one else was put in. A group built of other men never counts as kept, and fights on
    /// with the rest as it used to.
    /// </summary>
    public static class KeptGroups
    {
        /// <summary>
        /// The keeping follows the wall split, so it holds only where one does.
        /// </summary>
        /// <param name="isPlayersTeam">Whether the group is on the player's team.</param>
        public static bool Applies(bool siege, bool holdsTheWalls, bool isPlayersTeam)
            => isPlayersTeam && WallSplit.Applies(siege, holdsTheWalls);

        /// <summary>
        /// Whether the group was filled with no one but the champions and the guards, so the mod put it
        /// together.
        /// </summary>
        public static bool Keeps(GroupAtStart group) => group != null && group.Others == 0 && group.Named + group.Guards > 0;

        /// <summary>
        /// Whether the man belongs to the group the mod put together: a champion in it, a guard of it, or a
        /// sergeant carrying a champion there.
        /// </summary>
        public static bool Belongs(GroupAtStart group, bool isNamed, bool isGuard, bool isBearer)
            => (isNamed && group.Named > 0) || (isGuard && group.Guards > 0) || (isBearer && group.Bearers > 0);

        /// <summary>
        /// Whether moving a man from one group to another is refused: a kept group neither gives up nor takes
        /// in men, unless the player orders it or the move stays within one group.
        /// </summary>
        public static bool RefusesTransfer(bool fromKept, bool toKept, bool isPlayerOrder, bool sameGroup)
            => !isPlayerOrder && !sameGroup && (fromKept || toKept);
    }
}
