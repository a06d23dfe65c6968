using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

// What CK3 holds on a battle SIDE after a battle, found from the observed
// layout rather than from guessed int offsets.
//
// What a list looks like:
//   holder = a pointer somewhere in the side
//   array  = holder +56, pointer
//   count  = holder +68, int32
// Each list is the HEAD of a FLAT ARRAY: <count> rows of 80 bytes, one per
// combatant, contiguous at the head address. At most 128 rows are read.
// Row fields: regiment* +0, regiment key +8, kill +24, dead +40, man_count
// +64.
//
// The search tries the 8-byte-aligned offsets of a side and scores every
// holder it finds against the regiments the side declares. A row is claimed
// only when no other unclaimed regiment could also have it: the
// uniquely-satisfied regiments are assigned first, and their claims are what
// resolve the rest.
public sealed class Ck3ResultProbe
{
   // The side offset the combatant list used to be read from.
   public const int LegacyHolderOffset = 192;
   public const int HolderArray = 56;
   public const int HolderCount = 68;
   public const int RowStride = 80;
   public const int RowRegiment = 0;
   public const int RowKey = 8;
   public const int RowKill = 24;
   public const int RowDead = 40;
   public const int RegimentKey = 200;
   public const int RegimentResultLink = 24;

   private readonly ICk3Memory _process;
   private readonly Ck3Layout _layout;

   public Ck3ResultProbe(ICk3Memory process, Ck3Layout layout)
   {
      _process = process ?? throw new ArgumentNullException(nameof(process));
      _layout = layout ?? throw new ArgumentNullException(nameof(layout));
   }

   // The full roster the side declares, keyed by handle.
   public IReadOnlyList<RegimentKeyed> RegimentsOf(long side, Func<int, long?> addressOfRegiment)
   {
      var answer = new List<RegimentKeyed>();
      var array = _process.ReadInt64(side + _layout.SideRegimentArray);
      var count = _process.ReadInt32(side + _layout.SideRegimentCount);
      // A missing or zero array, or a count that is missing or not positive, gives an empty
      // roster.
      if (array is null || array == 0 || count is null or <= 0)
      {
         return answer;
      }

      for (var index = 0; index < count.Value; ++index)
      {
         // The cast to long comes before the multiply, so a large index times the stride is not
         // computed in int.
         var entry = array.Value + (long)index * _layout.SideRegimentEntryStride;
         var handle = _process.ReadInt32(entry + _layout.SideRegimentEntryHandle);
         // Entries with an unreadable handle are skipped, so the roster can hold fewer than count
         // entries.
         if (handle is null)
         {
            continue;
         }

         var address = addressOfRegiment(handle.Value);
         answer.Add(new(
            handle.Value,
            address,
            address is long regiment
               ? _process.ReadInt32(regiment + RegimentKey)
               : null)
         {
            Link = address is long owner ? _process.ReadInt64(owner + RegimentResultLink) : null,
            Knight = address is long knight
               ? _process.ReadInt32(knight + _layout.RegimentKnight)
               : null,
            Full = address is long full && _process.ReadInt32(full + _layout.RegimentMaxMen) is int max
               ? max * 100000L
               : null
         });
      }

      return answer;
   }

   // Every 8-byte-aligned offset in the side that resolves to a holder with
   // rows, scored as the participant list.
   public IReadOnlyList<Candidate> Search(long side, IReadOnlyList<RegimentKeyed> regiments)
   {
      var found = new List<Candidate>();

      // The bound keeps the final 8-byte read inside SideSize.
      for (var offset = 0; offset + 8 <= _layout.SideSize; offset += 8)
      {
         var holder = _process.ReadInt64(side + offset);
         if (holder is null)
         {
            continue;
         }

         var h = holder.Value;
         if (!OnHeap(h))
         {
            continue;
         }

         var array = _process.ReadInt64(h + HolderArray);
         if (array is null)
         {
            continue;
         }

         var a = array.Value;
         if (!OnHeap(a))
         {
            continue;
         }

         var count = _process.ReadInt32(h + HolderCount);
         // Counts outside 1 to 4096 are rejected as not a list.
         if (count is null or <= 0 or > 4096)
         {
            continue;
         }

         var rows = ReadRows(a, count.Value);
         if (rows.Count == 0)
         {
            continue;
         }

         Score(rows, regiments, out var matched, out var ambiguous, out var unmatched);

         found.Add(new(offset, h, a, count.Value, matched, ambiguous, unmatched, rows));
      }

      // Rank by how many regiments each candidate matched.
      found.Sort((first, second) => second.Matched.CompareTo(first.Matched));
      return found;
   }

