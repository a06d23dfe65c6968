namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Which end-of-battle line should be said now, and how often.
    /// </summary>
    /// <remarks>
    /// The first line says how the battle ended; after that the line telling the player to press
    /// TAB for the results is repeated. Nothing is said while the results board is open.
    /// </remarks>
    public sealed class EndOfBattleLines
    {
        /// <summary>How long after the battle is finished before the first line.</summary>
        public const float FirstAfterSeconds = 3f;

        /// <summary>How long after a line before it is said again, while the battle is still on.</summary>
        public const float AgainAfterSeconds = 7f;

        /// <summary>
        /// This is an absolute time on the same clock as the times passed to Tick.
        /// </summary>
        private float _nextAt;
        private bool _saidHowItEnded;
        private bool _boardWasOpen;

        /// <summary>Start a count running from the moment the battle is finished.</summary>
        public EndOfBattleLines(float calledAt)
        {
            // For example, a battle finished at 10 gives its first line at 13.
            _nextAt = calledAt + FirstAfterSeconds;
        }

        /// <summary>
        /// The line to say now, and nothing when none is due.
        /// </summary>
        public EndOfBattleLine Tick(float now, bool boardOpen)
        {
            // An open board suppresses lines without moving the schedule, so a line that falls due
            // meanwhile is held until the board closes.
            if (boardOpen)
            {
                _boardWasOpen = true;
                return EndOfBattleLine.None;
            }

            // For example, the board closes at 20 while the next line was due at 15; that line now
            // waits until 23.
            if (_boardWasOpen)
            {
                _boardWasOpen = false;
                // once the board is taken down, the next line waits at least the first delay
                _nextAt = System.Math.Max(_nextAt, now + FirstAfterSeconds);
            }

            if (now < _nextAt)
            {
                return EndOfBattleLine.None;
            }

            // Each line said pushes the next one 7 seconds on, so lines said at 13 come again at
            // 20 and 27.
            _nextAt = now + AgainAfterSeconds;
            if (_saidHowItEnded)
            {
                return EndOfBattleLine.PressTab;
            }

            // The ending is announced only once, and every later due line is the TAB reminder.
            _saidHowItEnded = true;
            return EndOfBattleLine.HowItEnded;
        }

        /// <summary>
        /// The line that says how the battle ended, for the outcome it was won with.
        /// </summary>
        /// <remarks>
        /// <paramref name="losersGone"/> is whether the side that lost is already gone from the map;
        /// while it is not, the line says that side is fleeing.
        /// </remarks>
        public static string HowItEndedId(EndOfBattleOutcome outcome, bool losersGone)
        {
            switch (outcome)
            {
                case EndOfBattleOutcome.Won:
                    return losersGone ? "str_battle_won" : "str_enemies_are_fleeing_you_won";
                case EndOfBattleOutcome.Lost:
                    return losersGone ? "str_battle_lost" : "str_friendlies_are_fleeing_you_lost";
                // Any outcome other than Won or Lost gets the neutral line, whatever losersGone
                // is.
                default:
                    return "str_battle_finished";
            }
        }

        /// <summary>The line that tells them where the results are, for the outcome it belongs to.</summary>
        public static string PressTabId(EndOfBattleOutcome outcome)
        {
            switch (outcome)
            {
                case EndOfBattleOutcome.Won:
                    return "str_battle_won_press_tab_to_view_results";
                case EndOfBattleOutcome.Lost:
                    return "str_battle_lost_press_tab_to_view_results";
                default:
                    return "str_battle_finished_press_tab_to_view_results";
            }
        }
    }
}
