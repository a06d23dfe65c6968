/*
 * Reads one battle's raw memory through the session and collects the objects it reaches. It writes
 * a text report and a binary copy of the combat bytes. Write reads the combat and hands it to
 * Collect, which gathers the characters that Characters yields, sampled titles, armies and
 * regiments, then follows pointers found by Pointers. Report then prints each tabulated object as
 * rows of int32, uint32 and int64 values and notes any value the terrain table lists as a
 * province. Collect's seen set and MaxFollowed bound the walk, and Prune trims old dumps once the
 * new one is on disk.
 */
namespace JalleDex.Ck3;

using System.Globalization;
using System.Text;
using JalleDex.Core;
using JalleDex.Core.Ck3;

/// <summary>
/// Writes out a battle, the objects it references and what those reference, with every
/// int32 of every tabulated object beside its hex offset. A field is found by knowing its
/// value and searching the report for it.
/// </summary>
public static class Ck3CombatDump
{
    /// <summary>How many bytes are read at a referenced address.</summary>
    private const int FollowBytes = 1024;

    /// <summary>The most objects a single dump collects.</summary>
    private const int MaxFollowed = 420;

    /// <summary>Where dumps are written unless the caller says otherwise.</summary>
    public static string DefaultDirectory => JalleDexPaths.Folder("combat-dumps");

    /// <summary>
    /// Writes <c>combat-&lt;battleId&gt;.txt</c> (the report) and <c>.bin</c> (the combat's
    /// own bytes, so the report can be reworked without asking the game again).
    /// </summary>
    public static string Write(Ck3Session session, LiveBattle battle, string battleId,
        string? directory = null, Ck3PersonStyler? styler = null, Ck3ProvinceTerrain? terrain = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(battle);

        // Only CombatSize bytes of the combat are read, and the .bin file later holds just these
        // bytes, not the objects followed from them.
        var combat = session.ReadRaw(battle.Address, session.Layout.CombatSize);
        if (combat is null)
        {
            // An unreadable combat returns a message instead of a path, and no directory or file
            // is created.
            return $"the combat at 0x{battle.Address:X} could not be read, so nothing was dumped.";
        }

        directory ??= DefaultDirectory;
        Directory.CreateDirectory(directory);

        var started = System.Diagnostics.Stopwatch.StartNew();
        var objects = Collect(session, battle, combat, styler ?? Ck3PersonStyler.Bare);
        var where = Path.Combine(directory, $"combat-{battleId}");
        File.WriteAllBytes(where + ".bin", combat);
        File.WriteAllText(where + ".txt", Report(session, battle, battleId, objects, terrain), new UTF8Encoding(false));
        started.Stop();

        // Pruning runs after both files are written, so the new dump counts as the newest group
        // and is never among those deleted.
        Prune(directory);
        var bytes = objects.Sum(o => o.Bytes.Length);
        // The KB figure is integer division by 1024. For example, 300,000 bytes in total reports
        // as 292 KB.
        return $"combat {battle.Id} dumped to {where}.txt — {objects.Count} object(s), {bytes / FollowBytes:N0} KB, pointers followed, {started.ElapsedMilliseconds} ms. "
             + "Where the battle is and what people are called can both be worked out from it with no game running.";
    }