   // An address above the low page, in user space and outside the game
   // module.
   private bool OnHeap(long address)
   {
      if (address <= 0x10000 || address >= 0x7FFF_FFFF_FFFF)
      {
         return false;
      }

      var low = _process.ModuleBase.ToInt64();
      // Addresses inside the loaded module image are rejected, leaving only those outside it.
      return address < low || address >= low + _process.ModuleSize;
   }

   // Where, in a byte range, each regiment's key appears, at 4-byte-aligned
   // offsets.
   public IReadOnlyList<(int Handle, int Key, IReadOnlyList<int> Offsets)> LocateKeys(
      long array, int bytes, IReadOnlyList<RegimentKeyed> regiments)
   {
      var answer = new List<(int, int, IReadOnlyList<int>)>();
      var raw = _process.Read(array, bytes);
      if (raw is null)
      {
         return answer;
      }

      foreach (var regiment in regiments)
      {
         if (regiment.Key is not int key)
         {
            continue;
         }

         var offsets = new List<int>();
         // Only 4-byte-aligned matches are found, and values are read in machine byte order.
         for (var offset = 0; offset + 4 <= raw.Length; offset += 4)
         {
            if (BitConverter.ToInt32(raw, offset) == key)
            {
               offsets.Add(offset);
            }
         }

         answer.Add((regiment.Handle, key, offsets));
      }

      return answer;
   }

   private IReadOnlyList<Row> ReadRows(long array, int count)
   {
      var rows = new List<Row>();
      // At most 128 rows are read, while the Candidate keeps the declared count of up to 4096.
      var limit = Math.Min(count, 128);
      for (var index = 0; index < limit; ++index)
      {
         // index stays below 128, so 127 * 80 = 10160 cannot overflow int.
         var address = array + index * RowStride;
         var raw = _process.Read(address, RowStride);
         if (raw is null)
         {
            // Reading stops at the first unreadable row, so the list can be shorter than the
            // count.
            break;
         }

         // regiment* is the row's own first-field value; its id is read only
         // when it points at the heap.
         var regiment = BitConverter.ToInt64(raw, 0);
         // Target keeps the raw first field even when it is not on the heap, so link matching
         // compares it as read.
         int? regimentId = !OnHeap(regiment)
            ? null
            : _process.ReadInt32(regiment + _layout.RegimentId);
         rows.Add(new(
            index,
            address,
            BitConverter.ToInt32(raw, RowKey),
            BitConverter.ToInt64(raw, RowKill),
            BitConverter.ToInt64(raw, RowDead)) {
            Regiment = regimentId,
            Target = regiment,
            Men = BitConverter.ToInt64(raw, 64)
         });
      }

      return rows;
   }

   private static void Score(
      IReadOnlyList<Row> rows,
      IReadOnlyList<RegimentKeyed> regiments,
      out int matched,
      out int ambiguous,
      out int unmatched)
   {
      var claimed = Assign(rows, regiments, out var collided, out var missing);
      matched = claimed.Count;
      ambiguous = collided.Count;
      unmatched = missing.Count;
   }

