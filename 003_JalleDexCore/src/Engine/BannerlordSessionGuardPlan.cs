/*
 * Builds one edit per session recorder of the engine, then one for the native game-type setter. At
 * stock capacity every edit's after bytes equal its before bytes. At expanded capacity, each
 * recorder prologue becomes the fail-fast sequence, and the setter is rebuilt so that only a zero
 * in ecx reaches the store. Displacement fills in the RIP-relative offset to SessionGameTypeRva
 * for both setter bodies.
 */
namespace JalleDex.Core.Engine
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Session recording guards: with an expanded capacity, every session
    /// recorder and the native game-type setter for any non-single-player
    /// value fail fast instead of running.
    /// </summary>
    public static class BannerlordSessionGuardPlan
    {
        /// <summary>
        /// Six recorders plus the setter in both shown builds; For does not check this count.
        /// </summary>
        public const int InstructionCount = 7;
        /// <summary>
        /// Pushed into ecx as the code passed to int 0x29.
        /// </summary>
        public const int FastFailInvalidSession = 7;

        public static IReadOnlyList<BannerlordCapacityPlan.Edit> For(BannerlordEngine engine, int capacity)
        {
            if (engine == null)
            {
                throw new ArgumentNullException(nameof(engine));
            }
            if (!BannerlordCapacityPlan.IsValid(capacity))
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            var expanded = capacity != BannerlordCapacityPlan.StockCapacity;
            var edits = new List<BannerlordCapacityPlan.Edit>(engine.SessionRecorders.Count + 1);
            foreach (var recorder in engine.SessionRecorders)
            {
                // Cloned so the edit never shares the Entry's array.
                edits.Add(Recorder(recorder.Rva, (byte[])recorder.Prologue.Clone(), recorder.Name,
                    expanded));
            }
            edits.Add(Setter(engine, expanded));
            return edits;
        }

        private static BannerlordCapacityPlan.Edit Recorder(int rva, byte[] before, string operation,
            bool expanded)
        {
            var after = (byte[])before.Clone();
            if (expanded)
            {
                var carrier = new byte[] { 0x6A, FastFailInvalidSession, 0x59, 0xCD, 0x29 /* push 7; pop ecx; int 0x29 */ };
                // Array.Copy throws if a prologue is shorter than the five-byte carrier; a
                // five-byte prologue receives no int 3 fill.
                Array.Copy(carrier, after, carrier.Length);
                for (var i = carrier.Length; i < after.Length; i++)
                {
                    after[i] = 0xCC; // int 3 fill: unreachable past the fail-fast
                }
            }
            return new BannerlordCapacityPlan.Edit(rva, before, after, "session.recording." + operation);
        }

        private static BannerlordCapacityPlan.Edit Setter(BannerlordEngine engine, bool expanded)
        {
            var rva = engine.SessionNativeSetterRva;
            // Vanilla body: mov [GameType], ecx ; ret, then int 3 fill.
            var before = new byte[16];
            before[0] = 0x89;                     // mov [GameType], ecx
            before[1] = 0x0D;
            // The store occupies bytes 0 to 5, so its displacement counts from rva + 6.
            Displacement(before, 2, engine, rva + 6);
            before[6] = 0xC3;                     // ret
            for (var i = 7; i < before.Length; i++)
            {
                before[i] = 0xCC;                 // int 3 fill
            }
            byte[] after;
            if (expanded)
            {
                // The je jumps over the five fail-fast bytes, so ecx equal to zero reaches the
                // store and any other value stops the process.
                after = new byte[] {
                    0x85, 0xC9,       // test ecx, ecx
                    0x74, 0x05,       // je to the store
                    0x6A, FastFailInvalidSession, 0x59, 0xCD, 0x29,
                                      // push 7 / pop ecx / int 0x29: fail fast
                    0x89, 0x0D, 0x00, 0x00, 0x00, 0x00, // mov [GameType], ecx
                    0xC3              // ret
                };
                // Here the store starts at offset 9, so the next instruction is at rva + 15 and
                // the displacement sits at offset 11.
                Displacement(after, 11, engine, rva + 9 + 6);
            }
            else
            {
                after = (byte[])before.Clone();
            }
            return new BannerlordCapacityPlan.Edit(rva, before, after,
                "session.native_game_type.single_only");
        }

        private static void Displacement(byte[] bytes, int at, BannerlordEngine engine, int nextInstructionRva)
        {
            // RIP-relative offset is target minus next instruction. For V148: 14311892 - 7408662 =
            // 6903230 for the original store, and 6903221 for the patched one, nine bytes later.
            var displacement = (long)engine.SessionGameTypeRva - nextInstructionRva;
            if (displacement < int.MinValue || displacement > int.MaxValue)
            {
                throw new InvalidOperationException(
                    "The game-type global is out of RIP-relative reach on " + engine + ".");
            }
            // Written low byte first; a negative offset is stored in two's complement.
            var value = unchecked((uint)(int)displacement);
            for (var i = 0; i < 4; i++)
            {
                bytes[at + i] = (byte)(value >> (8 * i));
            }
        }
    }
}
