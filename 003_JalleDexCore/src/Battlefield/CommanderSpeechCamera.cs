using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Picks where the camera stands behind the commander while he speaks: the current siting while it stays clear, otherwise the preferred one or the first clear one,
/// and back toward the preference only once a better siting has stayed clear long enough and the current one has been held long enough.
/// </summary>
public sealed class CommanderSpeechCamera
{
    /// <summary>How long a better siting must have been clear before the camera returns to it.</summary>
    public const double ReturnClearSeconds = 1.75;

    /// <summary>How long a newly selected position is held before the camera may return to a better one. Rapid changes in receding terrain must not turn the sampled camera into teleportation.</summary>
    public const double MinimumHoldSeconds = 2.5;

    /// <summary>The spacing of the checkpoints sampled along a camera's route, in metres.</summary>
    public const float RouteSampleMetres = 2f;

    /// <summary>The least distance behind the commander, along his outward bearing, at which a siting counts as behind him.</summary>
    public const float MinimumRearMetres = 2f;

    /// <summary>
    /// The preference starts at the first choice.
    /// </summary>
    public int PreferredChoice { get; private set; }

    /// <summary>
    /// A value of -1 means nothing is chosen.
    /// </summary>
    public int CurrentChoice { get; private set; } = -1;

    /// <summary>
    /// Any new preference clears the current choice, the hold timer and all clearance, so the next
    /// Select chooses afresh.
    /// </summary>
    public void Prefer(int choice)
    {
        if (choice < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(choice));
        }
        PreferredChoice = choice;
        CurrentChoice = -1;
        _changedAt = _lastTime = double.NaN;
        ResetClearance();
    }

    /// <summary>
    /// Starts from a given choice instead of the preference: the preference resets to the first choice and the given one becomes current.
    /// </summary>
    public void StartWith(int choice)
    {
        // Prefer wipes all timing state, so the current choice has to be set after it.
        Prefer(0);
        if (choice < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(choice));
        }
        CurrentChoice = choice;
    }

    private double _changedAt = double.NaN;
    private double[] _clearSince = Array.Empty<double>();
    private double _lastTime = double.NaN;

    /// <summary>Keeps the current choice while it is clear; when it is not, takes the preferred one or else the first clear one. Otherwise returns to the preference, or to an earlier choice, once that has been clear long enough.</summary>
    public int Select(double time, int count, Func<int, bool> isClear)
    {
        if (isClear == null)
        {
            throw new ArgumentNullException(nameof(isClear));
        }
        // A time that is not finite returns -1 without touching state.
        if (double.IsNaN(time) || double.IsInfinity(time))
        {
            return -1;
        }
        // When time runs backwards, the hold and clearance timers are dropped. On the first call
        // _lastTime is NaN, so this test is false.
        if (time < _lastTime)
        {
            _changedAt = double.NaN;
            ResetClearance();
        }
        _lastTime = time;
        // No choices clears the current one but keeps the preference.
        if (count <= 0)
        {
            CurrentChoice = -1;
            ResetClearance();
            return -1;
        }
        // A preference beyond the count falls back to the first choice for good.
        if (PreferredChoice >= count)
        {
            PreferredChoice = 0;
        }
        // After StartWith, the hold starts counting at the first Select.
        if (CurrentChoice >= 0 && double.IsNaN(_changedAt))
        {
            _changedAt = time;
        }
        // When the number of choices changes, all clearance restarts.
        if (_clearSince.Length != count)
        {
            _clearSince = new double[count];
            ResetClearance();
        }

        // Each choice is checked at most once per call.
        var checkedChoices = new bool?[count];
        bool Clear(int choice)
        {
            // This caches the result, so isClear runs at most once per choice in each call.
            return checkedChoices[choice] ??= isClear(choice);
        }
        // A clearance timer starts at the first clear sighting and resets on any unclear one. For
        // example, with clear since 10.0 and changed at 9.0, a return is allowed at 11.75.
        bool ReadyToReturn(int choice)
        {
            if (!Clear(choice))
            {
                _clearSince[choice] = double.NaN;
                return false;
            }
            if (double.IsNaN(_clearSince[choice]))
            {
                _clearSince[choice] = time;
            }
            return time - _clearSince[choice] >= ReturnClearSeconds
                && time - _changedAt >= MinimumHoldSeconds;
        }

        // Losing the current choice moves the camera at once, with no hold.
        if (CurrentChoice < 0 || CurrentChoice >= count || !Clear(CurrentChoice))
        {
            var first = Clear(PreferredChoice) ? PreferredChoice : -1;
            if (first < 0)
            {
                for (var choice = 0; choice < count; choice++)
                {
                    if (Clear(choice))
                    {
                        first = choice;
                        break;
                    }
                }
            }

            // If nothing is clear this is -1, yet the change time is still stamped.
            CurrentChoice = first;
            _changedAt = time;
            ResetClearance();
            return first;
        }
        // At the preference there is nothing to return to, so no timers are kept.
        if (CurrentChoice == PreferredChoice)
        {
            ResetClearance();
            return CurrentChoice;
        }

        // Return to the preference, or else to the first earlier choice that has been clear long enough.
        var ready = ReadyToReturn(PreferredChoice) ? PreferredChoice : -1;
        // ReadyToReturn runs on every earlier choice, even after one is found, so all their timers
        // stay current. Putting "ready < 0" first would stop them. Later choices are never return
        // targets.
        for (var choice = 0; choice < CurrentChoice; choice++)
        {
            if (choice != PreferredChoice && ReadyToReturn(choice) && ready < 0)
            {
                ready = choice;
            }
        }
        if (ready >= 0)
        {
            CurrentChoice = ready;
            _changedAt = time;
            ResetClearance();
        }
        return CurrentChoice;
    }

    private void ResetClearance()
    {
        for (var i = 0; i < _clearSince.Length; i++)
        {
            _clearSince[i] = double.NaN;
        }
    }

    /// <summary>
    /// Strictly behind the commander: the lens lies more than MinimumRearMetres from the subject along the outward vector; a vanishing or infinite vector never counts.
    /// </summary>
    public static bool IsBehindCommander(Spot lens, Spot subject, Spot outward)
    {
        // A length under 0.01, infinite or NaN fails. The projection is compared to 2 × length to
        // avoid dividing: outward (3,4) with a lens offset of (3,4) gives 25 > 10.
        var length = Math.Sqrt(outward.X * outward.X + outward.Y * outward.Y);
        return length > 0.01 && !double.IsInfinity(length)
            && ((lens.X - subject.X) * outward.X + (lens.Y - subject.Y) * outward.Y) > MinimumRearMetres * length;
    }
}
