/*
 * Combines the capacity, renderer, corpse, session guard, reservation guard and animation sampling
 * edits into one list sorted by RVA. It checks a live engine image against that list through
 * caller-supplied read and protection callbacks. VerifyExpanded recovers the guard allocation base
 * from two guard sites and rebuilds every plan from it. It then requires each edit's after bytes,
 * the guard program and the animation page to be present with the expected protections. IsStock
 * instead compares each edit's before bytes at stock capacity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalleDex.Core.Battlefield;

namespace JalleDex.Core.Engine
{
    public static class BannerlordCapacityImage
    {
        public const int GuardProtocolVersion = 5;

        public static IReadOnlyList<BannerlordCapacityPlan.Edit> StorageInstructions(
            BannerlordEngine engine, int capacity)
        {
            // Sorting by RVA interleaves the three storage plans so callers get the edits in image
            // order.
            return BannerlordCapacityPlan.For(engine, capacity)
                .Concat(BannerlordRendererCapacityPlan.For(engine, capacity))
                .Concat(BannerlordCorpseCapacityPlan.For(engine, capacity))
                .OrderBy(edit => edit.Rva).ToArray();
        }

        public static IReadOnlyList<BannerlordCapacityPlan.Edit> Instructions(
            BannerlordEngine engine, int capacity,
            RendererReservationGuardPlan.Plan guards)
        {
            IEnumerable<BannerlordCapacityPlan.Edit> ordered =
                StorageInstructions(engine, capacity)
                    .Concat(BannerlordSessionGuardPlan.For(engine, capacity))
                    .Concat(guards.Edits)
                    .Concat(AnimationSamplingPlan.For(engine, guards.ImageBase, guards.AllocationBase).Edits);
            // Guard and animation edits need the guard allocation, so they are added only here,
            // where a guard plan is supplied.
            return ordered.OrderBy(edit => edit.Rva).ToArray();
        }

        public static ulong VerifyExpanded(
            BannerlordEngine engine, ulong imageBase, int capacity,
            Func<ulong, int, byte[]> read,
            Func<ulong, int, bool> isReadOnlyExecutable,
            Func<ulong, int, bool> isReadWriteNonExecutable)
        {
            if (engine == null) throw new ArgumentNullException("engine");
            // Stock capacity 2040 is refused here even though IsValid accepts it.
            if (!BannerlordCapacityPlan.IsValid(capacity) || capacity == BannerlordCapacityPlan.StockCapacity)
                throw new InvalidDataException("An expanded image needs a supported expanded capacity.");
            // The allocation base is derived from five bytes read at each guard site rather than
            // being passed in.
            ulong allocation = RendererReservationGuardPlan.GetAllocationBase(
                engine, imageBase,
                Read(read, imageBase + (uint)engine.GuardRemapSiteRva, 5),
                Read(read, imageBase + (uint)engine.GuardMatrixSiteRva, 5));
            RendererReservationGuardPlan.Plan guards =
                RendererReservationGuardPlan.For(engine, imageBase, allocation);
            AnimationSamplingPlan.Plan animationPage =
                AnimationSamplingPlan.For(engine, imageBase, allocation);
            foreach (BannerlordCapacityPlan.Edit edit in Instructions(engine, capacity, guards))
                if (!Read(read, imageBase + (uint)edit.Rva, edit.After.Length).SequenceEqual(edit.After))
                    throw new InvalidDataException(
                        "Expanded native instruction differs at RVA " + edit.Rva.ToString("X") + ".");
            // The guard program must match byte for byte and must be read-only executable.
            if (!Read(read, allocation, guards.Program.Length).SequenceEqual(guards.Program) ||
                !isReadOnlyExecutable(allocation, guards.Program.Length))
                throw new InvalidDataException("The native renderer reservation guards could not be verified.");
            // Unlike HeaderMatches, this compares the whole page with the stock page, including
            // the values window. The page must also be read-write and non-executable.
            if (!Read(read, animationPage.PageAddress, animationPage.StockPage.Length)
                    .SequenceEqual(animationPage.StockPage) ||
                !isReadWriteNonExecutable(
                    animationPage.PageAddress, animationPage.StockPage.Length))
                throw new InvalidDataException("The native animation parameter page could not be verified.");
            return allocation;
        }

        public static bool IsStock(BannerlordEngine engine, ulong imageBase, Func<ulong, int, byte[]> read)
        {
            if (engine == null) throw new ArgumentNullException("engine");
            // A base is synthesized by rounding the image end up to 64 KB. Example: base
            // 0x140000000 with size 0x123456 gives 0x140130000, which passes the alignment and
            // overlap checks in AnimationSamplingPlan.For.
            RendererReservationGuardPlan.Plan guards = RendererReservationGuardPlan.For(
                engine, imageBase, (imageBase + (uint)engine.ImageSize + 0xFFFFUL) & ~0xFFFFUL);
            // Only before bytes are compared, so every edit site must still hold its stock bytes.
            return Instructions(engine, BannerlordCapacityPlan.StockCapacity, guards)
                .All(edit => Read(read, imageBase + (uint)edit.Rva, edit.Before.Length).SequenceEqual(edit.Before));
        }

        static byte[] Read(Func<ulong, int, byte[]> read, ulong address, int length)
        {
            // A null or short read throws, so no comparison ever runs on partial data.
            byte[] bytes = read(address, length);
            if (bytes == null || bytes.Length != length)
                throw new InvalidDataException("An engine image read was incomplete.");
            return bytes;
        }
    }
}
