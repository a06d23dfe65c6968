using System;
using System.Collections.Generic;

namespace JalleDex.Core;

/// <summary>
/// The Kingdom Editor is the work of many tastes, and the list of who made it is long
/// enough that reading it top to bottom in the editor is not a thing anyone does. But it
/// is the kind of thing a person wants sitting written down somewhere reachable, so that
/// somewhere is the editor's own About screen.
///
/// This lists the people and the works, nothing about the maker. Nobody is to be named
/// here as the author of the thing, as if a pack of weapons and a pair of sliders were
/// something one person made alone. The credits cover making it and, where the thanks
/// deserve it, the tastes that pushed it toward what it is. The original Crusader Blade, and the culture packs that have followed it.
/// </summary>
public static class AboutCredits
{
    /// <summary>
    /// Says why the client-only editor is recognisable at all: the original is what this
    /// grows out of, and the packs named after it are the ones it copies its own slider
    /// set off.
    /// </summary>
    public const string InspiredBy =
        "Inspired by the original Crusader Blade and by packsmith42’s Early Troops and High Middle Ages.";

    /// <summary>
    /// The smallest size the plate is shown at, and the one below it is never reached:
    /// past this point, a packed plate is given scroll instead of yet smaller type.
    /// </summary>
    public const double SmallestType = 0.6;

    /// <summary>
    /// The credits, each with what the person is credited with.
    ///
    /// What each person is credited with is bare on purpose: a maker is credited with
    /// what they made.
    /// </summary>
    public static IReadOnlyList<Credit> All { get; } = new[]
    {
        new Credit("tester_north", "Play testing, creative ideas and feedback"),
        new Credit("packsmith42", "Early Troops and High Middle Ages"),
        new Credit("forgehand88", "XIIIc Armory for the late culture packs"),
        new Credit("Corwin", "Corwin's Ultimate Armory for the full-plate culture pack"),
        new Credit("bannerweaver", "Early banner work"),
        new Credit("soundwright", "Realistic Battle Sounds"),
        new Credit("The Shokuho team", "All of ShōgunsBlade’s art, terrain and assets"),
        new Credit("royalsmith5", "Royal weapons from royalsmith5’s Royal Set"),
        new Credit("cornerforger", "Royal weapons from Four Corners of Earth"),
        new Credit("armourer_cl", "Royal weapons from the Royal Armoury Set"),
        new Credit("TaleWorlds Entertainment", "The Bannerlord Creative Competition 2 open-source weapon pack"),
    };

    /// <summary>
    /// One row of the About list. Name is whoever is credited, a single handle or a whole team, and
    /// For is the bare text of what they are credited with, shown as written. As a positional
    /// record its two values are fixed once the row is made, and two rows with the same Name and
    /// For compare equal, so equality alone cannot tell a repeated entry in All from the first. All
    /// keeps the rows in the order they are written.
    /// </summary>
    public sealed record Credit(string Name, string For);

    /// <summary>
    /// How the plate is sized and spaced to use the About screen.
    ///
    /// Two ways of getting the long credit list to fit: where the screen is tall enough
    /// the type is simply given back, at its own size and spaced the way the credits
    /// are laid out; where it is not, the gap between the
    /// lines gives way first, from the full pagination gap to none at all, so that a
    /// little shorter screen is met with tighter type and nothing being scrolled
    /// rather than with type that shrank first. Only when the lines already touch is
    /// the type given back as well, and then smaller rather than scrolled, because a
    /// screen can still be too short for the whole list and there is no spacing left
    /// to give.
    /// </summary>
    /// <param name="Type">
    /// The fraction of the type written for this screen.
    /// </param>
    /// <param name="Share">
    /// The spare room each line is opened further by than the size it is set at: the
    /// credit list's pagination gap, in the room the screen actually has.
    /// </param>
    public readonly record struct Setting(double Type, double Share);

    /// <summary>
    /// The page's setting for the room left to it, when the way of setting it is held
    /// apart from where the room stands: Settings measures the room on the screen and
    /// this decides from the room it is given, so the same decision backs the tests.
    /// </summary>
    /// <param name="room">
    /// The scaled height the page has to live in.
    /// </param>
    /// <param name="words">
    /// The height the page's words come to when the blank lines between the groups are
    /// taken off, so that the gap can be meant as one of those lines rather than to
    /// the side of them.
    /// </param>
    /// <param name="close">
    /// The gap between the lines at their least.
    /// </param>
    /// <param name="open">
    /// The gap they are given when nothing else would show.
    /// </param>
    public static Setting Fit(int room, int words, int close, int open)
        // All the room the words would be happy with: every line given the gap in
        // full, and it is shown at the size it was written at, the same as a screen
        // taller than the credits would see.
        => room >= words + close
            ? new Setting(1.0, BookSpacing.Share(room, words + close, words + open))
            // The gap is taken off first when the room does not hold the words at
            // it, and only when the gap is at its least is the type brought down
            // instead: the screens this is sized to are still the ones that already
            // showed everything, the packed page is only ever seen by someone whose
            // chat box has grown past what they use, and smaller type is a worse
            // thing than a scrollbar there.
            : new Setting(
                Math.Max(SmallestType, Math.Min(1.0, words <= 0 ? 1.0 : (double)(room - close) / words)),
                0);
}
