using System;
using System.Globalization;
using System.Linq;

namespace JalleDex.Ck3.Agent
{
    /// <summary>
    /// An address in ck3.exe with the bytes that prove the build has the function there.
    /// Matching bytes do not prove the calling convention.
    /// </summary>
    public sealed record Ck3Function
    {
        /// <summary>How many bytes of the function's start are checked.</summary>
        public const int PrologueLength = 16;

        public Ck3Function(long rva, string prologue)
        {
            // An RVA must be positive and fit in 32 bits. Zero and negative values are rejected.
            if (rva <= 0 || rva > uint.MaxValue)
                throw new ArgumentException($"0x{rva:X} is not an RVA in ck3.exe", nameof(rva));
            // Spaces or tabs separate the bytes, and repeated separators collapse. A null prologue
            // becomes empty and is then rejected by the length check.
            var bytes = (prologue ?? string.Empty)
                .Split(' ', '\t')
                .Where(p => p.Length > 0)
                .ToArray();
            // Exactly 16 tokens of exactly two hex digits each are accepted, so "4889" or "8"
            // fails.
            if (bytes.Length != PrologueLength
                || bytes.Any(p => p.Length != 2
                    || !byte.TryParse(p, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)))
                throw new ArgumentException(
                    $"the prologue at 0x{rva:X} must be exactly {PrologueLength} hex bytes", nameof(prologue));
            Rva = rva;
            // The prologue is stored upper case with single spaces. Bytes relies on this because
            // it splits on ' ' only, and record equality then ignores case differences.
            Prologue = string.Join(" ", bytes.Select(p => p.ToUpperInvariant()));
        }

        public long Rva { get; }

        public string Prologue { get; }

        /// <summary>
        /// The prologue as bytes.
        /// </summary>
        public byte[] Bytes() => Prologue
            .Split(' ')
            .Select(b => byte.Parse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
            .ToArray();

        public override string ToString() => $"0x{Rva:X8} {Prologue}";

        /// <summary>
        /// Whether the bytes at this address are the function's prologue, proved by reading
        /// them now. It does not prove the calling convention.
        /// </summary>
        public bool Callable(ICk3Memory memory, out ulong address, out string problem)
        {
            if (memory == null)
                throw new ArgumentNullException(nameof(memory));
            address = 0;
            var module = memory.ModuleBase.ToInt64();
            // A zero base means the module is unknown. No address is derived from it.
            if (module == 0)
            {
                problem = "ck3.exe's module base is unknown, so the call has no address";
                return false;
            }
            var found = memory.Read(module + Rva, PrologueLength);
            if (found == null)
            {
                problem = $"the first {PrologueLength} bytes at +0x{Rva:X} could not be read, so whether this " +
                          $"build has the function there is UNKNOWN. Nothing was called.";
                return false;
            }
            // On a mismatch the address stays 0 and nothing is called. The same holds on every
            // other failure path.
            if (!found.SequenceEqual(Bytes()))
            {
                problem = $"the bytes at +0x{Rva:X} are {string.Join(" ", found.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)))}, " +
                          $"not {Prologue}: this build does not have the function there. Nothing was called.";
                return false;
            }
            // The returned address is absolute: the module base plus the RVA.
            address = (ulong)(module + Rva);
            problem = string.Empty;
            return true;
        }
    }
}
