/*
 * Parses an embedded tab-separated table of instruction edits whose operands scale with the chosen
 * capacity, and validates capacities. For loads the resource named by the engine and checks the
 * row count. Read turns each row into an Edit by adding a scaled capacity delta to a little-endian
 * operand inside the stock bytes, then sorts by RVA and rejects overlaps. Edit is the shared
 * before/after record used by the other plans and the image verifier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JalleDex.Core.Engine
{
    public static class BannerlordCapacityPlan
    {
        /// <summary>
        /// Valid capacities are the eight multiples of 2040 up to 16320. The selectable range stops
        /// at 12240, the sixth of them.
        /// </summary>
        public const int StockCapacity = 2040, MaximumCapacity = 16320, CapacityChoices = 8, SelectableCapacity = 12240, SelectableChoices = 6;
        public const string EnvironmentVariable = "JALLEDEX_ENGINE_CAPACITY";

        public static bool IsValid(int capacity)
        {
            // Example: 4080 is valid, while 3000 (not a multiple) and 18360 (too large) are not.
            return capacity >= StockCapacity && capacity <= MaximumCapacity && capacity % StockCapacity == 0;
        }

        public static int Selectable(int capacity)
        {
            // Rounds down to a multiple of 2040 and caps at 12240. For example, 5000 gives 4080
            // and 20000 gives 12240. Anything up to 2040, including zero or negatives, gives 2040.
            return capacity <= StockCapacity ? StockCapacity
                : Math.Min(SelectableCapacity, capacity / StockCapacity * StockCapacity);
        }

        public static IReadOnlyList<Edit> For(BannerlordEngine engine, int capacity)
        {
            if (engine == null) throw new ArgumentNullException("engine");
            if (!IsValid(capacity)) throw new ArgumentOutOfRangeException("capacity");
            Stream stream = typeof(BannerlordCapacityPlan).Assembly.GetManifestResourceStream(engine.CapacityResource);
            if (stream == null) throw new InvalidOperationException("Capacity table missing for " + engine + ".");
            using (stream)
            using (StreamReader reader = new StreamReader(stream))
            {
                IReadOnlyList<Edit> edits = Read(reader, capacity);
                // The parsed row count must equal the engine's expected count, so a table with too
                // few or too many rows fails here.
                if (edits.Count != engine.CapacityInstructionCount)
                    throw new InvalidDataException("Incomplete capacity instruction table for " + engine + ".");
                return edits;
            }
        }

        public static IReadOnlyList<Edit> Read(TextReader reader, int capacity)
        {
            if (!IsValid(capacity)) throw new ArgumentOutOfRangeException("capacity");
            List<Edit> result = new List<Edit>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines and lines beginning with # are skipped.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] fields = line.Split('\t');
                // The fields are hex RVA, hex stock bytes, operand offset, operand width, step,
                // divisor and reason.
                if (fields.Length != 7) throw new InvalidDataException("Invalid capacity instruction row.");
                int rva = int.Parse(fields[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                byte[] before = Hex(fields[1]);
                int offset = int.Parse(fields[2], CultureInfo.InvariantCulture);
                int width = int.Parse(fields[3], CultureInfo.InvariantCulture);
                int step = int.Parse(fields[4], CultureInfo.InvariantCulture);
                int divisor = int.Parse(fields[5], CultureInfo.InvariantCulture);
                // The operand must lie inside the stock bytes and be 2 or 4 bytes wide. The
                // divisor must be positive, the step nonzero, and a reason must be given.
                if (offset < 0 || (width != 2 && width != 4) || offset + width > before.Length ||
                    divisor <= 0 || step == 0 || string.IsNullOrWhiteSpace(fields[6]))
                    throw new InvalidDataException("Invalid capacity operand.");
                // Example: capacity 4080, step 3, divisor 2 gives a delta of 6120 and an addition
                // of 3060, so a stock operand of 100 becomes 3160. At stock capacity the delta is
                // zero and after equals before.
                long delta = checked((long)(capacity - StockCapacity) * step);
                // A delta that the divisor does not divide evenly is rejected rather than rounded.
                if (delta % divisor != 0) throw new InvalidDataException("Fractional capacity operand.");
                long stockValue = 0;
                for (int i = 0; i < width; i++) stockValue |= (long)before[offset + i] << 8 * i;
                long value = checked(stockValue + delta / divisor);
                // Two-byte operands must stay within 0..0x7FFF and four-byte operands must be
                // non-negative.
                if (value < 0 || value > (width == 2 ? 0x7FFF : int.MaxValue))
                    throw new InvalidDataException("Capacity operand does not fit its instruction.");
                byte[] after = (byte[])before.Clone();
                for (int i = 0; i < width; i++) after[offset + i] = unchecked((byte)(value >> 8 * i));
                result.Add(new Edit(rva, before, after, fields[6]));
            }
            // After sorting, each edit's stock bytes must end at or before the next edit's RVA. An
            // empty table is also an error.
            Edit[] ordered = result.OrderBy(e => e.Rva).ToArray();
            if (ordered.Length == 0) throw new InvalidDataException("Empty capacity table.");
            for (int i = 1; i < ordered.Length; i++)
                if ((long)ordered[i - 1].Rva + ordered[i - 1].Before.Length > ordered[i].Rva)
                    throw new InvalidDataException("Overlapping capacity instructions.");
            return ordered;
        }

        static byte[] Hex(string value)
        {
            // Requires a nonempty, even-length string; byte.Parse rejects any pair that is not
            // hex.
            if (value.Length == 0 || value.Length % 2 != 0) throw new InvalidDataException("Invalid instruction bytes.");
            byte[] bytes = new byte[value.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }

        /// <summary>
        /// A same-sized byte replacement at an RVA, holding the expected stock bytes, the
        /// replacement and a reason.
        /// </summary>
        public sealed class Edit
        {
            public int Rva { get; private set; }
            public byte[] Before { get; private set; }
            public byte[] After { get; private set; }
            public string Reason { get; private set; }

            public Edit(int rva, byte[] before, byte[] after, string reason)
            {
                // Before and after must have equal nonzero length and the RVA must be
                // non-negative. The arrays are stored without copying.
                if (rva < 0 || before.Length == 0 || before.Length != after.Length)
                    throw new ArgumentException("An instruction edit must keep its size.");
                Rva = rva; Before = before; After = after; Reason = reason;
            }
        }
    }
}