    /// <summary>
    /// Keeps the newest <paramref name="keep"/> dumps and deletes the rest, where a dump is
    /// all files sharing one name (its <c>.txt</c> and <c>.bin</c>). Failure to delete is
    /// ignored.
    /// </summary>
    private static void Prune(string directory, int keep = 20)
    {
        try
        {
            // Files group by name without extension, so combat-7.txt and combat-7.bin form one
            // dump. Groups are ranked by their newest file's write time, and everything after the
            // first keep groups is selected.
            var stale = new DirectoryInfo(directory)
                .GetFiles("combat-*.*")
                .GroupBy(f => Path.GetFileNameWithoutExtension(f.Name), StringComparer.Ordinal)
                .OrderByDescending(g => g.Max(f => f.LastWriteTimeUtc))
                .Skip(keep)
                .SelectMany(g => g);
            // The try block encloses the whole loop, so the first failed delete ends it and any
            // remaining stale files wait for a later call.
            foreach (var file in stale)
            {
                file.Delete();
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static List<Dumped> Collect(Ck3Session session, LiveBattle battle, byte[] combat, Ck3PersonStyler styler)
    {
        var layout = session.Layout;
        // The battle's own address is pre-seeded so that pointers leading back to the combat are
        // not read a second time.
        var seen = new HashSet<long> { battle.Address };
        var objects = new List<Dumped>
        {
            new("CCombat", $"the battle, id {battle.Id}", battle.Address, combat),
        };

        // Rejects non-positive addresses, repeats and anything past the cap. The address is marked
        // seen before the read, so a failed read is never retried and adds nothing to the list.
        void Take(string kind, string why, long address, int size)
        {
            if (address <= 0 || !seen.Add(address) || objects.Count >= MaxFollowed)
            {
                return;
            }
            var bytes = session.ReadRaw(address, size);
            if (bytes is not null)
            {
                objects.Add(new Dumped(kind, why, address, bytes));
            }
        }

        // A character reached twice, for example as both owner and commander, resolves to one
        // address and is read only once because of the seen set.
        foreach (var (id, why) in Characters(battle, styler))
        {
            var address = session.Reader.AddressOfCharacter(id);
            // Characters whose address cannot be resolved are skipped.
            if (address is long a)
            {
                Take("CCharacter", why, a, layout.CharacterSize);
            }
        }
        // Up to twelve sampled titles are read at FollowBytes each. The session reader supplies
        // both the key and the address.
        foreach (var (key, title) in session.Reader.SampleTitles(12))
        {
            Take("CLandedTitle", $"title id {key} — sampled to find where a title keeps its key", title, FollowBytes);
        }
        foreach (var side in battle.Sides)
        {
            foreach (var army in side.Armies)
            {
                Take("CArmy", $"side {side.Index + 1} army {army.Handle}", army.Address, layout.ArmySize);
                foreach (var regiment in army.Regiments)
                {
                    Take("CArmyRegiment", $"side {side.Index + 1} army {army.Handle} regiment {regiment.Handle}",
                        regiment.Address, layout.RegimentSize);
                }
            }
        }

        // Every pointer in an object is followed one hop; what a character points at is
        // followed once more.
        var fromCharacters = new List<Dumped>();
        // Objects are ordered so that the combat, then characters, then armies have their pointers
        // followed before titles, regiments and the rest, which matters once the cap is reached.
        // ToList snapshots the list, so objects added during this pass are not themselves followed
        // here.
        foreach (var o in objects.OrderBy(o => o.Kind switch { "CCombat" => 0, "CCharacter" => 1, "CArmy" => 2, _ => 3 }).ToList())
        {
            if (objects.Count >= MaxFollowed)
            {
                break;
            }
            var before = objects.Count;
            foreach (var (offset, target) in Pointers(session, o.Bytes))
            {
                Take("followed", $"{o.Kind} 0x{o.Address:X} + 0x{offset:X3}", target, FollowBytes);
            }
            if (o.Kind == "CCharacter")
            {
                // Only the objects this character's pointers added are kept for the second hop.
                fromCharacters.AddRange(objects.Skip(before));
            }
        }
        foreach (var added in fromCharacters)
        {
            if (objects.Count >= MaxFollowed)
            {
                break;
            }
            foreach (var (offset, target) in Pointers(session, added.Bytes))
            {
                // Second-hop objects are labelled with the first hop's description plus the new
                // offset, so the chain back to the character stays readable.
                Take("2 hops", $"{added.Why} -> +0x{offset:X3}", target, FollowBytes);
            }
        }

        return objects;
    }

    private static IEnumerable<(int Id, string Why)> Characters(LiveBattle battle, Ck3PersonStyler styler)
    {
        foreach (var side in battle.Sides)
        {
            foreach (var army in side.Armies)
            {
                // Absent handles are filtered out, so only real owners, commanders and champions
                // are yielded.
                if (PackedHandle.IsPresent(army.OwnerHandle))
                {
                    yield return (army.OwnerHandle, $"side {side.Index + 1} army {army.Handle} owner — {styler.Owner(side, army)}");
                }
                if (PackedHandle.IsPresent(army.CommanderHandle))
                {
                    yield return (army.CommanderHandle, $"side {side.Index + 1} army {army.Handle} commander — {styler.Commander(army)}");
                }
                foreach (var regiment in army.Regiments.Where(r => PackedHandle.IsPresent(r.KnightHandle)))
                {
                    yield return (regiment.KnightHandle, $"side {side.Index + 1} champion — {styler.Knight(regiment)}");
                }
            }
        }
    }

    internal static IEnumerable<(int Offset, long Target)> Pointers(Ck3Session session, byte[] bytes)
    {
        // Only 8-byte-aligned slots are scanned, and a trailing fragment shorter than 8 bytes is
        // ignored.
        for (var offset = 0; offset + 8 <= bytes.Length; offset += 8)
        {
            var value = BitConverter.ToInt64(bytes, offset);
            // A slot counts as a pointer only if its value lies between 0x10000 and
            // 0x7FFFFFFFFFFF, is a multiple of 8, and 8 bytes can actually be read there. Each
            // candidate therefore costs one memory read.
            if (value >= 0x10000 && value <= 0x7FFFFFFFFFFF && (value & 7) == 0 && session.ReadRaw(value, 8) is not null)
            {
                yield return (offset, value);
            }
        }
    }

    private static string Report(Ck3Session session, LiveBattle battle, string battleId, List<Dumped> objects, Ck3ProvinceTerrain? terrain)
    {
        var layout = session.Layout;
        var b = new StringBuilder();
        b.AppendLine($"combat {battle.Id}   staged as {battleId}");
        b.AppendLine($"address    0x{battle.Address:X}");
        b.AppendLine($"state      {battle.State} ({battle.StateName})");
        // Winner -1 is the value the header labels as undecided.
        b.AppendLine($"winner     {battle.Winner}" + (battle.Winner == -1 ? "  (undecided)" : string.Empty));
        b.AppendLine($"sides      {string.Join(" v ", battle.Sides.Select(x => $"{x.RegimentMen:N0} men"))}");
        b.AppendLine($"build      {layout.Build}");
        b.AppendLine($"objects    {objects.Count} ({objects.Sum(o => o.Bytes.Length) / FollowBytes:N0} KB)");
        b.AppendLine(terrain is null
            ? "provinces  CK3's terrain table was not consulted for this copy, so nothing is marked."
            : $"provinces  {terrain.Count:N0} listed in CK3's own terrain table");
        b.AppendLine();
        b.AppendLine("HOW TO USE THIS. Every int32 of every tabulated object is below, so the way to");
        b.AppendLine("find a field is to know its value and search for it. The province of a battle at");
        b.AppendLine("Scarborough is 1596; a character's name key is text, not a number, and lives at");
        b.AppendLine("CCharacter+0x020.");
        b.AppendLine();
        b.AppendLine("Regiments and what they point at are listed but NOT tabulated: their layout is");
        b.AppendLine("already known and they were most of the file. Characters are followed TWO hops,");
        b.AppendLine("everything else one, because a title is unlikely to be one step from a person.");
        b.AppendLine();

        // Named fields, so the battle's own header is legible without working out the offsets.
        var knownFields = KnownFields(layout);

        var provinces = new List<string>();
        foreach (var o in objects)
        {
            b.AppendLine(new string('=', 100));
            b.AppendLine($"{o.Kind}  at 0x{o.Address:X}   ({o.Why})   {o.Bytes.Length} bytes");
            // Untabulated objects still get a header line, so the chain of references through
            // regiments stays visible.
            var tabulate = Tabulate(o);
            if (!tabulate)
            {
                b.AppendLine("   (not tabulated — a regiment's layout is already known. Listed so the chain of references is visible.)");
                b.AppendLine();
                continue;
            }
            b.AppendLine(new string('=', 100));
            var text = Strings(o.Bytes).ToList();
            if (text.Count > 0)
            {
                // At most 24 text runs are shown per object.
                b.AppendLine("text: " + string.Join("  ·  ", text.Take(24)));
                b.AppendLine(new string('-', 100));
            }
            b.AppendLine("offset    int32          uint32              int64                 note");
            b.AppendLine(new string('-', 100));
            // One row is written per 4-byte word. Any leftover bytes shorter than a word are not
            // printed.
            for (var offset = 0; offset + 4 <= o.Bytes.Length; offset += 4)
            {
                var word = BitConverter.ToInt32(o.Bytes, offset);
                var unsigned = BitConverter.ToUInt32(o.Bytes, offset);
                // The int64 reads 8 bytes from this offset and is shown only on 8-aligned rows.
                var wide = offset + 8 <= o.Bytes.Length ? BitConverter.ToInt64(o.Bytes, offset) : 0;

                // Named fields apply only to the combat object, because the offsets come from the
                // combat layout.
                var note = o.Kind == "CCombat" && knownFields.TryGetValue(offset, out var name) ? name : string.Empty;
                // Any positive int32 that the terrain table recognises is marked and shortlisted,
                // whatever its real meaning. For example, a word of 37 in an army is listed if
                // province 37 has a terrain.
                if (terrain is not null && word > 0)
                {
                    var terrainOf = terrain.TerrainOf(word);
                    if (terrainOf is not null)
                    {
                        note = string.IsNullOrEmpty(note)
                            ? $"province? {word} is {terrainOf}"
                            : note + "   [also a listed province: " + terrainOf + "]";
                        provinces.Add($"  {o.Kind,-14} 0x{o.Address:X} + 0x{offset:X3}   "
                                      + $"province {word,6}  {terrainOf,-10}  ({o.Why})");
                    }
                }

                b.Append("0x").Append(offset.ToString("X3", CultureInfo.InvariantCulture)).Append("   ");
                b.Append(word.ToString(CultureInfo.InvariantCulture).PadLeft(12)).Append("  ");
                b.Append(unsigned.ToString(CultureInfo.InvariantCulture).PadLeft(12)).Append("  ");
                b.Append((offset % 8 == 0 ? wide.ToString(CultureInfo.InvariantCulture) : string.Empty).PadLeft(20)).Append("  ");
                b.AppendLine(note);
            }
            b.AppendLine();
        }

        b.AppendLine(new string('=', 100));
        b.AppendLine($"PROVINCE SHORTLIST — {provinces.Count} slot(s) across {objects.Count} object(s)");
        b.AppendLine("hold a number CK3's own terrain table lists as a province. Most of them are");
        b.AppendLine("something else in the same range: on the combat alone, two of them were the");
        b.AppendLine("played character's handle and two more were the combat's state and tick.");
        b.AppendLine("Knowing WHERE the battle was is what picks the real one out.");
        b.AppendLine(new string('=', 100));
        foreach (var line in provinces)
        {
            b.AppendLine(line);
        }
        return b.ToString();
    }

    /// <summary>Runs of printable ASCII in an object's bytes, each with the offset it begins at.</summary>
    private static IEnumerable<string> Strings(byte[] bytes, int least = 4)
    {
        var run = new StringBuilder();
        var startedAt = 0;
        // Looping one past the end with a zero byte flushes a run that reaches the final byte.
        for (var i = 0; i <= bytes.Length; i++)
        {
            var c = i < bytes.Length ? bytes[i] : (byte)0;
            // Printable ASCII here means bytes 32 through 126. Any other byte ends the current
            // run.
            if (c is >= 32 and < 127)
            {
                if (run.Length == 0)
                {
                    startedAt = i;
                }
                run.Append((char)c);
            }
            else
            {
                // Runs shorter than least are dropped. With the default of 4, "Abc" followed by a
                // zero byte yields nothing, while "Abcd" yields 0x000="Abcd", with (char)34
                // supplying the quote marks.
                if (run.Length >= least)
                {
                    yield return string.Concat(
                        $"0x{startedAt:X3}=", (char)34, run.ToString(),
                        (char)34);
                }
                run.Clear();
            }
        }
    }

    /// <summary>Whether an object is written out field by field; regiments are not.</summary>
    private static bool Tabulate(Dumped o) => o.Kind != "CArmyRegiment" && !o.Why.Contains("CArmyRegiment", StringComparison.Ordinal);

    /// <summary>
    /// Indexer assignment is used, so if two layout offsets are equal the later name overwrites the
    /// earlier one instead of throwing.
    /// </summary>
    private static Dictionary<int, string> KnownFields(Ck3Layout layout) => new()
    {
        [layout.CombatId] = "CombatId",
        [layout.CombatSide1] = "CombatSide1 (embedded CCombatSide begins)",
        [layout.CombatSide2] = "CombatSide2 (embedded CCombatSide begins)",
        [layout.CombatState] = "CombatState",
        [layout.CombatTickCounter] = "CombatTickCounter",
        [layout.CombatWinner] = "CombatWinner",
    };

    /// <summary>One object: what kind, why it was read, where it is, and its bytes.</summary>
    private sealed record Dumped(string Kind, string Why, long Address, byte[] Bytes);
}
