namespace JalleDex.Core.Battlefield;

public static class Shogun2AdvisorEvent
{
    public const string PlayerCommanderDown = "player_commander_down";
    public const string EnemyCommanderDown = "enemy_commander_down";
    public const string AlliedCommanderDown = "allied_commander_down";
    public const string EnemyAlliedCommanderDown = "enemy_allied_commander_down";
    public const string Winning = "winning";
    public const string Losing = "losing";
    public const string Victory = "victory";
    public const string Defeat = "defeat";
    public const string VictoryRecording = "creativeassembly.hb_okehazama_battle_won";
    public const string DefeatRecording = "creativeassembly.hb_okehazama_battle_lost";

    // Exported settlement observations are authoritative; the fourth outcome
    // remains unknown rather than being inferred into a second truth.
    public static string? ConfirmedResult(bool victory, bool defeat) =>
        victory == defeat ? null : defeat ? Defeat : Victory;

    /// <summary>
    /// Results are never queued through Offer, so they are never scheduled here.
    /// </summary>
    public static bool IsResult(string? eventKey) =>
        eventKey == Victory || eventKey == Defeat;
}

public sealed class Shogun2AdvisorScheduler
{
    // Measured CD2188 pack durations, including the script's 0.2s silence.
    private const float QuietAfterClipSeconds = 7f;
    private const float MinimumBalanceSampleSeconds = 2f;
    private const float MaximumBalanceSampleGap = 4f;
    // Both rising and falling pressure must persist. Hysteresis prevents a
    // casualty exchange around the ratio from becoming a queue of contradictory
    // advisor claims with no true win/loss condition.
    private const float SustainedBalanceSeconds = 8f;
    private const int MinimumCombatantsPerSide = 4;
    private const double PressureEntryRatio = 1.6;
    private const double PressureHoldRatio = 1.3;

    /// <summary>
    /// Maps each queued event to the battle time it was queued.
    /// </summary>
    private readonly Dictionary<string, float> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Once an event has played, this scheduler never queues it again.
    /// </summary>
    private readonly HashSet<string> _played = new(StringComparer.Ordinal);
    private float _nextSpeechAt;

    private float? _lastBalanceSample;
    private string? _pressure;
    private float _pressureSince;

    public void Offer(string eventKey, float battleSeconds)
    {
        // Balance is a continuous condition, so it uses the sampled path rather
        // than becoming a stale edge-triggered claim about the entire battle.
        if (string.IsNullOrEmpty(eventKey) || IsPressure(eventKey)
            || Shogun2AdvisorEvent.IsResult(eventKey) || !ValidTime(battleSeconds))
        {
            return;
        }

        Queue(eventKey, battleSeconds);
    }

    public void ObserveBalance(float battleSeconds, int friendlyActive, int enemyActive)
    {
        if (!ValidTime(battleSeconds))
        {
            return;
        }
        // With fewer than four active on either side, the streak and the sample are both cleared.
        // Later, this also keeps enemyActive above zero for the division.
        if (friendlyActive < MinimumCombatantsPerSide || enemyActive < MinimumCombatantsPerSide)
        {
            ChangePressure(null, battleSeconds);
            _lastBalanceSample = null;
            return;
        }

        if (_lastBalanceSample is { } previous)
        {
            float elapsed = battleSeconds - previous;
            // A clock that runs backwards gives a negative elapsed time and is treated as too
            // soon.
            if (elapsed < MinimumBalanceSampleSeconds)
            {
                // The advisor's sampling cadence is far finer than the clip
                // catalogue. Holding the prior sample prevents queue churn
                // and defers the next one far past the quiet period.
                return;
            }
            if (elapsed > MaximumBalanceSampleGap)
            {
                // A gap means the battle or map was not continuously observed.
                // Restart the streak rather than turning an old state into
                // present evidence.
                ChangePressure(null, battleSeconds);
            }
        }

        _lastBalanceSample = battleSeconds;
        // 16 against 10 gives 1.6, which enters Winning. 10 against 16 gives 0.625, which enters
        // Losing.
        double ratio = (double)friendlyActive / enemyActive;
        string? target = PressureFor(ratio);
        ChangePressure(target, battleSeconds);
        // A claim is queued only after 8 s of unbroken pressure. Queue ignores repeat calls while
        // the entry is still live.
        if (target != null && battleSeconds - _pressureSince >= SustainedBalanceSeconds)
        {
            Queue(target, battleSeconds);
        }
    }

