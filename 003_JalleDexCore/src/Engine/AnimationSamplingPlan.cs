/*
 * Builds the edits that rewrite a four-byte displacement in each engine animation site so it
 * addresses its own float slot in a parameter page, and builds the 4096-byte stock image of that
 * page. For checks both bases and computes each site's 32-bit displacement to its slot. It then
 * fills the page header with a marker, version, values offset, image base and image size, followed
 * by the stock values. StockValues and CustomValues produce the 24-byte values block.
 * HeaderMatches checks a page read back from memory against a plan while ignoring that block.
 */
using System;
using System.Collections.Generic;
using JalleDex.Core.Battlefield;

namespace JalleDex.Core.Engine
{
    // Twenty-four value bytes live at a 64-byte offset in the upper page of the
    // existing guard allocation. The site number is 0..5 in that order.
    public static class AnimationSamplingPlan
    {
        public const int InstructionCount = 6;
        /// <summary>
        /// The page is the second 4096-byte page of the guard allocation, which is why the overlap
        /// check in For reserves two pages from the guard base.
        /// </summary>
        public const int ParameterPageOffset = 4096;
        public const int ParameterPageSize = 4096;
        public const int ValuesOffset = 64;
        /// <summary>
        /// Six four-byte floats give 24 bytes, so the values occupy page offsets 64 to 87.
        /// </summary>
        public const int ValuesLength = InstructionCount * sizeof(float);
        public const int Version = 1;
        const ulong HighestUserAddress = 0x00007FFFFFFFFFFF;

        public static Plan For(BannerlordEngine engine, ulong imageBase, ulong guardAllocationBase)
        {
            if (engine == null) throw new ArgumentNullException("engine");
            // The image base must be 64 KB aligned and fit below the user address limit. The guard
            // base must be 4 KB aligned, leave room for its two pages, and those pages must not
            // overlap the image. Because && binds tighter than ||, the last line is the overlap
            // test on its own.
            if (imageBase < 0x10000 || imageBase > HighestUserAddress - (uint)engine.ImageSize || (imageBase & 0xFFFF) != 0 ||
                guardAllocationBase < 0x10000 || guardAllocationBase > 0x00007FFFFFFFDFFF ||
                (guardAllocationBase & 0xFFF) != 0 ||
                guardAllocationBase < imageBase + (uint)engine.ImageSize && guardAllocationBase + 2UL * ParameterPageSize > imageBase)
                throw new ArgumentOutOfRangeException("guardAllocationBase");
            ulong pageAddress = guardAllocationBase + ParameterPageOffset;
            List<BannerlordCapacityPlan.Edit> edits = new List<BannerlordCapacityPlan.Edit>(InstructionCount);
            for (int i = 0; i < engine.AnimationSites.Count; i++)
            {
                BannerlordEngine.Entry entry = engine.AnimationSites[i];
                // Site i reads slot i, so with the guard at G, site 2 reads G + 4096 + 64 + 8.
                ulong valueAddress = pageAddress + ValuesOffset + (uint)(i * 4);
                ulong nextInstruction = imageBase + (uint)entry.Rva + 8UL;
                // The displacement is measured from eight bytes past the site start and is stored
                // at byte 4. Example: image base 0x140000000, RVA 0x1000, guard 0x150000000, site
                // 2 gives 0x150001048 - 0x140001008 = 0x10000040.
                long displacement = checked((long)valueAddress - (long)nextInstruction);
                // A guard allocation more than 2 GB away from any site cannot be encoded, so it is
                // rejected under the same parameter name as the base checks.
                if (displacement < int.MinValue || displacement > int.MaxValue)
                    throw new ArgumentOutOfRangeException("guardAllocationBase");
                // Before is a clone, so the edit does not share the engine's stored prologue
                // array. After starts as a copy of before, so only the four displacement bytes
                // differ.
                byte[] before = (byte[])entry.Prologue.Clone();
                byte[] after = (byte[])before.Clone();
                UInt32(after, 4, unchecked((uint)(int)displacement));
                edits.Add(new BannerlordCapacityPlan.Edit(entry.Rva, before, after, entry.Name));
            }
            byte[] page = new byte[ParameterPageSize];
            Array.Copy(new byte[] { 0x4B, 0x42, 0x31, 0x34, 0x38, 0x41, 0x53, 0 }, page, 8);
            UInt32(page, 8, Version);
            UInt32(page, 12, ValuesOffset);
            for (int i = 0; i < 8; i++)
            {
                // Writes the 64-bit image base little-endian at offsets 16 to 23. The version sits
                // at 8 and the values offset at 12.
                checked { page[16 + i] = unchecked((byte)(imageBase >> i * 8)); }
            }
            UInt32(page, 24, (uint)engine.ImageSize);
            // The plan's page always carries stock values; custom values are a separate block of
            // the same length.
            Array.Copy(StockValues(), 0, page, ValuesOffset, ValuesLength);
            return new Plan(pageAddress, page, edits);
        }

