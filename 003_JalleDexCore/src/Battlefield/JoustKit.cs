/*
 * Picks a jousting rider's kit from the items he brings. The lance is the prepared one when given,
 * else the native lance; he keeps his first non-cloak shield and, unless sparring, his first
 * one-handed weapon, and the kit TournamentKit.For returns for his culture fills any gap. Every
 * other item with an id is listed as left off.
 */
namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Where a rider's lance came from.</summary>
public enum JoustLanceSource { Tournament, Stamped, VlandianTournament }

public sealed record JoustKitItem(string Id, JoustItemKind Kind, bool Couchable = false, bool Cloak = false);

public sealed record JoustKitChoice(string LanceId, JoustLanceSource LanceSource,
    string ShieldId, bool ShieldIsCultures, string SwordId, bool SwordIsCultures,
    IReadOnlyList<string> LeftOff);

/// <summary>Which lance a rider gets, which shield and sword he keeps, and what else comes off.</summary>
public static class JoustKit
{
    public static JoustKitChoice Choose(IReadOnlyList<JoustKitItem> field, string culture, string preparedLance, bool sparring)
    {
        if (field is null) throw new ArgumentNullException(nameof(field));

        // Null items and blank ids are dropped first, so they never reach the left-off list.
        var equipment = field.Where(i => i is not null && !string.IsNullOrWhiteSpace(i.Id)).ToArray();
        var fallback = TournamentKit.For(culture);

        // A blank or whitespace prepared lance counts as none, giving the native lance marked
        // Tournament.
        var (lanceId, lanceSource) = string.IsNullOrWhiteSpace(preparedLance)
            ? (JoustEquipment.NativeLanceId, JoustLanceSource.Tournament)
            : (preparedLance, JoustLanceSource.VlandianTournament);

        var ownShield = equipment.FirstOrDefault(i => i.Kind == JoustItemKind.Shield && !i.Cloak);
        var ownSword = equipment.FirstOrDefault(i => i.Kind == JoustItemKind.OneHanded);

        // Sparring always takes the fallback weapon even when the rider has a sword; that sword
        // then lands in the left-off list.
        var swordIsCultures = sparring || ownSword is null;
        var sword = swordIsCultures ? fallback.Weapon : ownSword.Id;

        var carried = new HashSet<JoustKitItem>();
        if (ownShield is not null) carried.Add(ownShield);
        if (!swordIsCultures) carried.Add(ownSword);

        // Records compare by value, so an item equal to a carried one, such as a second identical
        // shield, is also kept off this list.
        var leftOff = equipment.Where(i => !carried.Contains(i)).Select(i => i.Id).ToArray();

        return new JoustKitChoice(lanceId, lanceSource, ownShield?.Id ?? fallback.Shield, ownShield is null, sword, swordIsCultures, leftOff);
    }
}