   // Propagation is what lets shared keys resolve at all: a row is taken only
   // when exactly one unclaimed regiment can have it, and every claim narrows
   // what the others can still take.
   public static Dictionary<int, Row> Assign(
      IReadOnlyList<Row> rows,
      IReadOnlyList<RegimentKeyed> regiments,
      out List<int> ambiguous,
      out List<int> unmatched)
   {
      var claimed = new Dictionary<int, Row>();
      var used = new HashSet<long>();
      ambiguous = [];
      unmatched = [];

      var applies = new List<RegimentKeyed>();
      foreach (var regiment in regiments)
      {
         if (Applies(regiment))
         {
            applies.Add(regiment);
         }
      }

      // Each claim adds a row to used, which can shrink another regiment's candidates to one, so
      // passes repeat until a whole pass claims nothing. Every progressing pass claims at least
      // one regiment, so there are at most applies.Count passes.
      bool progressed;
      do
      {
         progressed = false;
         foreach (var regiment in applies)
         {
            if (claimed.ContainsKey(regiment.Handle))
            {
               continue;
            }

            // With zero candidates nothing is left to take. With several, the regiment waits for
            // other claims to remove rows.
            var candidates = Unclaimed(Candidates(rows, regiment), used);
            if (candidates.Count != 1)
            {
               continue;
            }

            // Take the row only if no other UNCLAIMED regiment could also
            // have it — otherwise an arrangement that leaves this regiment
            // without one could be wrongly locked in.
            var competitors = 0;
            foreach (var other in applies)
            {
               if (claimed.ContainsKey(other.Handle))
               {
                  continue;
               }

               foreach (var candidate in Unclaimed(Candidates(rows, other), used))
               {
                  // Rows are identified by address, the same value kept in used.
                  if (candidate.Address == candidates[0].Address)
                  {
                     ++competitors;
                     break;
                  }
               }
            }

            // The regiment being tested is in applies and has this row among its own candidates,
            // so it always counts itself once; a count of 1 means no other unclaimed regiment can
            // take the row.
            if (competitors == 1)
            {
               claimed[regiment.Handle] = candidates[0];
               used.Add(candidates[0].Address);
               progressed = true;
            }
         }
      }
      while (progressed);

      // Leftovers with no unclaimed candidate count as unmatched. Those with several candidates,
      // or one that another regiment also wants, count as ambiguous.
      foreach (var regiment in applies)
      {
         if (claimed.ContainsKey(regiment.Handle))
         {
            continue;
         }

         (Unclaimed(Candidates(rows, regiment), used).Count == 0 ? unmatched : ambiguous).Add(regiment.Handle);
      }

      return claimed;
   }

   // A regiment takes part only when its knight key is present or it carries
   // a link that can point at a row; anything else can never own a row.
   private static bool Applies(RegimentKeyed regiment)
   {
      if (regiment.Knight is int key && PackedHandle.IsPresent(key))
      {
         return true;
      }

      // This uses the same lower bound as OnHeap and the link test in Candidates.
      return regiment.Link is > 0x10000;
   }

   private static List<Row> Unclaimed(List<Row> rows, HashSet<long> claimed)
   {
      var answer = new List<Row>();
      foreach (var row in rows)
      {
         if (!claimed.Contains(row.Address))
         {
            answer.Add(row);
         }
      }

      return answer;
   }

   // Which rows could be this regiment's:
   //   present key : row key == the regiment's knight key
   //   otherwise   : the row keeps no key, but its first field names the
   //                 regiment's link.
   // When more than one row qualifies, the regiment's full man count picks
   // one out if it matches exactly one row.
   private static List<Row> Candidates(IReadOnlyList<Row> rows, RegimentKeyed regiment)
   {
      var candidates = new List<Row>();
      // When the knight key is present, only the key decides and the link is ignored.
      var certain = regiment.Knight is int key && PackedHandle.IsPresent(key);

      foreach (var row in rows)
      {
         bool belongs;
         if (certain)
         {
            belongs = row.Key == regiment.Knight;
         }
         else
         {
            // A link match also requires the row's key to be absent, so a row carrying a key is
            // never given to a regiment without a knight key.
            belongs = regiment.Link is long link
               && link > 0x10000
               && row.Target == link
               && PackedHandle.IsAbsent(row.Key);
         }

         if (belongs)
         {
            candidates.Add(row);
         }
      }

      // Man count only narrows a list that already has more than one row, and only when exactly
      // one row matches. Full is max men times 100000, so a max of 50 must equal a row's Men of
      // exactly 5,000,000.
      if (candidates.Count > 1 && regiment.Full is long full && full > 0)
      {
         var byMen = new List<Row>();
         foreach (var row in candidates)
         {
            if (row.Men == full)
            {
               byMen.Add(row);
            }
         }

         if (byMen.Count == 1)
         {
            return byMen;
         }
      }

      return candidates;
   }

   public sealed record Candidate(
      int SideOffset,
      long Holder,
      long Array,
      int Count,
      int Matched,
      int Ambiguous,
      int Unmatched,
      IReadOnlyList<Row> Rows)
   {
      public bool IsLegacyOffset => SideOffset == LegacyHolderOffset;

      // Every applying regiment was matched, none ambiguous or unmatched.
      public bool Proved => Matched > 0 && Ambiguous == 0 && Unmatched == 0;
   }

   public sealed record Row(
      int Index,
      long Address,
      int Key,
      long Kill,
      long Dead)
   {
      public int? Regiment { get; init; }
      public long Target { get; init; }
      public long Men { get; init; }
   }

   public sealed record RegimentKeyed(int Handle, long? Address, int? Key)
   {
      public long? Link { get; init; }
      public int? Knight { get; init; }
      public long? Full { get; init; }
   }
}
