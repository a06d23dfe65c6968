namespace JalleDex.Core
{
    /// <summary>
    /// Asks whether a siege's attack or defence has passed a day standing, which is the question three
    /// different things ask in three different shapes.
    /// </summary>
    /// <remarks>
    /// Nothing is held as a boolean — a mod is loaded once, and a save loaded twice in a session would have
    /// the value the first load left. A reading's age is measured against now, and now is what it is read
    /// against.
    /// </remarks>
    public static class SiegeDay
    {
        /// <summary>The twenty-four hours a day stands in.</summary>
        public const uint HoursInADay = 24;

        /// <summary>
        /// Whether the siege stands — or the game draws the walls — as much as a day was passed since one
        /// clock's hours were read, and since this module drew attack or defence out of the other — a wait
        /// already over needs the one reading.
        /// </summary>
        public static bool SinceTheLoad(double phaseDays, uint? hoursAtTheAttach, uint? hoursNow)
        {
            // && binds before ||, so a positive phaseDays is enough alone. Otherwise both hours
            // must be read: attached at hour 100, it is true from hour 124. A missing reading
            // gives false.
            return phaseDays > 0 || hoursAtTheAttach is uint hoursThen && hoursNow is uint hours
                && hours >= hoursThen + HoursInADay;
        }

        /// <summary>
        /// Whether as much again passed since the walls came down; a fall with no hour read for it
        /// counts as passed.
        /// </summary>
        public static bool SinceTheFall(uint? hoursAtTheFall, uint? hoursNow)
        {
            // A fall with no hour counts as passed. A fall hour with no current hour counts as not
            // passed.
            if (!(hoursAtTheFall is uint hoursThen)) return true;
            return hoursNow is uint hours && hours >= hoursThen + HoursInADay;
        }

        /// <summary>
        /// What a siege's scene still waits for: the day since the walls fell, when they did, and then
        /// the attack standing a day (<see cref="SinceTheLoad"/>).
        /// </summary>
        public static SiegeWait Wait(double phaseDays, uint? hoursAtTheAttach, uint? hoursNow,
            bool wallsFell, uint? hoursAtTheFall)
        {
            // The fall is tested first, so TheFall is reported even while the load wait is pending
            // too. When the walls have not fallen, only the load is asked.
            if (wallsFell && !SinceTheFall(hoursAtTheFall, hoursNow)) return SiegeWait.TheFall;
            return SinceTheLoad(phaseDays, hoursAtTheAttach, hoursNow) ? SiegeWait.None : SiegeWait.TheLoad;
        }
    }
}
