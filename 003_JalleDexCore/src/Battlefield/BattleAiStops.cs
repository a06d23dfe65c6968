namespace JalleDex.Core.Battlefield;

/// <summary>
/// The three stops the menu draws, how each maps to a battle-AI choice, and what is said
/// when the game was started with or without RBM against the choice.
/// </summary>
public static class BattleAiStops
{
    /// <summary>The stop a choice is shown at</summary>
    public static BattleAiStop Of(BattleAiChoice choice) => choice switch
    {
        BattleAiChoice.Bannerlord => BattleAiStop.Bannerlord,
        BattleAiChoice.Rbm => BattleAiStop.Rbm,
        _ => BattleAiStop.JalleDex,
    };

    /// <summary>The choice a stop stands for; JalleDex's stop takes the v3 side</summary>
    public static BattleAiChoice ChoiceAt(BattleAiStop stop) => stop switch
    {
        BattleAiStop.Bannerlord => BattleAiChoice.Bannerlord,
        BattleAiStop.Rbm => BattleAiChoice.Rbm,
        _ => BattleAiChoice.JalleDexV3,
    };

    /// <summary>Whether the game is to be started with RBM for this choice</summary>
    public static RbmInTheStart StartFor(BattleAiChoice choice) =>
        choice == BattleAiChoice.Rbm ? RbmInTheStart.WithRbm : RbmInTheStart.Without;

    /// <summary>
    /// How the running game differs from the start the choice wants; nothing when it was
    /// made for that start or when whether RBM is loaded is not known.
    /// </summary>
    public static RbmDifference Differs(RbmInTheStart wanted, bool? rbmLoaded, RbmInTheStart? madeFor)
    {
        // When the game was started as wanted, or it is not known whether RBM is loaded, nothing
        // is reported. A null madeFor never equals wanted, so it goes on to compare.
        if (madeFor == wanted || !rbmLoaded.HasValue)
        {
            return RbmDifference.None;
        }

        var loaded = rbmLoaded.Value;
        // When RBM is wanted, the only difference reported is RBM missing.
        if (wanted != RbmInTheStart.Without)
        {
            return loaded ? RbmDifference.None : RbmDifference.NotLoaded;
        }

        // When RBM is not wanted, only RBM being loaded is reported. So wanted-without with loaded
        // gives LoadedButLeftOut, and wanted-with with not loaded gives NotLoaded.
        return loaded ? RbmDifference.LoadedButLeftOut : RbmDifference.None;
    }

    /// <summary>The line said for a difference, or nothing when there is none</summary>
    public static System.FormattableString Said(RbmDifference difference) => difference switch
    {
        RbmDifference.LoadedButLeftOut => JalleDex.Core.Localization.HostWords.Line(
            $"Bannerlord was started with RBM, which JalleDex loads only with RBM AI."),
        RbmDifference.NotLoaded => JalleDex.Core.Localization.HostWords.Line(
            $"Bannerlord was started without RBM, which RBM AI loads."),
        _ => null,
    };

    /// <summary>Every stop, in the order they are drawn: Bannerlord's own, JalleDex's own, then RBM's.</summary>
    public static System.Collections.Generic.IReadOnlyList<BattleAiStop> InOrder { get; } =
        System.Array.AsReadOnly(new[]
        {
            BattleAiStop.Bannerlord, BattleAiStop.JalleDex, BattleAiStop.Rbm,
        });

    /// <summary>The line that says how the choice is changed.</summary>
    public static System.FormattableString CloseToChangeIt { get; } =
        JalleDex.Core.Localization.HostWords.Line(
            $"Close Bannerlord and start it from JalleDex to change it.");
}
