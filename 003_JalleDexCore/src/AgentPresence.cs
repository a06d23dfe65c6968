using System;
using JalleDex.Core.Localization;

namespace JalleDex.Core
{
    /// <summary>
    /// What the prologue has to say about JalleDex's CK3 half once the campaign it is reading is loaded: that the Fight button will appear, what has
    /// to be reinstated when it cannot, and what the board sub-line has to say when JalleDex cannot watch CK3's battle panel. Pure, so it is tested
    /// without a game.
    /// </summary>
    public static class AgentPresence
    {
        /// <summary>
        /// How this copy of JalleDex sees the Fight button: on CK3's battle panel, pinned on without the panel being watched, or not there to be seen.
        /// </summary>
        public static AgentPresenceVerdict Decide(bool panelWatched, bool buttonPinned, bool olderAgentInCk3)
        {
            // Precedence: a watched panel wins over a pinned button, and the older-helper check
            // only matters when there is neither.
            if (panelWatched)
            {
                return AgentPresenceVerdict.Watching;
            }

            if (buttonPinned)
            {
                return AgentPresenceVerdict.BlindButPinned;
            }

            return olderAgentInCk3 ? AgentPresenceVerdict.OlderAgent : AgentPresenceVerdict.Blind;
        }

        /// <summary>
        /// What to say when JalleDex's CK3 helper is not beside the executable, or <c>null</c> when it is.
        /// </summary>
        public static string Missing(bool besideTheExe, string lookedIn)
        {
            // Null tells the caller there is nothing to warn about.
            if (besideTheExe)
            {
                return null;
            }

            return $"JalleDex's CK3 helper, JalleDex.Native.dll, is not in {lookedIn}. Unless a copy is already running inside CK3 from earlier, the Fight button cannot appear on CK3's battle panel. Reinstall JalleDex to put it back (on a development build, run tools\\build-native.ps1).";
        }

        /// <summary>The prologue board's sentence for where things stand.</summary>
        public static FormattableString Ready(AgentPresenceVerdict verdict, string playerName)
        {
            // Blind falls to the default case here.
            switch (verdict)
            {
                case AgentPresenceVerdict.Watching:
                    return $"Ready for {playerName}'s battles: open one in CK3 and the Fight button appears on its battle panel.";

                case AgentPresenceVerdict.BlindButPinned:
                    return $"Ready for {playerName}'s battles, but JalleDex cannot watch CK3's battle panel. The Fight button is pinned on, so it shows over the campaign map as well as over a battle.";

                case AgentPresenceVerdict.OlderAgent:
                    return HostWords.Line($"Not ready: CK3 is still using the helper an older version of JalleDex put into it, so the Fight button cannot appear for any of {playerName}'s battles. Restart CK3: JalleDex puts in its own helper when CK3 starts again.");

                default:
                    return $"Not ready: JalleDex cannot watch CK3's battle panel, so the Fight button cannot appear for any of {playerName}'s battles. Reinstall JalleDex (on a development build, run tools\\build-native.ps1).";
            }
        }

        /// <summary>The board's sub-line, or <c>null</c> when there is nothing to warn about.</summary>
        public static string Board(AgentPresenceVerdict verdict, string playerName)
        {
            // Blind and OlderAgent share one sub-line. Watching gives null.
            switch (verdict)
            {
                case AgentPresenceVerdict.Blind:
                case AgentPresenceVerdict.OlderAgent:
                    return $"Reading {playerName}'s campaign, but the Fight button cannot appear: JalleDex cannot watch CK3's battle panel.";

                case AgentPresenceVerdict.BlindButPinned:
                    return $"Reading {playerName}'s campaign. JalleDex cannot watch CK3's battle panel, so the Fight button is pinned on and shows over the map too.";

                default:
                    return null;
            }
        }
    }
}
