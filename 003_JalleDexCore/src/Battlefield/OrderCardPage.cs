using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Whether the Orders bar shows the second page of slots rather than the
/// first (issue 51).
/// </summary>
/// <remarks>
/// <para>
/// Units 09-16 live on the second page.
/// </para>
/// <para>
/// The choice is remembered, so the bar stays where it was put rather than
/// snapping back each time it is drawn.
/// </para>
/// <para>
/// A held modifier always shows the second page, so it is only one key away,
/// and the bar goes back where the player left it when the hand comes off.
/// </para>
/// <para>
/// A highlighted regular index outranks the remembered page: it is how the
/// player reaches a man on either page from the formation, which has sixteen
/// positions where the bar has eight.
/// </para>
/// <para>
/// Choosing or removing a group winds the page to the side it is on. The
/// choice otherwise stays until the board is laid out again, and the next
/// battle opens on the first page.
/// </para>
/// </remarks>
public sealed class OrderCardPage {
    /// <summary>
    /// Sixteen regular positions split into two pages of eight: indices 0 to 7 are the first page
    /// and 8 to 15 the second, so index 9 is on the second.
    /// </summary>
    private const int TotalSlots = 16;
    private const int SlotsPerPage = 8;

    // Whether anything has been seen yet, so the selection the bar arrives with
    // counts as a change and is not mistaken for one that was already known.
    // The sets are reused rather than allocated, because this runs while the
    // battle draws.
    private readonly HashSet<int> _selected = new();
    private readonly HashSet<int> _now = new();
    private bool _seen;

    /// <summary>Whether the bar is on its second page.</summary>
    public bool Second { get; private set; }

    /// <summary>Puts the bar on the first page or the second, as chosen.</summary>
    public void Choose(bool second) => Second = second;

    /// <summary>Back to the first page, for the battle to open on it.</summary>
    public void Reset() {
        Second = false;
        // Clearing this makes the first selection after a reset count as a change, so it can wind
        // the new battle's page.
        _seen = false;
        _selected.Clear();
    }

    /// <summary>
    /// Whether the second page is the one to draw.
    /// </summary>
    /// <param name="secondPageHasCards">
    /// Whether there is anything to show on it, since a page with nothing on
    /// it is no use.
    /// </param>
    /// <param name="altHeld">Whether the modifier for it is held now.</param>
    /// <param name="selected">
    /// The sequences already chosen, on whichever page they are, so that a
    /// change of selection can put the bar on the page they are on.
    /// </param>
    /// <param name="highlighted">
    /// The regular index the pointer is over, if any: the way to reach a man
    /// from the formation.
    /// </param>
    public bool ShowsSecond(
            bool secondPageHasCards, bool altHeld,
            IEnumerable<int> selected, int? highlighted = null) {
        _now.Clear();
        foreach (var sequence in selected)
            _now.Add(sequence);
        // SetEquals ignores order and duplicates, so the same men listed again in another order do
        // not move the page.
        if (!_seen || !_now.SetEquals(_selected)) {
            _seen = true;
            _selected.Clear();
            _selected.UnionWith(_now);
            // This runs before the empty-page check, so an empty second page still overrules what
            // it sets.
            Picked(_now);
        }
        if (!secondPageHasCards) {
            // The remembered choice is cleared too, so the bar does not jump to the second page
            // later when cards appear there.
            Second = false;
            return false;
        }
        // The modifier never writes Second, so releasing it returns the bar to the remembered
        // page.
        if (altHeld) return true;
        // A highlight does not change the remembered page, and an index that is not regular falls
        // through to it.
        if (highlighted is { } index &&
            FormationIndexLayout.IsRegular(index, TotalSlots))
            return index >= SlotsPerPage;
        return Second;
    }

    // Choosing men on one page only moves the bar to that page; a selection
    // on both pages, or on neither, leaves the page where it was.
    private void Picked(IEnumerable<int> selected) {
        bool first = false;
        bool second = false;
        foreach (var index in selected) {
            if (!FormationIndexLayout.IsRegular(index, TotalSlots))
                continue;
            if (index < SlotsPerPage) first = true;
            else second = true;
        }
        // Only a selection on exactly one page moves the bar: {10} gives the second page, {2, 10}
        // leaves it where it was.
        if (first != second) Second = second;
    }
}