    public string? Next(float battleSeconds, bool canSpeak, Func<string, bool> available,
        int enemyCasualties = 0, int enemyArmySize = 0)
    {
        if (!canSpeak || !ValidTime(battleSeconds) || battleSeconds < _nextSpeechAt)
        {
            return null;
        }

        // Integer halving: with 11 enemies this needs 6 casualties, since 5 is not more than 11/2
        // = 5.
        bool winningCanSpeak = enemyArmySize > 0 && enemyCasualties > enemyArmySize / 2;
        string? chosen = null;
        int chosenPriority = 0;
        float chosenTime = float.PositiveInfinity;
        foreach (KeyValuePair<string, float> entry in _pending)
        {
            string key = entry.Key;
            float queued = entry.Value;
            int priority = Priority(key);
            // Entries past their lifetime are skipped but stay pending until they are queued again
            // or removed.
            if (battleSeconds < queued || battleSeconds - queued > Lifetime(priority))
            {
                continue;
            }
            if (key == Shogun2AdvisorEvent.Winning && !winningCanSpeak)
            {
                continue;
            }
            if (IsPressure(key))
            {
                // Absence of a quick sample is allowed (long loads do not have
                // CD2188's 0.15-0.45s cadence), but stale evidence must not be
                // promoted after later casualties or a long gap. Use 4s, not
                // CD2188's exact 2-5s verdict band, for the dynamic claims.
                if (_lastBalanceSample is not { } sampled || battleSeconds - sampled > MaximumBalanceSampleGap)
                {
                    continue;
                }
            }
            // Within the QM's fixed priorities, the earliest queued event
            // wins; events queued together go to the lower key.
            if (priority < chosenPriority ||
                (priority == chosenPriority &&
                 (queued > chosenTime ||
                  (queued == chosenTime && string.CompareOrdinal(key, chosen) >= 0))))
            {
                continue;
            }
            // Availability is asked last, only for an event that would otherwise win.
            if (!available(key))
            {
                continue;
            }

            chosen = key;
            chosenPriority = priority;
            chosenTime = queued;
        }

        return chosen;
    }

    public void MarkPlayed(string eventKey, float battleSeconds, float durationSeconds)
    {
        // A sound file that cannot expose its duration must not consume the
        // event. Replacement assets can validate after this call and retry.
        if (!ValidTime(battleSeconds) || !ValidTime(durationSeconds) || durationSeconds <= 0
            || !_pending.Remove(eventKey))
        {
            return;
        }

        _played.Add(eventKey);
        // A 5 s clip played at 100 s blocks speech until 112 s.
        _nextSpeechAt = battleSeconds + durationSeconds + QuietAfterClipSeconds;
    }

    private void Queue(string eventKey, float battleSeconds)
    {
        // A pending event keeps its original time until its lifetime runs out; after that, it is
        // requeued with the new time.
        if (_played.Contains(eventKey) ||
            (_pending.TryGetValue(eventKey, out float queued) &&
             battleSeconds - queued <= Lifetime(Priority(eventKey))))
        {
            return;
        }

        _pending[eventKey] = battleSeconds;
    }

    private void ChangePressure(string? pressure, float battleSeconds)
    {
        if (_pressure == pressure)
        {
            return;
        }
        if (_pressure != null)
        {
            // Leaving a pressure state drops that state's queued claim.
            _pending.Remove(_pressure);
        }
        _pressure = pressure;
        // Any change restarts the 8 s streak.
        _pressureSince = battleSeconds;
    }

    private string? PressureFor(double ratio)
    {
        // Winning is entered at 1.6 and held down to 1.3. Losing is entered at 0.625 or below and
        // held up to about 0.769.
        if (ratio >= PressureEntryRatio ||
            (_pressure == Shogun2AdvisorEvent.Winning && ratio >= PressureHoldRatio))
        {
            return Shogun2AdvisorEvent.Winning;
        }
        if (ratio <= 1.0 / PressureEntryRatio ||
            (_pressure == Shogun2AdvisorEvent.Losing && ratio <= 1.0 / PressureHoldRatio))
        {
            return Shogun2AdvisorEvent.Losing;
        }
        return null;
    }

    private static bool IsPressure(string eventKey) =>
        eventKey == Shogun2AdvisorEvent.Winning || eventKey == Shogun2AdvisorEvent.Losing;

    /// <summary>
    /// NaN fails the comparison and is rejected along with negative and infinite times.
    /// </summary>
    private static bool ValidTime(float value) => value >= 0 && !float.IsInfinity(value);

    // Player-command loss outranks other claims; all else (including a claim
    // about the player's own allied command) is equal while it is current.
    private static int Priority(string eventKey)
    {
        return eventKey switch
        {
            Shogun2AdvisorEvent.PlayerCommanderDown => 4,
            Shogun2AdvisorEvent.EnemyCommanderDown or Shogun2AdvisorEvent.AlliedCommanderDown or Shogun2AdvisorEvent.EnemyAlliedCommanderDown => 3,
            Shogun2AdvisorEvent.Winning or Shogun2AdvisorEvent.Losing => 1,
            _ => 2,
        };
    }

    /// <summary>
    /// Commander events stay eligible for 30 s, and everything else for 14 s.
    /// </summary>
    private static float Lifetime(int priority) => priority >= 3 ? 30 : 14;
}
