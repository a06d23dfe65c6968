/*
 * Builds a Plan holding a one-page program and two five-byte Edits. The program is a 64-byte
 * header followed by two generated thunks at RemapThunkOffset and MatrixThunkOffset. Each Edit
 * replaces known bytes at GuardRemapSiteRva or GuardMatrixSiteRva with a relative jump into its
 * thunk. Each thunk embeds the bound 1 << 23, sends every range failure to one shared fail tail,
 * and otherwise jumps back to its site + 5. GetAllocationBase works the other way: it recovers the
 * page from two jumps already written and accepts it only if a fresh For call reproduces them
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Engine
{
    /// <summary>
    /// Builds the native page shared by the renderer's two reservation guards.
    /// </summary>
    public static class RendererReservationGuardPlan
    {
        public const int ProgramSize = 0x1000;
        /// <summary>
        /// The allocation is two pages, while the program fills only the first 0x1000 bytes.
        /// </summary>
        public const int AllocationSize = 0x2000;
        /// <summary>
        /// The header's last field ends at byte 64 (60 + 4), which is exactly this offset, so the
        /// header and the remap thunk touch without overlapping.
        /// </summary>
        public const int RemapThunkOffset = 0x040;
        public const int MatrixThunkOffset = 0x140;
        public const int Version = 4;
        public const int FastFailRangeCheck = 8;
        private const ulong HighestUserAddress = 0x00007fffffffffffUL;

        public static Plan For(BannerlordEngine engine, ulong nativeImageBase, ulong allocationBase)
        {
            if (engine == null) throw new ArgumentNullException(nameof(engine));
            ValidateAddresses(engine, nativeImageBase, allocationBase);

            // Unused program bytes keep the 0xCC fill; only the header span before
            // RemapThunkOffset is zeroed.
            var program = new byte[ProgramSize];
            for (var i = 0; i < program.Length; i++) program[i] = 0xCC;
            for (var i = 0; i < RemapThunkOffset; i++) program[i] = 0;
            var header = new byte[] { (byte)'K', (byte)'B', (byte)'1', (byte)'4', (byte)'8',
                (byte)'R', (byte)'G', 0 };
            Array.Copy(header, program, header.Length);
            // Header fields are little-endian 32-bit values: version at 8, the bound 1 << 23
            // (8388608) at 12, both site RVAs, both thunk offsets, thunk lengths at 32 and 36
            // (filled in once generated), image size, allocation size, program size twice, then 1
            // and 6.
            UInt32(program, 8, Version);
            UInt32(program, 12, 1 << 23);
            UInt32(program, 16, engine.GuardRemapSiteRva);
            UInt32(program, 20, engine.GuardMatrixSiteRva);
            UInt32(program, 24, RemapThunkOffset);
            UInt32(program, 28, MatrixThunkOffset);
            UInt32(program, 40, engine.ImageSize);
            UInt32(program, 44, AllocationSize);
            UInt32(program, 48, ProgramSize);
            UInt32(program, 52, ProgramSize);
            UInt32(program, 56, 1);
            UInt32(program, 60, 6);

            // The return address is site + 5 because each Edit overwrites exactly five bytes, so
            // execution resumes at the first byte that was not replaced.
            var remap = Guard(allocationBase + RemapThunkOffset,
                nativeImageBase + (uint)engine.GuardRemapSiteRva + 5, remap: true);
            var matrix = Guard(allocationBase + MatrixThunkOffset,
                nativeImageBase + (uint)engine.GuardMatrixSiteRva + 5, remap: false);
            // The remap thunk has 0x100 (256) bytes before the matrix thunk begins, and the matrix
            // thunk has 0xEC0 (3776) bytes before the page ends.
            if (remap.Length > MatrixThunkOffset - RemapThunkOffset || matrix.Length > ProgramSize - MatrixThunkOffset)
                throw new InvalidOperationException("Renderer guard code exceeds its reserved region.");
            Array.Copy(remap, 0, program, RemapThunkOffset, remap.Length);
            Array.Copy(matrix, 0, program, MatrixThunkOffset, matrix.Length);
            UInt32(program, 32, remap.Length);
            UInt32(program, 36, matrix.Length);

            // Edit order matters: GetAllocationBase reads Edits[0] as the remap jump and Edits[1]
            // as the matrix jump.
            return new Plan(nativeImageBase, allocationBase, program, new[] {
                new BannerlordCapacityPlan.Edit(engine.GuardRemapSiteRva,
                    new byte[] { 0xF0, 0x0F, 0xC1, 0x75, 0x00 },
                    Jump(nativeImageBase + (uint)engine.GuardRemapSiteRva, allocationBase + RemapThunkOffset),
                    "renderer.remap.reservation_guard"),
                new BannerlordCapacityPlan.Edit(engine.GuardMatrixSiteRva,
                    new byte[] { 0xF0, 0x44, 0x0F, 0xC1, 0x39 },
                    Jump(nativeImageBase + (uint)engine.GuardMatrixSiteRva, allocationBase + MatrixThunkOffset),
                    "renderer.matrix.reservation_guard"),
            });
        }

        public static ulong GetAllocationBase(BannerlordEngine engine, ulong nativeImageBase,
            byte[] remapJump, byte[] matrixJump)
        {
            if (engine == null) throw new ArgumentNullException(nameof(engine));
            // The native image base must be 64 KB aligned and the whole image must lie in user
            // space.
            if (!AddressRange(nativeImageBase, engine.ImageSize) || (nativeImageBase & 0xFFFFUL) != 0)
                throw new ArgumentOutOfRangeException(nameof(nativeImageBase));

            var remapTarget = JumpTarget(nativeImageBase + (uint)engine.GuardRemapSiteRva, remapJump);
            var matrixTarget = JumpTarget(nativeImageBase + (uint)engine.GuardMatrixSiteRva, matrixJump);
            // Both jumps must land at their thunk offsets within one page. For example, targets
            // 0x123450040 and 0x123450140 both give base 0x123450000, while targets one byte apart
            // from that pattern are rejected.
            if (remapTarget < RemapThunkOffset || matrixTarget < MatrixThunkOffset ||
                remapTarget - RemapThunkOffset != matrixTarget - MatrixThunkOffset)
                throw new ArgumentException("Renderer guard entry jumps do not identify the same page.");
            var allocationBase = remapTarget - RemapThunkOffset;
            ValidateAddresses(engine, nativeImageBase, allocationBase);
            // Rebuilding the plan and comparing bytes rejects jumps that agree on a page but were
            // not produced by this exact format.
            var exactFormat = For(engine, nativeImageBase, allocationBase);
            if (!exactFormat.Edits[0].After.SequenceEqual(remapJump) ||
                !exactFormat.Edits[1].After.SequenceEqual(matrixJump))
                throw new ArgumentException("Renderer guard entry jumps differ from the reviewed plan.");
            return allocationBase;
        }

        private static byte[] Guard(ulong address, ulong returnAddress, bool remap)
        {
            var code = new Code(address);
            code.Emit(0x50, 0x41, 0x52, 0x41, 0x53);                       // save rax/r10/r11
            code.Emit(remap ? new byte[] { 0x41, 0x89, 0xF2 } : new byte[] { 0x45, 0x89, 0xFA });
            code.Emit(remap ? new byte[] { 0x8B, 0x45, 0x00 } : new byte[] { 0x8B, 0x01 });
            // The Branch to "retry" below loops back here; every other Branch goes to "fail", so
            // all range failures share one tail.
            code.Label("retry");
            code.Emit(0x3D); code.Immediate(1 << 23); code.Branch(0x87, "fail");
            code.Emit(0x41, 0x89, 0xC3, 0x45, 0x01, 0xD3);
            code.Branch(0x82, "fail");
            code.Emit(0x41, 0x81, 0xFB); code.Immediate(1 << 23); code.Branch(0x87, "fail");
            code.Emit(remap ? new byte[] { 0xF0, 0x44, 0x0F, 0xB1, 0x5D, 0x00 } // r11 at [rbp]
                : new byte[] { 0xF0, 0x44, 0x0F, 0xB1, 0x19 });
            code.Branch(0x85, "retry");
            code.Emit(0x41, 0x89, 0xC3, 0x45, 0x01, 0xD3);
            code.Emit(remap ? new byte[] { 0x89, 0xC6 } : new byte[] { 0x41, 0x89, 0xC7 });
            code.Emit(0x41, 0x5B, 0x41, 0x5A, 0x58);
            // The return jump's displacement is computed from the thunk's own absolute address, so
            // it is valid only at allocationBase plus this thunk's offset.
            code.Jump(returnAddress);
            code.Label("fail");
            // The fail tail loads FastFailRangeCheck as its immediate and does not jump back to
            // the site.
            code.Emit(0xB9); code.Immediate(FastFailRangeCheck); code.Emit(0xCD, 0x29, 0x0F, 0x0B);
            return code.Finish();
        }

        private static void ValidateAddresses(BannerlordEngine engine, ulong imageBase, ulong allocationBase)
        {
            if (!AddressRange(imageBase, engine.ImageSize) || (imageBase & 0xFFFFUL) != 0)
                throw new ArgumentOutOfRangeException(nameof(imageBase));
            // The page must be 4 KB aligned, lie in user space and not overlap the image. The two
            // half-open ranges overlap exactly when each one starts before the other ends.
            if (!AddressRange(allocationBase, AllocationSize) || (allocationBase & 0xFFFUL) != 0 ||
                (allocationBase < imageBase + (uint)engine.ImageSize && imageBase < allocationBase + AllocationSize))
                throw new ArgumentOutOfRangeException(nameof(allocationBase),
                    "Renderer guard needs its own aligned near page.");
        }

        private static bool AddressRange(ulong address, int size)
        {
            return address >= 0x10000 && address <= HighestUserAddress &&
                   (ulong)(size - 1) <= HighestUserAddress - address;
        }
        private static byte[] Jump(ulong address, ulong target)
        {
            // The displacement is measured from the end of the five-byte jump. For example, a site
            // at 0x140001000 and a target at 0x140200040 give 0x140200040 − 0x140001005 =
            // 0x1FF03B.
            var relative = Relative(address + 5, target);
            var bytes = new byte[] { 0xE9, 0, 0, 0, 0 };
            UInt32(bytes, 1, relative);
            return bytes;
        }

        private static ulong JumpTarget(ulong address, byte[] bytes)
        {
            if (bytes == null || bytes.Length != 5 || bytes[0] != 0xE9)
                throw new ArgumentException("A renderer guard entry is not a complete relative jump.");
            // Shifting the top byte left by 24 in int arithmetic can set the sign bit, which makes
            // the displacement signed and allows backward jumps.
            var displacement = bytes[1] | (bytes[2] << 8) | (bytes[3] << 16) | (bytes[4] << 24);
            var target = checked((long)address + 5 + displacement);
            if (target < 0) throw new ArgumentException("A renderer guard jump points outside user memory.");
            return (ulong)target;
        }

        private static int Relative(ulong nextInstruction, ulong target)
        {
            // The target must be within a signed 32-bit reach of the next instruction, which is
            // why the guard page has to sit near the image.
            var relative = checked((long)target - (long)nextInstruction);
            if (relative < int.MinValue || relative > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(target), "Renderer guard page is outside relative-jump reach.");
            return (int)relative;
        }

        private static void UInt32(byte[] bytes, int offset, int value)
        {
            // Little-endian; the unchecked casts keep only the low byte of each shift, so negative
            // displacements are written in two's complement.
            for (var b = 0; b < 4; b++) bytes[offset + b] = unchecked((byte)(value >> (b * 8)));
        }

        public sealed class Plan
        {
            internal Plan(ulong imageBase, ulong allocationBase, byte[] program,
                IReadOnlyList<BannerlordCapacityPlan.Edit> edits)
            {
                ImageBase = imageBase;
                AllocationBase = allocationBase;
                Program = program;
                Edits = edits;
            }

            public ulong ImageBase { get; }
            public ulong AllocationBase { get; }
            public byte[] Program { get; }
            public IReadOnlyList<BannerlordCapacityPlan.Edit> Edits { get; }
        }

        /// <summary>
        /// Small assembler: labels record byte offsets, and each Branch records where its four-byte
        /// placeholder starts. Finish then patches each placeholder with label − (placeholder + 4);
        /// a placeholder at 20 with its label at 50 gets 26. A duplicate label name makes Label
        /// throw, and an undefined one makes Finish throw.
        /// </summary>
        private sealed class Code
        {
            private readonly ulong _address;
            private readonly List<byte> _bytes = new List<byte>();
            private readonly Dictionary<string, int> _labels = new Dictionary<string, int>();
            private readonly List<Tuple<int, string>> _branches = new List<Tuple<int, string>>();

            public Code(ulong address) { _address = address; }
            public void Emit(params byte[] bytes) { _bytes.AddRange(bytes); }

            public void Immediate(int value)
            {
                for (var b = 0; b < 4; b++) _bytes.Add(unchecked((byte)(value >> (b * 8))));
            }

            public void Label(string name) { _labels.Add(name, _bytes.Count); }

            public void Branch(byte condition, string label)
            {
                Emit(0x0F, condition);
                _branches.Add(Tuple.Create(_bytes.Count, label));
                Immediate(0);
            }

            public void Jump(ulong target)
            {
                Emit(0xE9);
                // The count already includes the jump byte, so _address + count + 4 is the
                // absolute address right after the immediate.
                Immediate(Relative(_address + (ulong)_bytes.Count + 4, target));
            }

            public byte[] Finish()
            {
                var result = _bytes.ToArray();
                foreach (var branch in _branches)
                    UInt32(result, branch.Item1, checked(_labels[branch.Item2] - branch.Item1 - 4));
                return result;
            }
        }
    }
}
