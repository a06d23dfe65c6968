using System.Collections.Generic;
using System.Linq;

using static System.Enum;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// The army-plan decks as the journal keeps them — a list of what was drawn, one per line,
    /// and the last few kept (the draw is sliced to the most that can ever be asked in one day).
    /// Pure logic: the host adapter does the keeping.
    /// </summary>
    public static class ArmyPlanDecks
    {
        /// <summary>
        /// Each prefix ends in '=', so "yours=" never matches a "yourstands=" line and both kinds
        /// of line can share one text.
        /// </summary>
        const string Yours = "yours=", Theirs = "theirs=";
        const string YourStands = "yourstands=", TheirStands = "theirstands=";

        /// <summary>The most a day will ever need from one deck, and the most the journal keeps.</summary>
        public const int Most = 12;

        public static (IReadOnlyList<string> Yours, IReadOnlyList<string> Theirs) Parse(string kept)
        {
            IReadOnlyList<string> yours = System.Array.Empty<string>(); IReadOnlyList<string> theirs = System.Array.Empty<string>();
            // Null reads as empty; unrecognised lines are skipped, and if a prefix appears twice
            // the later line wins.
            foreach (var line in (kept ?? string.Empty).Split('\n'))
            {
                var l = line.Trim();
                if (l.StartsWith(Yours, System.StringComparison.Ordinal)) yours = Drawn(l.Substring(Yours.Length));
                else if (l.StartsWith(Theirs, System.StringComparison.Ordinal)) theirs = Drawn(l.Substring(Theirs.Length));
            }
            return (yours, theirs);
        }

        /// <summary>
        /// The literal "theirs=" must match the Theirs prefix, or Parse will not read it back.
        /// </summary>
        public static string Format(IReadOnlyList<string> yours, IReadOnlyList<string> theirs)
            => Yours + string.Join(",", Last(yours)) + "\ntheirs=" + string.Join(",", Last(theirs)) + "\n";

        /// <summary>The drawn stands kept the same way as the plan cards.</summary>
        public static (IReadOnlyList<string> Yours, IReadOnlyList<string> Theirs) ParseStands(string kept)
        {
            IReadOnlyList<string> yours = System.Array.Empty<string>(); IReadOnlyList<string> theirs = System.Array.Empty<string>();
            foreach (var line in (kept ?? string.Empty).Split('\n'))
            {
                var l = line.Trim();
                yours = l.StartsWith(YourStands, System.StringComparison.Ordinal) ? Stands(l.Substring(YourStands.Length)) : yours;
                theirs = l.StartsWith(TheirStands, System.StringComparison.Ordinal) ? Stands(l.Substring(TheirStands.Length)) : theirs;
            }
            return (yours, theirs);
        }

        public static string FormatStands(IReadOnlyList<string> yours, IReadOnlyList<string> theirs)
            => YourStands + string.Join(",", Last(yours)) + "\ntheirstands=" + string.Join(",", Last(theirs)) + "\n";

        static IReadOnlyList<string> Stands(string text)
        {
            var names = new List<string>();
            foreach (var token in text.Split(','))
                if (TryParse(token.Trim(), out DefensivePlan one) && IsDefined(typeof(DefensivePlan), one))
                    names.Add(one.ToString());
            return Last(names);
        }

        static IReadOnlyList<string> Drawn(string text)
        {
            var names = new List<string>();
            foreach (var token in text.Split(','))
                if (TryParse(token.Trim(), out ArmyPlanKind one) && IsDefined(typeof(ArmyPlanKind), one))
                    names.Add(one.ToString());
            return Last(names);
        }

        /// <summary>
        /// The newest entries are at the tail: 15 drawn skip 3 and keep the last 12. A list of 12
        /// or fewer is returned as it is.
        /// </summary>
        static IReadOnlyList<string> Last(IReadOnlyList<string> drawn)
            => drawn.Count > Most ? drawn.Skip(drawn.Count - Most).ToList() : drawn;
    }
}
