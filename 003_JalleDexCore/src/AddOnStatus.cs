using System;
using System.Collections.Generic;
using JalleDex.Core.Localization;

namespace JalleDex.Core
{
    /// <summary>
    /// How an add-on is reported on a battle's board: whether its folder is there, whether its setting is on, and which copy it was built from. Pure
    /// text, so it can be tested without a game or a panel.
    /// </summary>
    public static class AddOnStatus
    {
        /// <summary>
        /// What to say, in order: its folder, its setting, then which copy.
        /// </summary>
        /// <param name="installed">Whether the add-on is there to be read from.</param>
        /// <param name="enabled">
        /// Whether Bannerlord will load it; <c>null</c> when its launcher settings could not be read.
        /// </param>
        public static string Describe(bool installed, bool? enabled, string jalledexVersion, string sourceVersion, int? troops, string language = null)
        {
            DomainText view = BattleText.For(language);
            // A missing folder is "not installed" whether the setting is off or unread. Only a
            // setting that is on gets the folder-not-found wording.
            if (!installed)
            {
                return enabled == true ? view.Literal("enabled, but its folder was not found") : view.Literal("not installed");
            }

            // A null setting means the launcher settings could not be read, which is not the same
            // as off.
            string state = enabled switch
            {
                true => view.Literal("enabled"),
                false => view.Literal("installed, not enabled"),
                _ => view.Literal("installed; whether it is enabled could not be read"),
            };

            // Example, before translation: "1.2" with source "0.9" and 40 troops gives "enabled -
            // 1.2 from Shokuho 0.9, 40 troops". A count of 0 is still shown.
            var detail = new List<string>();
            if (!string.IsNullOrWhiteSpace(jalledexVersion))
            {
                detail.Add(jalledexVersion.Trim());
            }

            var build = new List<string>();
            if (!string.IsNullOrWhiteSpace(sourceVersion))
            {
                build.Add(view.Interpolated($"from Shokuho {sourceVersion.Trim()}"));
            }

            if (troops is int count)
            {
                build.Add(view.Interpolated($"{count} troops"));
            }

            if (build.Count > 0)
            {
                detail.Add(string.Join(", ", build));
            }

            // With no version and no troop count, the line says there is no build record.
            return detail.Count > 0 ? view.Interpolated($"{state} - {string.Join(" ", detail)}") : view.Interpolated($"{state} - no build record");
        }
    }
}
