using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// <summary>What a tournament bout is fought in.</summary>
public static class SparringWeapons
{
    /// <summary>The bout's terms as a huntsman wears them: the same terms, fought without armour.</summary>
    public static RequestDuel HuntsmanBoutTerms(RequestDuel terms) => terms with { Armoured = false };
}

public static partial class StageService
{
    /// <summary>A knights' tournament bout: to a knockout, so no death rule.</summary>
    private static RequestDuel KnightBoutTerms => new(Fatality: null!, Tournament: true);
}
