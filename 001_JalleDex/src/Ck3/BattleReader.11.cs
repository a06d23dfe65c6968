using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>The reader's sieges: every siege CK3 holds, or the one a handle names.</summary>
public sealed partial class BattleReader
{
    private const int SiegeActions = 5;

    /// <summary>Every siege CK3 holds now whose fort and besieging army read.</summary>
    public IReadOnlyList<LiveSiege> ReadSieges()
    {
        var sieges = new List<LiveSiege>();
        var siegeDbs = _databases.Find("CSiege");
        if (siegeDbs.Count == 0) return sieges;
        var tables = SiegeTables();
        foreach (var (handle, address) in _databases.Walk(siegeDbs, "CSiege", _layout.SiegeId))
            if (ReadSiege(handle, address, tables) is { } siege)
                sieges.Add(siege);
        return sieges;
    }

    /// <summary>The siege a handle names with whom it is held against and the player's side in it; null when it does not read.</summary>
    public PlayerSiege? ReadSiegeOf(LivePlayer player, int handle)
    {
        if (PackedHandle.IsAbsent(handle)
            || _databases.Resolve(_databases.Find("CSiege"), "CSiege", _layout.SiegeId, handle) is not { } address
            || ReadSiege(handle, address, SiegeTables()) is not { } siege)
            return null;
        var defender = SiegeDefender(siege);
        return new PlayerSiege(siege, defender, Ck3PlayerSide.PickSiege(siege, defender, player));
    }

    private (SlotTable Armies, SlotTable Regiments, SlotTable Masters, SlotTable Units) SiegeTables() =>
        (_databases.Snapshot(_armyDbs, "CArmy"), _databases.Snapshot(_regimentDbs, "CArmyRegiment"),
         _cRegimentDbs.Count > 0 ? _databases.Snapshot(_cRegimentDbs, "CRegiment") : SlotTable.Empty, UnitSlots());

    private LiveSiege? ReadSiege(int handle, long address,
        (SlotTable Armies, SlotTable Regiments, SlotTable Masters, SlotTable Units) tables)
    {
        if (_process.Read(address, _layout.SiegeSize) is not { } siege || BitConverter.ToInt32(siege, _layout.SiegeId) != handle)
            return null;
        long provinceAddress = BitConverter.ToInt64(siege, _layout.SiegeProvince);
        if (!IsPointer(provinceAddress) || _process.Read(provinceAddress, _layout.ProvinceSize) is not { } province
            || BitConverter.ToInt32(province, _layout.ProvinceSiege) != handle)
            return null;
        int provinceId = BitConverter.ToInt32(province, _layout.LocationProvince);
        int fortLevel = BitConverter.ToInt32(province, _layout.ProvinceFortLevel);

        // The besieging army: the first of its addresses that decodes.
        int armyHandle = BitConverter.ToInt32(siege, _layout.SiegeArmy);
        LiveArmy? besieger = null;
        if (PackedHandle.IsPresent(armyHandle))
            foreach (long armyAddress in tables.Armies.At(armyHandle))
                if (ReadArmy(armyHandle, armyAddress, tables.Armies, tables.Regiments, tables.Masters, tables.Units) is { } army)
                { besieger = army; break; }

        var garrison = ReadGarrison(BitConverter.ToInt32(province, _layout.ProvinceGarrisonRegiment));
        var levels = Enumerable.Range(0, SiegeActions)
            .Select(i => BitConverter.ToInt32(siege, _layout.SiegeActionLevels + i * 4)).ToList();
        var read = new LiveSiege(handle, address, provinceId, fortLevel, garrison.Men, garrison.MaxMen,
            BitConverter.ToInt32(province, _layout.ProvinceGarrisonBase), besieger!, armyHandle,
            BitConverter.ToInt64(siege, _layout.SiegeProgress) / FixedPointScale,
            BitConverter.ToInt64(siege, _layout.SiegePhaseLength) / FixedPointScale,
            BitConverter.ToInt32(siege, _layout.SiegePhaseDay), levels[0], levels,
            BitConverter.ToInt32(siege, _layout.SiegeAssault) != 0,
            BitConverter.ToInt32(province, _layout.ProvinceBaronyTitle), BitConverter.ToInt32(province, _layout.ProvinceOccupant),
            null, null, garrison.Regiment, garrison.Address, garrison.Vtable, garrison.Raw,
            BitConverter.ToInt64(siege, _layout.SiegeProgressNext) / FixedPointScale);
        if (besieger is null) return read with { BesiegersNote = $"the besieging army {armyHandle} did not read" };
        var (others, how) = OtherBesiegers(province, provinceId, fortLevel, besieger, SiegeDefender(read),
            tables.Armies, tables.Regiments, tables.Masters, tables.Units);
        return read with { OtherBesiegers = others, BesiegersNote = how };
    }

    /// <summary>The holding's garrison regiment: its men now and at most; -1 men when it does not read.</summary>
    private (int Men, int MaxMen, int Regiment, long Address, long Vtable, int Raw) ReadGarrison(int regiment)
    {
        if (PackedHandle.IsAbsent(regiment) || _cRegimentDbs.Count == 0) return (-1, 0, regiment, 0L, 0L, -1);
        var table = _databases.Lazy(_cRegimentDbs, "CRegiment");
        foreach (long candidate in table.At(regiment))
        {
            var bytes = _process.Read(candidate, _layout.CRegimentSize);
            if (bytes is null || !table.Accepts(BitConverter.ToInt64(bytes, 0)) || BitConverter.ToInt32(bytes, _layout.CRegimentId) != regiment)
                continue;
            int raw = BitConverter.ToInt32(bytes, _layout.CRegimentMen);
            return (raw, BitConverter.ToInt32(bytes, _layout.CRegimentMaxMen), regiment, candidate, BitConverter.ToInt64(bytes, 0), raw);
        }
        return (-1, 0, regiment, 0L, 0L, -1);
    }
}
