using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

/// <summary>Small things the window's pages name: the prologue's chapters, the Shōgunate's periods, Shokuho's grounds and the words of a few bars.</summary>
internal sealed partial class MainWindow
{
    private static class PrologueChapter
    {
        /// <summary>The armoury chapter, where a volume's own cultures and packs are chosen.</summary>
        internal const int Personalization = 2;
    }

    /// <summary>The Shōgunate Edition's periods, read once from the roster beside the program.</summary>
    private static readonly Lazy<IReadOnlyList<ShogunateEditionPeriod>> EditionPeriods =
        new(() => ShogunateEditionRoster.Periods(AppContext.BaseDirectory));

    /// <summary>Shokuho's duel grounds and arenas, counted once from the scenes list ShōgunsBlade ships.</summary>
    private static readonly Lazy<(int Duels, int Arenas)> ShokuhoGrounds =
        new(() => ShogunsBladeInstall.Grounds(Path.Combine(AppContext.BaseDirectory, "shogunsblade", ShogunsBladeMaps.Catalogue)));

    private static class BattleSize
    {
        /// <summary>A ratio as whole percent: 0.75 reads 75.</summary>
        internal static string Percent(double ratio) => Math.Round(ratio * 100).ToString(Culture);
    }

    private static class BattleCapacity
    {
        /// <summary>An engine slot step as the agents it holds: each step is 2040.</summary>
        internal static string SlotLabel(int step) => (step * 2040).ToString("N0", Culture);
    }

    /// <summary>The banners' settings, written as the bars and switches move.</summary>
    private Dressing BattlefieldDressing => new(_settings);

    private readonly record struct Dressing(HostSettings Settings)
    {
        internal void SetBannermen(bool on) => Settings.Bannermen = on;
        internal void SetLevyMenPerBanner(int men) => Settings.LevyMenPerBanner = men;
        internal void SetMenAtArmsMenPerBanner(int men) => Settings.MenAtArmsMenPerBanner = men;
    }
}
