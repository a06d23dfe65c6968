using JalleDex.Core;

namespace JalleDex.Host;

// What the tray knows at one poll about CK3's screens, for the Fight button.
internal sealed record FightButtonFacts
{
    public bool Ck3Shown { get; init; }
    public bool Pinned { get; init; }
    public bool BattlePanelUp { get; init; }
    public bool HasBattle { get; init; }
    public bool BattleReady { get; init; }
    public bool BattleFought { get; init; }
    public bool Ambiguous { get; init; }
    public bool SiegeLit { get; init; }
    public bool SiegeGreys { get; init; }
    public bool SiegeWaits { get; init; }
    public bool DuelLit { get; init; }
    public bool DuelGreys { get; init; }
    public bool DuelFought { get; init; }
    public bool BoutLit { get; init; }
    public bool BoutGreys { get; init; }
    public bool BoutFought { get; init; }
    public bool BannersBusy { get; init; }
    public bool PreparationBusy { get; init; }
}

internal sealed record FightButtonView(bool Shown, FightButtonFace Face, OverlayAnchor Anchor);

// Where the Fight button stands and whether it is lit: siege, duel and bout yield to a battle on the panel,
// in that order, as a press does.
internal static class FightButton
{
    internal static FightButtonView Decide(FightButtonFacts facts)
    {
        bool busy = facts.BannersBusy || facts.PreparationBusy;
        if (!facts.Ck3Shown) return new(false, FightButtonFace.Hidden, OverlayAnchor.BattleBar);
        if (!facts.HasBattle && (facts.SiegeLit || facts.SiegeGreys))
            return new(true, Face(!facts.SiegeLit || facts.SiegeGreys || facts.SiegeWaits || busy), OverlayAnchor.SiegePanel);
        if (!facts.HasBattle && (facts.DuelLit || facts.DuelGreys))
            return new(true, Face(!facts.DuelLit || facts.DuelGreys || facts.DuelFought || busy), OverlayAnchor.DuelWindow);
        if (!facts.HasBattle && (facts.BoutLit || facts.BoutGreys))
            return new(true, Face(!facts.BoutLit || facts.BoutGreys || facts.BoutFought || busy), OverlayAnchor.BoutScreen);
        bool shown = facts.BattlePanelUp || facts.Pinned;
        bool lit = facts.HasBattle && facts.BattleReady && !facts.BattleFought && !facts.Ambiguous && !busy;
        return new(shown, shown ? Face(!lit) : FightButtonFace.Hidden, OverlayAnchor.BattleBar);
    }

    static FightButtonFace Face(bool greyed) => greyed ? FightButtonFace.Greyed : FightButtonFace.Lit;

    // What keeps a new fight from being reserved: one already being fought, then realm banners, then equipment.
    internal static FightOperationBlock ReservationBlock(bool working, bool generatingRealmBanners, bool preparingEquipment) =>
        working ? FightOperationBlock.Fighting
        : generatingRealmBanners ? FightOperationBlock.RealmBanners
        : preparingEquipment ? FightOperationBlock.PreparingEquipment
        : FightOperationBlock.None;
}
