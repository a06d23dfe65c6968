/*
 * Declares two records that each pair a value with display text, and a row class that groups a
 * combo box, an apply button and a status label.
 */
using JalleDex.Ck3;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    private sealed record KingsSetupGameChoice(Version Game, string DisplayName);

    private sealed record JalleDexLanguageChoice(string Id, string DisplayName);

    private sealed class GameLanguageRow
    {
        public required ComboBox Choice { get; init; }

        public required ActionButton Apply { get; init; }

        public required Label Status { get; init; }

        /// <summary>
        /// These last three properties stay settable after creation, unlike the required init-only
        /// controls, and start as null or false.
        /// </summary>
        public string? LastRead { get; set; }

        public string? Message { get; set; }

        public bool Failed { get; set; }
    }
}
