namespace JalleDex.Core.Battlefield;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A reinforcement runs its own evaluation and lays out its own placeholders, so its file
/// is not its sub-party's for the men itself: the block of sixty and the three block of
/// forty are the same file when the group is alone between the walls and at two different
/// points when it is the third of a thirds split, because the split keeps the sub-parties'
/// own order of file. A reinforcement that spawns under the recomputed column was therefore
/// drawn with the ground of another — the left block of one unit stood over the right
/// column of another, without the slightest gap between them; and one sally only knows a
/// unit by the column it spawned under, so a hand-off that had then to put it back back
/// onto the right file could not. So the file a reinforcement's ground is laid out by —
/// and the file it must spawn under, which the two always used to share — is the one its
/// men are on.
///
/// This holds only where the group actually followed the regiment's file. Where it did
/// not — among the thirds, wider than two blocks and carried across the whole line, or any
/// group once a command was in the wall fight — the recomputed file is kept, as it was
/// kept before the group ever joined a regiment and is kept whenever the order list says
/// nothing about its file (<see cref="ResolveOrders"/>, <see cref="Mustering"/>).
/// </summary>
public static class RegimentReinforcement
{
    /// <summary>
    /// This is true whenever WallSplit does not apply. The same test sends RegimentRestore to
    /// SplitPerWall.
    /// </summary>
    public static bool FollowsRegiment(bool siege, bool holdsTheWalls)
        => !WallSplit.Applies(siege, holdsTheWalls);

    /// <summary>
    /// The last column index a reinforcement can spawn under.
    /// </summary>

    public const int LastSpawnableFormation = 7;

    /// <summary>
    /// Where a man spawns in a battle other than the one his order list was written for
    /// (<see cref="StandingFormation"/> has the numbers). With no order list — a shorter
    /// battle written without orders — the column he kept last battle is all there is.
    /// </summary>
    public static int Formation(
        int planned, IReadOnlyDictionary<int, int>? standing, int slotCount = 8)
    {
        // A layout is set before anyone looks at it, never halfway through a fight over a
        // column nobody in the army asked for.
        FormationIndexLayout.ValidateCount(slotCount);

        if (standing is null)
        {
            // Without an order list, planned is returned as given and is not checked against the
            // layout.
            return planned;
        }

        // The column with the most of this group's men in it, the lower one wins
        // on a draw — ascending, so the case that never arises settles the same way too.
        const int none = -1;
        // Because strengthOn starts at 0, a column needs at least one man to be chosen.
        int strongest = none, strengthOn = 0;

        // Ascending keys with a strict > make the lower column win a tie.
        foreach (var pair in standing.OrderBy(p => p.Key))
        {
            if (FormationIndexLayout.IsRegular(pair.Key, slotCount) && pair.Value > strengthOn)
            {
                strongest = pair.Key;
                strengthOn = pair.Value;
            }
        }

        // No man of theirs has a column the stage knows, so there is nothing to follow.
        if (strongest < 0)
        {
            // Every column was either irregular for slotCount or held no men.
            return planned;
        }

        // The file the order list assigns them takes priority over the men's when
        // it carries their strength as well.
        if (standing.TryGetValue(planned, out var assigned) && assigned == strengthOn)
        {
            // Example: with standing {2:5, 4:5}, planned 4 returns 4 even though 2 won the tie,
            // while planned 6 returns 2.
            return planned;
        }

        return strongest;
    }
}
