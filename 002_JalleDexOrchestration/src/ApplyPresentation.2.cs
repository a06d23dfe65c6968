namespace JalleDex.Orchestration;

using JalleDex.Core.Ck3;

/// <summary>Build effect lines.</summary>
public static class ApplyPresentation
{
    /// <summary>Sub-line: whether CK3 took a trait effect.</summary>
    public static ApplyPresentationEvent EffectResult(PendingTrait pending, bool accepted, string detail) =>
        EffectResult(
            pending,
            accepted,
            detail,
            pending.Fate.Name ?? $"character {pending.Fate.Handle}");

    /// <summary>Sub-line with an explicit effect subject.</summary>
    internal static ApplyPresentationEvent EffectResult(
        PendingTrait pending, bool accepted, string detail, string sourceSubject)
    {
        if (accepted)
        {
            // A posted call is only queued to CK3, so its line says posted rather than applied and
            // uses a separate kind.
            return new(
                pending.Call.Posts ? ApplyPresentationKind.EffectPosted : ApplyPresentationKind.EffectApplied,
                pending.Call.Posts
                    ? $"  {sourceSubject}: posted {pending.Call.What} to CK3, which applies it in its own update."
                    : $"  {sourceSubject}: CK3 applied {pending.Call.What}.",
                pending.Fate.Name,
                pending.Fate.Handle,
                pending.Call.What);
        }

        // The failure detail appears in the text and as its own field, so consumers can read it
        // without parsing the line.
        return new(
            ApplyPresentationKind.EffectFailed,
            $"  {sourceSubject}: {pending.Call.What} was NOT applied — {detail}",
            pending.Fate.Name,
            pending.Fate.Handle,
            pending.Call.What,
            detail);
    }

    /// <summary>Legacy wound line for archived results only.</summary>
    public static ApplyPresentationEvent LegacyWound(PendingTrait pending) =>
        new(
            ApplyPresentationKind.LegacyWound,
            "    (CK3 would also wound them for " + pending.Call.What
            + "; on this archived result that second step is not applied)",
            Effect: pending.Call.What);

    /// <summary>One capture result line.</summary>
    public static ApplyPresentationEvent CaptureResult(PendingCapture pending, JalleDex.Ck3.Agent.Ck3CaptureTaken result) =>
        new(
            result.Taken ? ApplyPresentationKind.CaptureTaken : ApplyPresentationKind.CaptureFailed,
            "  " + result.Said,
            pending.Plan?.Name ?? pending.Fate?.Name,
            pending.Fate?.Handle,
            null,
            result.Said,
            null,
            pending.Plan?.CaptorName,
            result.Prison);

    /// <summary>
    /// Recorded result callbacks translated to <paramref name="language"/> when each line matches one
    /// emitted event; lines without a matching event stay in English.
    /// </summary>
    /// <param name="events">Engine presentation events in emission order.</param>
    /// <param name="callbacks">Carried outcome callback lines in English.</param>
    /// <param name="language">Display language id.</param>
    /// <param name="problemsOnly">When true, keep only callback and effect lines needing attention.</param>
    public static IReadOnlyList<string> ForCallbacks(
        IReadOnlyList<ApplyPresentationEvent> events,
        IReadOnlyList<ApplyPresentationCallback> callbacks,
        string language,
        bool problemsOnly = false)
    {
        // Output keeps callback order; events only supply translations.
        var lines = new List<string>();
        var ok = 0;
        var problem = 0;
        foreach (var callback in callbacks)
        {
            // Problem and non-problem callbacks are numbered separately, so an ordinal pairs a
            // callback with an event of the same kind. For example, callbacks ok, problem, ok get
            // ordinals 0, 0, 1.
            var ordinal = callback.IsProblem ? problem++ : ok++;
            var linked = events.FirstOrDefault(item =>
                item.CallbackIsProblem == callback.IsProblem && item.CallbackOrdinal == ordinal);
            // A paired event whose English text differs from the recorded line is dropped. This
            // keeps the line in English rather than showing a translation of a different message.
            if (linked?.English != callback.English)
            {
                linked = null;
            }

            // When filtering, a non-problem callback is still kept if its matched event is a
            // problem. An unmatched event counts as not a problem.
            if (problemsOnly && !callback.IsProblem && linked?.IsProblem != true)
            {
                continue;
            }

            // Without a matching event the recorded English line is shown unchanged.
            lines.Add(linked?.InLanguage(language) ?? callback.English);
        }

        return lines.AsReadOnly();
    }
}

/// <summary>Everything captured, plus the presentation events emitted along the way.</summary>
public sealed record CapturePresentationRun(
    IReadOnlyList<CaptiveTaken> Captives,
    IReadOnlyList<ApplyPresentationEvent> Events);
