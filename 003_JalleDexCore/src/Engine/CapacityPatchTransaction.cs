using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Engine
{
    /// <summary>
    /// Applies a list of instruction edits as one: each is checked against its expected bytes first, then all
    /// are written, and unless the check afterwards holds, every written edit is put back.
    /// </summary>
    public static class CapacityPatchTransaction
    {
        public interface IMemory
        {
            byte[] Read(int rva, int length);
            void Write(int rva, byte[] bytes);
            void Flush();
        }

        public sealed record Result(bool Applied, string Detail);

        public static Result Apply(IMemory memory, IReadOnlyList<BannerlordCapacityPlan.Edit> edits,
            Func<bool> verify, Action rolledBack)
        {
            foreach (var edit in edits)
                if (!memory.Read(edit.Rva, edit.Before.Length).SequenceEqual(edit.Before))
                    return new Result(false, $"the bytes at 0x{edit.Rva:X} ({edit.Reason}) are not the expected ones; nothing was written");
            var written = new List<BannerlordCapacityPlan.Edit>();
            string detail;
            try
            {
                foreach (var edit in edits)
                {
                    memory.Write(edit.Rva, edit.After);
                    written.Add(edit);
                }
                memory.Flush();
                if (verify())
                    return new Result(true, $"{edits.Count} edit(s) applied");
                detail = "the patched image did not verify";
            }
            catch (Exception ex)
            {
                detail = ex.Message;
            }
            for (int at = written.Count - 1; at >= 0; at--)
                memory.Write(written[at].Rva, written[at].Before);
            memory.Flush();
            rolledBack();
            return new Result(false, detail + "; every edit was put back");
        }
    }
}
