/*
 * Turns a build's embedded tab-separated renderer table into byte edits for a requested capacity.
 * For finds the resource named by the engine, passes it to Read and checks the row count against
 * the engine. Read parses each row into original bytes plus a copy with one operand overwritten,
 * then sorts the edits by RVA and rejects overlaps. At stock capacity every edit keeps its
 * original bytes, so both paths return the same shape of list.
 */
namespace JalleDex.Core.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Reads an engine build's embedded renderer capacity table and turns
    /// its rows into instruction edits for the requested capacity.
    /// </summary>
    public static class BannerlordRendererCapacityPlan
    {
        public const int ChunkCount = 32;
        public const int ExpandedChunkShift = 18;
        public const int ExpandedEntryCapacity = ChunkCount << ExpandedChunkShift; // 8388608
        /// <summary>
        /// With the expanded capacity of 8388608 entries, a full remap table takes 8388608 × 4 =
        /// 33554432 bytes and a full matrix table 8388608 × 64 = 536870912 bytes.
        /// </summary>
        public const int RemapBytesPerEntry = sizeof(int);
        public const int MatrixBytesPerEntry = 64;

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

            // The resource name must match the manifest name exactly; a missing resource gives a
            // null stream, not an exception.
            using (var stream = typeof(BannerlordRendererCapacityPlan).Assembly
                .GetManifestResourceStream(engine.RendererResource))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Renderer capacity table missing for " + engine + ".");
                }
                using (var reader = new StreamReader(stream))
                {
                    var edits = Read(reader, capacity);
                    // A truncated or padded table fails here, even though each row parsed.
                    if (edits.Count != engine.RendererInstructionCount)
                    {
                        throw new InvalidDataException(
                            "Incomplete renderer capacity instruction table for " + engine + ".");
                    }
                    return edits;
                }
            }
        }

        public static IReadOnlyList<BannerlordCapacityPlan.Edit> Read(TextReader reader, int capacity)
        {
            if (!BannerlordCapacityPlan.IsValid(capacity))
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            var edits = new List<BannerlordCapacityPlan.Edit>();
            for (string line; (line = reader.ReadLine()) != null;)
            {
                // Only empty lines and '#' lines are skipped; a line of spaces fails the six-field
                // check.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                // Fields are: hex RVA, hex original bytes, decimal operand offset, width of 1 or
                // 4, decimal new value, and a label.
                var fields = line.Split('\t');
                if (fields.Length != 6)
                {
                    throw new InvalidDataException("Invalid renderer capacity row.");
                }
                // NumberStyles.HexNumber does not accept a "0x" prefix, so the RVA must be bare
                // hex digits.
                var rva = int.Parse(fields[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var before = Hex(fields[1]);
                var offset = int.Parse(fields[2], CultureInfo.InvariantCulture);
                var width = int.Parse(fields[3], CultureInfo.InvariantCulture);
                var value = uint.Parse(fields[4], CultureInfo.InvariantCulture);
                // The operand must lie inside the original bytes, and a 4-byte value is capped at
                // int.MaxValue, so its top bit can never be set.
                if (offset < 0 || (width != sizeof(int) && width != sizeof(byte))
                    || offset + width > before.Length
                    || value > (width == sizeof(byte) ? byte.MaxValue : int.MaxValue)
                    || string.IsNullOrWhiteSpace(fields[5]))
                {
                    throw new InvalidDataException("Invalid renderer capacity operand.");
                }

                var after = (byte[])before.Clone();
                // At stock capacity the copy stays identical, so after equals before.
                if (capacity != BannerlordCapacityPlan.StockCapacity)
                {
                    for (var b = 0; b < width; b++)
                    {
                        // Writes the value low byte first: 300 with width 4 becomes 0x2C, 0x01,
                        // 0x00, 0x00.
                        after[offset + b] = (byte)(value >> (8 * b));
                    }
                }
                edits.Add(new BannerlordCapacityPlan.Edit(rva, before, after, fields[5]));
            }

            // Sorting lets the overlap check compare only neighbours, so rows may appear in any
            // order in the file.
            var ordered = edits.OrderBy(e => e.Rva).ToArray();
            if (ordered.Length == 0)
            {
                throw new InvalidDataException("Empty renderer capacity table.");
            }
            for (var i = 1; i < ordered.Length; i++)
            {
                // Long arithmetic avoids overflow. Touching ranges pass: 4 bytes at 0x100 followed
                // by a row at 0x104 is accepted, one at 0x103 is not.
                if ((long)ordered[i - 1].Rva + ordered[i - 1].Before.Length > ordered[i].Rva)
                {
                    throw new InvalidDataException("Overlapping renderer capacity instructions.");
                }
            }
            return ordered;
        }

        private static byte[] Hex(string value)
        {
            // Empty or odd-length text throws InvalidDataException; non-hex characters throw
            // FormatException from byte.Parse instead.
            if (value.Length == 0 || value.Length % 2 != 0)
            {
                throw new InvalidDataException("Invalid renderer instruction bytes.");
            }
            var bytes = new byte[value.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return bytes;
        }
    }
}