        public static byte[] StockValues()
        {
            return Values(AnimationSamplingCurve.StockLow, AnimationSamplingCurve.StockHigh);
        }

        /// <summary>
        /// The far interval feeds both curves, and the curve built with true is passed as the low
        /// parameters.
        /// </summary>
        public static byte[] CustomValues(int farIntervalMilliseconds)
        {
            return Values(
                AnimationSamplingCurve.Custom(farIntervalMilliseconds, true),
                AnimationSamplingCurve.Custom(farIntervalMilliseconds, false));
        }

        public static bool HeaderMatches(byte[] page, Plan expected)
        {
            // Only the values window may differ from the expected stock page, so a page holding
            // custom values still matches. A null or wrongly sized page fails.
            if (page == null || page.Length != ParameterPageSize) return false;
            for (int i = 0; i < page.Length; i++)
                if ((i < ValuesOffset || i >= ValuesOffset + ValuesLength) && page[i] != expected.StockPage[i]) return false;
            return true;
        }

        static byte[] Values(AnimationSamplingCurve.Parameters low, AnimationSamplingCurve.Parameters high)
        {
            // The order is the low curve's three parameters, then the high curve's three, each
            // stored as a little-endian float. Slot i of the page therefore holds the value read
            // by site i.
            float[] ordered =
            {
                low.DistanceSquaredScale, low.NumeratorBias, low.FarFrequency,
                high.DistanceSquaredScale, high.NumeratorBias, high.FarFrequency
            };
            byte[] bytes = new byte[ValuesLength];
            for (int i = 0; i < ordered.Length; i++)
            {
                byte[] raw = BitConverter.GetBytes(ordered[i]);
                if (!BitConverter.IsLittleEndian) Array.Reverse(raw);
                Array.Copy(raw, 0, bytes, i * sizeof(float), sizeof(float));
            }
            return bytes;
        }

        /// <summary>
        /// Writes the value little-endian into offset through offset+3; the caller must leave four
        /// bytes of room.
        /// </summary>
        static void UInt32(byte[] bytes, int offset, uint value)
        {
            for (int i = 0; i < 4; i++)
                checked { bytes[offset + i] = unchecked((byte)(value >> i * 8)); }
        }

        /// <summary>
        /// Holds what For produced: the page address, the per-site edits, and StockPage, which is
        /// the same array For filled rather than a copy.
        /// </summary>
        public sealed class Plan
        {
            public ulong PageAddress { get; private set; }
            public byte[] StockPage { get; private set; }
            public IReadOnlyList<BannerlordCapacityPlan.Edit> Edits { get; private set; }

            internal Plan(
                ulong pageAddress, byte[] stockPage,
                IReadOnlyList<BannerlordCapacityPlan.Edit> edits)
            {
                PageAddress = pageAddress;
                StockPage = stockPage;
                Edits = edits;
            }
        }
    }
}
