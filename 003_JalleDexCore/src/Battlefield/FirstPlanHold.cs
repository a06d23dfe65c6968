namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Which battles hold their whole host to the first plan's men.
    /// </summary>
    public static class FirstPlanHold
    {
        /// <summary>
        /// Whether this map holds its whole host to the first plan's men.
        /// </summary>
        /// <remarks>
        /// A field battle always does; a siege does only where the wall split does not apply.
        /// </remarks>
        public static bool Holds(bool fieldBattle, bool siege, bool holdsTheWalls)
            => fieldBattle || siege && !WallSplit.Applies(siege, holdsTheWalls);
    }
}
