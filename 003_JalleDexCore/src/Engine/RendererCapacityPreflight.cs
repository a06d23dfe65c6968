/*
 * Reads the native renderer's memory through the supplied reader to decide whether a capacity
 * experiment may go ahead. The only Allowed result comes when the caller asserts pre-startup and
 * the root pointer at RenderRootPointerRva reads as zero twice. A non-zero root always ends in a
 * refusal, and the arena snapshot checks only pick a more specific refusal message. Every failure,
 * including exceptions thrown by the reader, becomes a Result with a Detail message; only a null
 * engine throws.
 */
using System;

namespace JalleDex.Core.Engine
{
    /// <summary>
    /// Inspects native renderer state before an experiment can replace generic-value support.
    /// Before renderer startup the state blocks must contain no frame data, chunk record, or invalid selector.
    /// Once the native initializer has run, quiescence cannot be established without a renderer-owned
    /// barrier, so that state is refused rather than treated as safe.
    /// </summary>
    public static class RendererCapacityPreflight
    {
        public const int ArenaCount = 4;
        public const int ChunksPerArena = 32;
        /// <summary>
        /// 296 equals 0x128, the spacing of ArenaOffsets. Each arena is a 4-byte count, 4 further
        /// bytes, 32 eight-byte chunk slots (256 bytes) and 32 one-byte readiness flags: 8 + 256 +
        /// 32 = 296.
        /// </summary>
        public const int ArenaStride = 296;
        private const int FirstArenaOffset = 0x9D0;
        /// <summary>
        /// The last arena starts at 0x380 (896) and ends at 1192 (0x4A8), where the second
        /// selector's 4 bytes end at 1196, inside the 1200 bytes read.
        /// </summary>
        private const int SnapshotLength = 1200;
        private const ulong HighestUserAddress = 0x00007fffffffffffUL;

        public static Result Inspect(
            BannerlordEngine engine,
            ulong nativeImageBase,
            Func<ulong, int, byte[]> read,
            bool beforeRendererStartup = false)
        {
            if (engine == null)
                throw new ArgumentNullException(nameof(engine));

            if (!beforeRendererStartup)
                return Refuse("Renderer startup ordering has not been established.");
            if (read == null)
                return Refuse("The renderer memory reader is unavailable.");
            // The whole range from the image base through the end of the 8-byte root pointer must
            // lie in user space, and the base must be 4 KB aligned.
            if (!AddressRange(nativeImageBase, engine.RenderRootPointerRva + sizeof(ulong)) ||
                (nativeImageBase & 0xFFFUL) != 0)
                return Refuse("The native renderer image address is invalid.");

            try
            {
                var rootPointerAddress = nativeImageBase + (uint)engine.RenderRootPointerRva;
                var rootAddress = UInt64(ReadExactly(read, rootPointerAddress, sizeof(ulong)), 0);
                if (rootAddress == 0)
                {
                    // A second read catches the root becoming non-zero between the two reads; in
                    // that case the call refuses instead of reporting an uninitialized renderer.
                    if (UInt64(ReadExactly(read, rootPointerAddress, sizeof(ulong)), 0) != 0)
                        return Refuse("The renderer initialized during the capacity preflight.");
                    return new Result(true, "The native renderer has not been initialized.");
                }
                // The root must be 8-byte aligned, and the full 1200-byte snapshot at root + 0x9D0
                // must fit in user space before it is read.
                if ((rootAddress & 7UL) != 0 || !AddressRange(rootAddress, FirstArenaOffset + SnapshotLength))
                    return Refuse("The native renderer root address is invalid.");

                var arenaState = rootAddress + FirstArenaOffset;
                var first = ReadExactly(read, arenaState, SnapshotLength);
                var unusedFailure = CheckUnusedArenas(first);
                if (unusedFailure != null)
                    return Refuse(unusedFailure);

                // A byte-for-byte match between two snapshots is required, so that a renderer
                // writing to the arenas during the checks is not judged from a torn read.
                var second = ReadExactly(read, arenaState, SnapshotLength);
                for (var index = 0; index < first.Length; index++)
                    if (first[index] != second[index])
                        return Refuse("The renderer changed during the capacity preflight.");

                if (UInt64(ReadExactly(read, rootPointerAddress, sizeof(ulong)), 0) != rootAddress)
                    return Refuse("The native renderer root changed during the capacity preflight.");
                // Reached only after the arenas look unused and the root held steady; this path
                // still refuses.
                return Refuse("The native renderer is already initialized; worker quiescence cannot be established.");
            }
            catch (Exception failure)
            {
                // This catch turns the incomplete-read exception from ReadExactly, and anything
                // the reader throws, into a refusal.
                return Refuse("The native renderer state could not be verified: " + failure.Message);
            }
        }

        private static readonly int[] ArenaOffsets = { 0x000, 0x128, 0x258, 0x380 };

        private static string CheckUnusedArenas(byte[] bytes)
        {
            // Both selectors lie outside the arenas: 0x250 is in the 8-byte gap after arena 1
            // (which ends at 592), and 0x4A8 directly follows arena 3. Only the values 0 and 1 are
            // accepted.
            if (UInt32(bytes, 0x250) > 1 || UInt32(bytes, 0x4A8) > 1)
                return "A native renderer arena selector is invalid.";

            for (var arena = 0; arena < ArenaCount; arena++)
            {
                var offset = ArenaOffsets[arena];
                if (UInt32(bytes, offset) != 0)
                    return "A native renderer chunk arena already contains frame data.";
                for (var chunk = 0; chunk < ChunksPerArena; chunk++)
                {
                    if (UInt64(bytes, offset + 8 + chunk * 8) != 0)
                        return "A native renderer chunk has already been allocated; a fresh launch is required.";
                    // The readiness flags start at offset + 8 + 256. Every flag must be exactly 1,
                    // while every chunk slot must be zero.
                    if (bytes[offset + 8 + ChunksPerArena * 8 + chunk] != 1)
                        return "A native renderer chunk readiness flag is not in its unused state.";
                }
            }
            return null;
        }

        private static byte[] ReadExactly(Func<ulong, int, byte[]> read, ulong address, int length)
        {
            var result = read(address, length);
            if (result == null || result.Length != length)
                throw new InvalidOperationException("A native memory read was incomplete.");
            return result;
        }

        private static bool AddressRange(ulong address, int length)
        {
            // The subtraction keeps the end check from overflowing. At address 0x7fffffffff00,
            // length 0x100 passes (0xFF ≤ 0xFF) and 0x101 fails. A length of 0 wraps to a huge
            // value and is rejected.
            return address >= 0x10000 && address <= HighestUserAddress &&
                   (ulong)(length - 1) <= HighestUserAddress - address;
        }

        private static uint UInt32(byte[] bytes, int offset)
        {
            // Little-endian assembly; UInt64 joins two such halves, the low half first.
            return (uint)bytes[offset] | ((uint)bytes[offset + 1] << 8) |
                   ((uint)bytes[offset + 2] << 16) | ((uint)bytes[offset + 3] << 24);
        }

        private static ulong UInt64(byte[] bytes, int offset)
        {
            return UInt32(bytes, offset) | ((ulong)UInt32(bytes, offset + 4) << 32);
        }

        private static Result Refuse(string detail) { return new Result(false, detail); }

        public sealed class Result
        {
            internal Result(bool allowed, string detail)
            {
                Allowed = allowed;
                Detail = detail;
            }

            public bool Allowed { get; }

            public string Detail { get; }
        }
    }
}
