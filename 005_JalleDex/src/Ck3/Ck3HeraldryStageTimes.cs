using System.Globalization;
using System.Linq;

namespace JalleDex.Ck3;

/// <summary>How long each stage of a run took, by watching where the picture it reports goes to: atlas,
/// package, translation, checking.</summary>
public sealed class Ck3HeraldryStageTimes
{
    /// <summary>
    /// Each entry runs from its From until the next entry's From, or until the end for the last
    /// one.
    /// </summary>
    private readonly List<(Ck3HeraldryStage Stage, TimeSpan From)> _stages = new();

    /// <summary>Notes that a stage is under way as of <paramref name="at"/>. The first stage counts from
    /// the start; a report of the stage already under way changes nothing.</summary>
    public void Observe(Ck3HeraldryStage stage, TimeSpan at)
    {
        // The first stage is dated from zero whatever at says, so time before the first report
        // counts toward it.
        if (_stages.Count == 0)
        {
            _stages.Add((stage, TimeSpan.Zero));
            return;
        }

        // Only a repeat of the latest stage is dropped; a stage that comes back later gets a
        // second entry and shows twice.
        if (_stages[^1].Stage != stage)
            _stages.Add((stage, at));
    }

    /// <summary>Each stage's name and how long it filled, through <paramref name="end"/>.</summary>
    public IReadOnlyList<(Ck3HeraldryStage Stage, TimeSpan Took)> Durations(TimeSpan end)
        => _stages
            .Select((stage, i) => (stage.Stage, (i + 1 < _stages.Count ? _stages[i + 1].From : end) - stage.From))
            .ToArray();

    /// <summary>How the stages in this set spent their times, as one log line.</summary>
    public string Summary(TimeSpan end)
    {
        var parts = Durations(end).Select(d => Name(d.Stage) + " " + Seconds(d.Took));
        var list = string.Join(", ", parts);

        // With no stage observed, the line is only the total.
        return (list.Length == 0 ? "" : list + "; ") + Seconds(end) + " in all";
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot on every locale.
    /// </summary>
    private static string Seconds(TimeSpan span) => span.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";

    private static string Name(Ck3HeraldryStage stage) => stage switch
    {
        Ck3HeraldryStage.Atlas => "atlas",
        Ck3HeraldryStage.Package => "package",
        Ck3HeraldryStage.Translation => "translation",
        Ck3HeraldryStage.Checking => "checking",
        Ck3HeraldryStage.Connecting => "connecting",
        Ck3HeraldryStage.LiveArms => "live arms",
        Ck3HeraldryStage.LiveTranslation => "live translation",
        _ => stage.ToString()
    };
}
