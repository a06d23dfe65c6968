using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core
{
    /// <summary>
    /// Answers whether the running Bannerlord has a module loaded.
    /// </summary>
    public static class RunningModules
    {
        /// <summary>
        /// The id of the module whose copy of the update the loader injects — the code is this module's,
        /// replaceable as it stands while the name and the save data are not.
        /// </summary>
        public const string Rbm = "RBM";

        /// <summary>
        /// Decides what the game should ask of itself: a running Bannerlord's own word when there is one,
        /// else what its launcher would start — a player picks modules between the two.
        /// </summary>
        public static ModuleAnswer Has(string moduleId, BannerlordReady signal, int runningPid,
            ProcessInstanceIdentity running, Func<IReadOnlyList<string>> launcher)
        {
            // The launcher is checked even when a game is running and will not be called.
            if (launcher == null) throw new ArgumentNullException(nameof(launcher));

            // Once a game is running the launcher is never asked. A running game that has not
            // spoken is answered Unknown, not from the launcher.
            if (runningPid != 0)
            {
                // A signal from an earlier process is not used, and an empty module list counts as
                // not said rather than as nothing loaded.
                if (signal != null && signal.IsFrom(running) && signal.Modules.Count > 0)
                {
                    bool has = Contains(signal.Modules, moduleId);
                    return new ModuleAnswer(has, ModuleEvidence.RunningGame,
                        has ? "The running Bannerlord loaded " + moduleId + "." : "The running Bannerlord did not load " + moduleId + ".");
                }
                // Null is tested first, since IsFrom cannot be called on it.
                string why = signal == null ? "has not said which modules it loaded"
                    : !signal.IsFrom(running) ? "has not said which modules it loaded (the last word is from an earlier Bannerlord)"
                    : "did not say which modules it loaded";
                return new ModuleAnswer(false, ModuleEvidence.Unknown,
                    "The running Bannerlord " + why + ", so whether it has " + moduleId + " is not known.");
            }

            // The launcher is asked at most once, and only when no game runs.
            var selected = launcher();
            if (selected == null)
                return new ModuleAnswer(false, ModuleEvidence.Unknown,
                    "No Bannerlord is running and the launcher's module list could not be read, so whether the one JalleDex starts will have " + moduleId + " is not known.");

            bool has_launcher = Contains(selected, moduleId);
            return new ModuleAnswer(has_launcher, ModuleEvidence.Launcher,
                has_launcher ? "No Bannerlord is running; the launcher has " + moduleId + " ticked, so the one JalleDex starts will load it."
                    : "No Bannerlord is running; the launcher does not have " + moduleId + " ticked, so the one JalleDex starts will not load it.");
        }

        private static bool Contains(IEnumerable<string> ids, string moduleId)
        {
            // Ids are trimmed and compared without regard to case.
            return ids.Any(id => string.Equals(id?.Trim(), moduleId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
