/*
 * Produces three fixed corpse-related edits, each replacing a four-byte immediate within known
 * stock bytes. Stock capacity gets the stock ceiling, and any expanded capacity gets fixed larger
 * values.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Engine
{
    public static class BannerlordCorpseCapacityPlan
    {
        public const int StockCeiling = 1021;
        public const int ExpandedCeiling = 40000, ExpandedRendererBodies = 32000;

        public static IReadOnlyList<BannerlordCapacityPlan.Edit> For(BannerlordEngine engine, int capacity)
        {
            if (engine == null) throw new ArgumentNullException("engine");
            if (!BannerlordCapacityPlan.IsValid(capacity)) throw new ArgumentOutOfRangeException("capacity");
            // Every expanded capacity gets the same values: 32000 for both renderer edits and
            // 40000 for the setter ceiling.
            bool expanded = capacity != BannerlordCapacityPlan.StockCapacity;
            return new BannerlordCapacityPlan.Edit[]
            {
                Immediate(engine.CorpseRendererCapacityRva, new byte[]{0xC7,0x83,0xE8,0x07,0,0,0xFD,3,0,0}, 6,
                    expanded ? ExpandedRendererBodies : StockCeiling, "corpse.renderer.capacity"),
                Immediate(engine.CorpseRendererSlotPoolRva, new byte[]{0x49,0xC7,0x46,0x20,0xFD,3,0,0}, 4,
                    expanded ? ExpandedRendererBodies : StockCeiling, "corpse.renderer.slot_pool"),
                Immediate(engine.CorpseSetterCeilingRva, new byte[]{0xB8,0xFD,3,0,0}, 1,
                    expanded ? ExpandedCeiling : StockCeiling, "corpse.override.scalar_ceiling")
            };
        }

        /// <summary>
        /// Writes the value as four little-endian bytes at offset at. Each caller's offset leaves
        /// exactly four bytes to the end of its stock bytes: 10 at 6, 8 at 4, 5 at 1.
        /// </summary>
        static BannerlordCapacityPlan.Edit Immediate(int rva, byte[] before, int at, int value, string name)
        {
            byte[] after = (byte[])before.Clone();
            byte[] bytes = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
            Array.Copy(bytes, 0, after, at, bytes.Length);
            return new BannerlordCapacityPlan.Edit(rva, before, after, name);
        }
    }
}
