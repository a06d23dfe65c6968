namespace JalleDex.Ck3;

/// <summary>Where a progress bar stands while CK3 translates and checks, as a share of a bar that runs
/// to the whole of what the run reports.</summary>
public static class Ck3HeraldryProgressBar
{
    /// <summary>
    /// LiveTranslation is not in this order, so a LiveTranslation report on a run that is not
    /// live-first always gives 1.
    /// </summary>
    private static readonly Ck3HeraldryStage[] Stages =
    [
        Ck3HeraldryStage.Atlas,
        Ck3HeraldryStage.Package,
        Ck3HeraldryStage.Translation,
        Ck3HeraldryStage.Checking,
        Ck3HeraldryStage.Connecting,
        Ck3HeraldryStage.LiveArms
    ];

    /// <summary>
    /// Live-first runs connect and read live arms before the atlas, and only they end with a live
    /// translation stage.
    /// </summary>
    private static readonly Ck3HeraldryStage[] LiveFirstStages =
    [
        Ck3HeraldryStage.Connecting,
        Ck3HeraldryStage.LiveArms,
        Ck3HeraldryStage.Atlas,
        Ck3HeraldryStage.Package,
        Ck3HeraldryStage.Translation,
        Ck3HeraldryStage.Checking,
        Ck3HeraldryStage.LiveTranslation
    ];

    private const double AtlasSeconds = 4.7;
    private const double PackageSeconds = 3.8;
    private const double TranslationSeconds = 4.3;
    private const double CheckingSeconds = 2.55;
    private const double ConnectingSeconds = 1.0;
    private const double LiveArmsSeconds = 2.0;
    private const double LiveReadSeconds = 1.0;
    private const double LiveTranslationSeconds = 1.0;

    /// <summary>How far along a run with these <paramref name="progress"/> is, as a share of the run's
    /// predicted length: 1 when the stage reported is not one of the run's stages.</summary>
    public static double Fraction(Ck3HeraldryProgress progress, bool liveExpected, bool liveFirst = false)
    {
        var order = liveFirst ? LiveFirstStages : Stages;
        // With no live stages expected, whole is 4.7 + 3.8 + 4.3 + 2.55 = 15.35; Translation at 1
        // of 2 gives (8.5 + 2.15) / 15.35, about 0.69.
        var whole = order.Sum(stage => Seconds(stage, liveExpected, liveFirst));
        double passed = 0;

        foreach (var stage in order)
        {
            var took = Seconds(stage, liveExpected, liveFirst);

            if (stage == progress.Stage)
            {
                // A Total of zero or less counts the stage as finished; Done is clamped so a count
                // past Total or below zero stays within this stage.
                var inStage = progress.Total <= 0
                    ? 1.0
                    : Math.Min(1.0, Math.Max(0, (double)progress.Done / progress.Total));

                return Math.Min(1.0, (passed + took * inStage) / whole);
            }

            passed += took;
        }

        return 1.0;
    }

    /// <summary>
    /// Live stages weigh nothing unless live arms are expected, so they neither lengthen the bar
    /// nor move it.
    /// </summary>
    private static double Seconds(Ck3HeraldryStage stage, bool liveExpected, bool liveFirst) => stage switch
    {
        Ck3HeraldryStage.Atlas => AtlasSeconds,
        Ck3HeraldryStage.Package => PackageSeconds,
        Ck3HeraldryStage.Translation => TranslationSeconds,
        Ck3HeraldryStage.Checking => CheckingSeconds,
        Ck3HeraldryStage.Connecting => liveExpected ? ConnectingSeconds : 0,
        Ck3HeraldryStage.LiveArms => liveExpected ? (liveFirst ? LiveReadSeconds : LiveArmsSeconds) : 0,
        Ck3HeraldryStage.LiveTranslation => liveExpected && liveFirst ? LiveTranslationSeconds : 0,
        _ => 0
    };
}
