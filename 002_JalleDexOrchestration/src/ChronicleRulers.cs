namespace JalleDex.Orchestration;

/// <summary>
/// The chronicle's ruler summary — every tallied handle grouped by its founding.
/// Pure over the existing sealed battle stories: no second record, no write, no
/// clock.
/// </summary>
public static class ChronicleRulers
{
    /// <summary>
    /// The summary of <paramref name="entries" /> — one <see cref="ChronicleShelves" />
    /// built on the project side, from the chronicle entries the caller already has
    /// open, chronicle order preserved.
    /// </summary>
    public static ChronicleShelves Of(IReadOnlyList<ChronicleEntry> entries)
    {
        // A null list reads as empty, and each entry keeps its chronicle position, because the
        // summary hands back positions rather than entries.
        var indexed = (entries ?? Array.Empty<ChronicleEntry>()).Select((entry, index) => (entry, index)).ToList();
        // Rulers are sorted by their first appearance before grouping, so dynasties keep the order
        // of their earliest ruler; a player with neither dynasty nor house lands in a null-keyed
        // group.
        var dynasties = indexed
            .Where(each => each.entry.Story.Player is not null)
            .GroupBy(each => each.entry.Story.Player!.Handle)
            .Select(his =>
            {
                // Position order lets the first entry's player and CK3 build stand for the whole
                // handle.
                var his_ = his.OrderBy(each => each.index).ToList();
                // Entries without a year are skipped, and a ruler with none gets no year range.
                var years = his_.Select(each => each.entry.Story.Year).OfType<int>().ToList();
                return new ChronicleRuler(
                    his_[0].entry.Story.Player!,
                    his_.Select(each => each.index).ToList(),
                    years.Count == 0 ? null : years.Min(),
                    years.Count == 0 ? null : years.Max(),
                    BattleChronicle.Totals(his_.Select(each => each.entry).ToList()),
                    Ck3Build: his_[0].entry.Story.Ck3Build);
            })
            .OrderBy(ruler => ruler.Entries[0])
            .ToList()
            .GroupBy(ruler => ruler.Player.Dynasty ?? ruler.Player.House)
            .Select(dynasty => new ChronicleDynasty(dynasty.Key, dynasty.ToList()))
            .ToList();

        var returns = indexed.Where(each => each.entry.Story.Player is null).Select(each => each.index).ToList();
        return new ChronicleShelves(dynasties, returns);
    }
}
