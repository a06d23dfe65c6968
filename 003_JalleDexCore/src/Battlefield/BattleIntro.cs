using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The title cards an overlay flies through, named apart from the <see cref="BattleSnip"/> scoreboards.
/// Each is the overlay's own caption card, drawn over the footage.
/// </summary>
public static class IntroPictures
{
    /// <summary>Past this a caption's alpha is whole.</summary>
    private const double Whole = 0.999;

    /// <summary>
    /// The caption cards at full alpha now that were not shown before and that
    /// <paramref name="shows" /> lets through, in the order of <see cref="Cards" />.
    /// </summary>
    /// <param name="flight">The camera's path, speaking its own caption windows.</param>
    /// <param name="time">Seconds into the film.</param>
    /// <param name="shows">Whether a card would be shown.</param>
    /// <param name="pictured">Every card already shown, read then filled.</param>
    /// <returns>The cards to draw now.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="flight" />, <paramref name="shows" /> or <paramref name="pictured" /> is
    /// null.
    /// </exception>
    public static IReadOnlyList<string> Due(
        IntroFlight flight, double time, Func<string, bool> shows, ISet<string> pictured)
    {
        if (flight == null)
        {
            throw new ArgumentNullException(nameof(flight));
        }

        if (shows == null)
        {
            throw new ArgumentNullException(nameof(shows));
        }

        if (pictured == null)
        {
            throw new ArgumentNullException(nameof(pictured));
        }

        // A fresh list each call, empty when no card newly reached full alpha.
        var due = new List<string>();
        foreach (var card in Cards)
        {
            // Alpha is tested first and shows last, so shows is only asked about whole, unshown
            // cards. A refused card is not recorded, so later calls ask about it again.
            if (IntroShots.CaptionAlpha(flight, card, time) >= Whole
                && !pictured.Contains(card)
                && shows(card))
            {
                // Recording it here, before returning, means the same pictured set never yields a
                // card twice, even if the caller drops the list.
                pictured.Add(card);
                due.Add(card);
            }
        }

        return due;
    }

    /// <summary>The title, then the snip's cards less its scoreboards.</summary>
    public static IReadOnlyList<string> Cards { get; } = new[] { IntroCaption.Title }
        .Concat(BattleSnip.Cards.Except(BattleSnip.Scoreboards))
        .ToArray();
}

/// <summary>
/// Whether a caption's tier may carry the crest of the realm it names.
/// </summary>
public static class IntroShields
{
    /// <summary>
    /// Whether the side's name comes with a title key from a source that stands for a realm. When not
    /// the tier stands bare text, no crest beside it.
    /// </summary>
    /// <param name="display">The side's name for display, as the composer resolved it.</param>
    /// <returns>True when the side's banners belong to its own realm.</returns>
    public static bool ArmsBelongTo(SideRealmName display)
    {
        // A null display, a null or blank title key, or any other source fails, and that side's
        // caption stands as bare text.
        return display is { TitleKey: { } title }
            && !string.IsNullOrWhiteSpace(title)
            && display.Source is RealmNameSource.Achievement or RealmNameSource.LandedRealm;
    }
}
