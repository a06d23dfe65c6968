/*
 * Narrates apply outcomes in a chosen language from a Kind, an English line and optional values.
 * Render matches Kind and the values present to a catalogue key and fills it. It falls back to the
 * English line when the subject, a needed value or the key is missing. InLanguage resolves the
 * "Logs" catalogue for a language and then renders. ApplyPresentationCallback pairs an English
 * line with a problem flag.
 */
using System.Globalization;
using System.Linq;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;
using JalleDex.Core.Localization;

namespace JalleDex.Orchestration;

/// <summary>
/// One narrated apply outcome. It renders in the selected language and falls
/// back to its English line whenever a value or catalogue key is missing.
/// </summary>
public sealed record ApplyPresentationEvent(
    ApplyPresentationKind Kind, string English,
    string? Name = null, int? Handle = null, string? Effect = null,
    string? Detail = null, int? Count = null,
    string? Captor = null, PrisonType? Prison = null)
{
    public int CallbackOrdinal { get; init; } = -1;
    public bool CallbackIsProblem { get; init; }

    /// <summary>
    /// EffectsUnavailable counts as a problem whether Count is set or not, so interrupted runs are
    /// problems too.
    /// </summary>
    public bool IsProblem => Kind is ApplyPresentationKind.EffectFailed
        or ApplyPresentationKind.EffectsUnavailable
        or ApplyPresentationKind.CaptiveNotConfirmed;

    public string InLanguage(string language) =>
        Render(DomainText.For("Logs", language));

    /// <summary>Renders with an already resolved catalogue. A missing key or
    /// value, or an unknown kind, yields the English line.</summary>
    public string Render(DomainText words)
    {
        // An English catalogue returns the stored line directly, except for EffectFailed and
        // CaptiveNotConfirmed, which are still formatted through the catalogue.
        if (words.Language == "english"
            && Kind is not (
                ApplyPresentationKind.EffectFailed or ApplyPresentationKind
                    .CaptiveNotConfirmed))
            return English;
        // Name wins; otherwise the handle is formatted with the invariant culture, so 1234 stays
        // "1234". With neither, or without the handle key, subject is null and every subject-based
        // case falls to the default.
        string? subject = Name ?? (Handle is { } id && words.Keys.Contains("apply.subject.handle")
            ? words.Format("apply.subject.handle", ("handle", id
                .ToString(CultureInfo.InvariantCulture)))
            : null);
        // Each guard requires every value its key uses, so a missing value falls to the default
        // English line; Format also returns English when the key is absent.
        switch (Kind)
        {
            case ApplyPresentationKind.EffectPosted when subject is not null
                && Effect is not null:
                return Format("apply.effect.posted",
                    ("name", subject), ("effect", Effect));
            case ApplyPresentationKind.EffectApplied when subject is not null
                && Effect is not null:
                return Format("apply.effect.applied",
                    ("name", subject), ("effect", Effect));
            case ApplyPresentationKind.EffectFailed when subject is not null
                && Effect is not null && Detail is not null:
                return Format("apply.effect.failed",
                    ("name", subject), ("effect", Effect), ("detail", Detail));
            // The count uses N0 in the language's culture, so 1234 can render as "1,234" or
            // "1.234"; a negative count falls to the default.
            case ApplyPresentationKind.EffectsUnavailable
                when Count is { } effectCount && effectCount >= 0
                && Detail is not null:
                return Format("apply.effects.unavailable",
                    ("count", effectCount.ToString("N0",
                        DomainText.CultureFor(words.Language))),
                    ("detail", Detail));
            // A null Count with a Detail marks an interrupted run and uses a separate key.
            case ApplyPresentationKind.EffectsUnavailable
                when Count is null && Detail is not null:
                return Format("apply.effects.interrupted", ("detail", Detail));
            case ApplyPresentationKind.LegacyWoundOmitted when Effect is not null:
                return Format("apply.effect.legacy_wound",
                    ("effect", Effect));
            // The prison pattern matches only House or Dungeon; any other value, or null, keeps
            // the English line.
            case ApplyPresentationKind.CaptiveTaken when subject is not null
                && Captor is not null
                && Prison is PrisonType.House or PrisonType.Dungeon:
                string prisonKey = Prison == PrisonType.Dungeon
                    ? "prison.dungeon" : "prison.house_arrest";
                // Without the prison label the English line is kept.
                if (!words.Keys.Contains(prisonKey))
                    return English;
                return Format("apply.capture.taken",
                    ("name", subject), ("captor", Captor),
                    ("prison", words.Get(prisonKey)));
            // An unconfirmed capture needs a Detail as well as the subject and captor.
            case ApplyPresentationKind.CaptiveNotConfirmed when subject is not null
                && Captor is not null && Detail is not null:
                return Format("apply.capture.unconfirmed", ("name", subject),
                    ("captor", Captor), ("detail", Detail));
            default:
                return English;
        }

        // Falls back to the English line when the catalogue lacks the key.
        string Format(
            string key, params (string name, string value)[] arguments) =>
                words.Keys.Contains(key)
                    ? words.Format(key, arguments) : English;
    }
}

/// <summary>
/// The English outcome line of one callback together with its problem
/// classification.
/// </summary>
public sealed record ApplyPresentationCallback(
    string English, bool IsProblem = false);
