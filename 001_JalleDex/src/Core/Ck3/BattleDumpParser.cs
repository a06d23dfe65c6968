/*
 * Turns the tagged lines of a CK3 log into parsed battle records. ScanFile reads the file through
 * ReadSharedLines and passes the lines to Scan. Scan keeps only "CB|" lines of a known schema
 * version, groups the records between begin and end markers into blocks, and collects file-level
 * issues. Each complete block then goes through ParseBlock, a record-by-record state machine that
 * tracks the current side, realm, army and knights fence; a block it builds also goes through
 * Validate, which adds count-consistency warnings. Every block gets its own issue list, so one bad
 * dump does not stop the others from parsing.
 */
namespace JalleDex.Core.Ck3;

/// <summary>Reads the battle dump log CK3 writes when the mod rolls a battle.</summary>
/// <remarks>
/// Scanning rules:
/// <list type="bullet">
/// <item><description>the file is opened with FileShare.ReadWrite | FileShare.Delete — CK3 holds it open while writing;</description></item>
/// <item><description>only lines bearing the "CB|" tag count; mods print plenty of other text;</description></item>
/// <item><description>"CB|n|begin".."CB|n|end" fences a dump. A roll that wrote a begin but no end leaves the previous dump
///   intact; every complete dump is kept, oldest first;</description></item>
/// <item><description>the file is never truncated, even when a dump fails to parse.</description></item>
/// </list>
/// </remarks>
public static class BattleDumpParser
{
    /// <summary>Every dump schema this parser reads. v1 predates the player and heritage records and still parses,
    /// flagged with an info issue.</summary>
    public static readonly string[] KnownSchemaVersions = { "v1", "v2" };

    /// <summary>
    /// Only the initial value of currentVersion in Scan; every begin marker overwrites it before
    /// any block is stored, so this value never ends up in a Block.
    /// </summary>
    public const string SchemaVersion = "v2";
    /// <summary>
    /// Matched anywhere in a line with an ordinal search, so any text the game prints before the
    /// tag is ignored.
    /// </summary>
    private const string Tag = "CB|";

    /// <summary>The latest parseable battle in the file, or null.</summary>
    public static ParseResult ParseFile(string path) => ScanFile(path).Latest;

    /// <summary>The latest parseable battle in an already-read collection of lines, or null.</summary>
    public static ParseResult ParseLatest(IEnumerable<string> lines) => Scan(lines).Latest;

    /// <summary>
    /// Reads a log file and returns EVERY dump it holds. Always returns rather than null: an unreadable file is reported
    /// in <see cref="DumpScan.FileIssues"/>. Never writes to or deletes the file.
    /// </summary>
    public static DumpScan ScanFile(string path)
    {
        List<string> lines;
        try
        {
            // The whole file is read into memory before scanning, so Scan works on one list of
            // lines.
            lines = ReadSharedLines(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new DumpScan(new List<ParseResult>(), new List<Issue>
            {
                new(IssueSeverity.Error, 0, $"could not read '{path}': {ex.Message}"),
            });
        }
        return Scan(lines);
    }

    /// <summary>Every dump in an already-read collection of lines, oldest first.</summary>
    public static DumpScan Scan(IEnumerable<string> lines)
    {
        // A null collection is refused outright, while null entries inside it are tolerated below.
        if (lines == null) throw new ArgumentNullException(nameof(lines));

        var fileIssues = new List<Issue>();
        var blocks = new List<Block>();
        // Null outside a begin..end fence; while a fence is open it collects that dump's records.
        List<Record>? current = null;
        string currentVersion = SchemaVersion;
        // Ordinal set, so each distinct unrecognised version is reported once however many lines
        // carry it.
        var unknownSchemas = new HashSet<string>(StringComparer.Ordinal);
        var lineNumber = 0;
        // Counts known-version records that fall outside any fence, apart from hook records.
        int orphanRecords = 0;
        // Lets the final error tell "records seen but no complete block" apart from "no records at
        // all".
        bool sawOurTag = false;

        foreach (var raw in lines)
        {
            lineNumber++;
            // The null entry was already counted, so line numbers in issues stay aligned with the
            // file's lines.
            if (raw == null) continue;

            int tagAt = raw.IndexOf(Tag, StringComparison.Ordinal);
            if (tagAt < 0) continue;

            // Keeps everything after the tag and drops trailing whitespace such as a stray
            // carriage return; "[12:00] CB|v2|side|attacker|soldiers|500|max|600 " becomes
            // "v2|side|attacker|soldiers|500|max|600".
            var body = raw[(tagAt + Tag.Length)..].TrimEnd();
            int sep = body.IndexOf('|');
            // Skips bodies with no '|' at all, or with an empty version before the first '|'.
            if (sep <= 0) continue;

            var version = body[..sep];
            // Unknown versions are recorded and dropped here, begin and end markers included, so a
            // dump of an unknown schema never opens a block.
            if (Array.IndexOf(KnownSchemaVersions, version) < 0)
            {
                unknownSchemas.Add(version);
                continue;
            }

            sawOurTag = true;
            var rest = body[(sep + 1)..];
            // rest is the text after the version, for example "begin", "end" or
            // "side|attacker|soldiers|500|max|600".
            if (rest == "begin")
            {
                // A second begin replaces the open list: the unterminated dump's records are
                // dropped and only the new fence is collected.
                if (current != null)
                    fileIssues.Add(new Issue(IssueSeverity.Info, lineNumber, "a previous dump had no end marker; discarding it"));
                current = new List<Record>();
                // The block's version comes from its begin marker; records inside it need only
                // carry some known version and are not checked against this one.
                currentVersion = version;
                continue;
            }
            if (rest == "end")
            {
                if (current == null)
                {
                    fileIssues.Add(new Issue(IssueSeverity.Info, lineNumber, "end marker with no begin; ignoring"));
                    continue;
                }
                // Blocks enter the list only here, so every stored block had both a begin and an
                // end marker.
                blocks.Add(new Block(currentVersion, current));
                current = null;
                continue;
            }

            if (current == null)
            {
                // Hook records outside a dump are expected and are not counted as orphans.
                if (rest != "hook") orphanRecords++;
                continue;
            }
            // The record keeps its file line number so ParseBlock can report errors against the
            // log line.
            current.Add(new Record(lineNumber, rest));
        }

        // Orphans are summarised in a single Info issue instead of one issue per line.
        if (orphanRecords > 0)
            fileIssues.Add(new Issue(IssueSeverity.Info, 0, $"ignored {orphanRecords} record(s) outside any dump block"));
        // A fence still open at the end of input is dropped; its records never reach a block.
        if (current != null)
            fileIssues.Add(new Issue(IssueSeverity.Info, 0, "the last dump in the log is unfinished; ignoring it"));
        // With no complete block the file-level Error explains why: unknown schemas take priority,
        // otherwise the message depends on whether any known-version record was seen.
        if (blocks.Count == 0)
        {
            if (unknownSchemas.Count > 0)
            {
                var found = string.Join(", ", unknownSchemas.OrderBy(v => v, StringComparer.Ordinal));
                fileIssues.Add(new Issue(IssueSeverity.Error, 0,
                    $"the log holds schema {found} but this parser reads {string.Join(" and ", KnownSchemaVersions)} — the mod and the orchestrator are out of step"));
            }
            else
            {
                fileIssues.Add(new Issue(IssueSeverity.Error, 0,
                    sawOurTag
                        ? "no complete CB|…|begin…end block in the log"
                        : "no JalleDex records in the log — is CK3 running with -debug_mode and the mod enabled?"));
            }
            return new DumpScan(new List<ParseResult>(), fileIssues);
        }
        // When at least one block parsed, unknown schemas are demoted to a single Info issue.
        if (unknownSchemas.Count > 0)
        {
            var names = string.Join(", ", unknownSchemas.OrderBy(v => v, StringComparer.Ordinal));
            fileIssues.Add(new Issue(IssueSeverity.Info, 0, $"ignored records of schema {names}"));
        }

        // One ParseResult per block, in block order, oldest first.
        var results = new List<ParseResult>(blocks.Count);
        foreach (var block in blocks)
        {
            var issues = new List<Issue>();
            // ParseBlock returns null at the first Error, and Validate runs only on a built
            // battle, so a failed block yields a result with a null battle and its error issues.
            var battle = ParseBlock(block.Version, block.Records, issues);
            if (battle != null) Validate(battle, issues);
            results.Add(new ParseResult(battle, issues));
        }
        return new DumpScan(results, fileIssues);
    }

    /// <summary>
    /// Open with FileShare.ReadWrite | FileShare.Delete: CK3 keeps the log open for writing, and a share-mode that refuses
    /// writers fails exactly when a dump is written.
    /// </summary>
    public static List<string> ReadSharedLines(string path)
    {
        var lines = new List<string>();
        // FileShare.Read | FileShare.Write is the same as FileShare.ReadWrite; FileShare.Delete
        // also lets the writer delete or rename the file while it is open here.
        using (var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        using (var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false), detectEncodingFromByteOrderMarks: true))
        {
            string? line;
            while ((line = reader.ReadLine()) != null) lines.Add(line);
        }
        return lines;
    }

    // --- record grammar ------------------------------------------------

    private static Ck3Battle? ParseBlock(string version, List<Record> records, List<Issue> issues)
    {
        // Sides are kept in the order they appear; side, realm and army are the current insertion
        // points, and each nested record attaches to the most recent parent of its kind.
        var sides = new List<SideBuilder>();
        SideBuilder? side = null;
        RealmBuilder? realm = null;
        ArmyBuilder? army = null;
        // True between knights|begin and knights|end of the current side.
        bool inKnights = false;

        // Player data is block-wide rather than tied to a side, and stays null when no player
        // record appears, as in v1 dumps.
        SideRole? playerSide = null;
        string? playerName = null;

        foreach (var record in records)
        {
            int line = record.LineNumber;
            var body = record.Body;
            // TagOf takes the text before the first '|', e.g. "side" from
            // "side|attacker|soldiers|500|max|600", or the whole body if there is no '|'.
            var tag = TagOf(body);

            switch (tag)
            {
                case "side":
                    if (!TryParseSide(body, out var role, out var soldiers, out var armySize, out var problem))
                        return Fail(issues, line, problem);
                    // A block may hold at most one attacker and one defender side.
                    if (sides.Any(s => s.Role == role))
                        return Fail(issues, line, $"a second {role} side — a CK3 combat has exactly one of each");
                    side = new SideBuilder(role, soldiers, armySize);
                    sides.Add(side);
                    // A new side clears realm, army and the knights fence, so later records cannot
                    // attach to the previous side's objects.
                    realm = null;
                    army = null;
                    inKnights = false;
                    break;

                case "commander":
                case "knight":
                    if (side == null) return Fail(issues, line, $"'{tag}' before any side");
                    // Commanders are accepted inside or outside the knights fence; knights only
                    // inside it.
                    if (tag == "knight" && !inKnights) return Fail(issues, line, "a knight outside the knights block");
                    if (!TryParseCharacter(body, tag, out var character, out problem))
                        return Fail(issues, line, problem);
                    (tag == "knight" ? side.Knights : side.Commanders).Add(character);
                    break;

                case "knights":
                    if (side == null) return Fail(issues, line, "'knights' before any side");
                    // For "knights|begin" this yields "begin"; a repeated begin is accepted and
                    // just keeps the fence open.
                    var fence = Remainder(body, tag);
                    if (fence == "begin") inKnights = true;
                    else if (fence == "end")
                    {
                        if (!inKnights) return Fail(issues, line, "knights|end without knights|begin");
                        inKnights = false;
                    }
                    else return Fail(issues, line, $"expected knights|begin or knights|end, got '{body}'");
                    break;

                case "realm":
                    if (side == null) return Fail(issues, line, "'realm' before any side");
                    if (!TryParseRealm(body, out var ruler, out var culture, out var faith, out problem))
                        return Fail(issues, line, problem);
                    realm = new RealmBuilder(ruler, culture, faith);
                    side.Realms.Add(realm);
                    // Clearing army means maa records must follow an army record of this realm.
                    army = null;
                    break;

                case "player":
                    // Player records are accepted anywhere in the block, even before the first
                    // side.
                    if (!TryParsePlayer(body, ref playerSide, ref playerName, out problem))
                        return Fail(issues, line, problem);
                    break;

                case "heritage":
                    if (realm == null) return Fail(issues, line, "'heritage' before any realm");
                    var heritage = Remainder(body, tag);
                    if (heritage.Length == 0) return Fail(issues, line, $"empty heritage record '{body}'");
                    // A later heritage record for the same realm overwrites the earlier one.
                    realm.HeritageKey = heritage;
                    break;

                case "realmkey":
                    if (realm == null) return Fail(issues, line, "'realmkey' before any realm");
                    var keys = Remainder(body, tag);
                    // Both keys are searched in the same remainder; a missing key is only an Info
                    // issue and leaves that property null.
                    realm.CultureId = Capture(CultureIdPattern, keys);
                    realm.FaithKey = Capture(FaithKeyPattern, keys);
                    if (realm.CultureId == null) issues.Add(new Issue(IssueSeverity.Info, line, $"no culture id in '{keys}'"));
                    if (realm.FaithKey == null) issues.Add(new Issue(IssueSeverity.Info, line, $"no faith key in '{keys}'"));
                    break;

                case "army":
                    if (realm == null) return Fail(issues, line, "'army' before any realm");
                    if (!TryParseArmy(body, out int armySizeDeclared, out int regimentsDeclared, out problem))
                        return Fail(issues, line, problem);
                    army = new ArmyBuilder(armySizeDeclared, regimentsDeclared);
                    realm.Armies.Add(army);
                    break;

                case "maa":
                    if (army == null) return Fail(issues, line, "'maa' before any army");
                    if (!TryParseRegiment(body, out var regiment, out problem))
                        return Fail(issues, line, problem);
                    army.Regiments.Add(regiment);
                    break;

                default:
                    return Fail(issues, line, $"unrecognised record '{tag}' in a {version} dump");
            }
        }

        // inKnights can only be true after at least one record, so records[^1] exists; the error
        // is reported on the block's last record.
        if (inKnights)
            return Fail(issues, records[^1].LineNumber, "the knights block never closed");

        var attacker = sides.FirstOrDefault(s => s.Role == SideRole.Attacker);
        var defender = sides.FirstOrDefault(s => s.Role == SideRole.Defender);
        if (attacker == null || defender == null)
        {
            // When both sides are missing, only Attacker is named.
            var missing = attacker == null ? SideRole.Attacker : SideRole.Defender;
            return Fail(issues, 0, $"the dump has no {missing} side");
        }

        // A v1 dump still builds a battle; the Info issue only flags what it cannot carry.
        if (version == "v1")
            issues.Add(new Issue(IssueSeverity.Info, 0,
                "a v1 dump: it does not say which side the player is on, which character they are, or any realm's heritage"));

        return new Ck3Battle(
            version,
            attacker.Build(),
            defender.Build(),
            playerSide,
            playerName,
            null);
    }

    private static void Validate(Ck3Battle battle, List<Issue> issues)
    {
        foreach (var side in battle.Sides)
        {
            var label = side.Role.ToString().ToLowerInvariant();
            if (side.WalkedArmySize != side.ArmySize)
                issues.Add(new Issue(IssueSeverity.Warning, 0,
                    $"{label}: armies add up to {side.WalkedArmySize} but CK3 reports {side.ArmySize} in its armies — the walk missed an army"));
            if (side.Soldiers <= 0)
                issues.Add(new Issue(IssueSeverity.Warning, 0, $"{label}: no soldiers"));
            if (!side.Armies.Any())
                issues.Add(new Issue(IssueSeverity.Warning, 0, $"{label}: no armies to field"));

            // Army numbers in messages are 1-based across the side's Armies, in enumeration order.
            int armyNumber = 0;
            foreach (var army in side.Armies)
            {
                armyNumber++;
                if (army.Regiments.Count != army.DeclaredRegimentCount)
                    issues.Add(new Issue(IssueSeverity.Warning, 0,
                        $"{label} army {armyNumber}: declares {army.DeclaredRegimentCount} men-at-arms regiment(s) but {army.Regiments.Count} were logged"));
                if (army.Levies < 0)
                    issues.Add(new Issue(IssueSeverity.Warning, 0,
                        $"{label} army {armyNumber}: {army.MenAtArms} men-at-arms in an army of {army.Size}"));
                foreach (var regiment in army.Regiments)
                {
                    // An unmapped type with zero current troops is not reported.
                    if (regiment.BaseType == Ck3UnitBaseType.Unknown && regiment.Current > 0)
                        issues.Add(new Issue(IssueSeverity.Warning, 0,
                            $"{label} army {armyNumber}: {regiment.Current} troops of type '{regiment.RawBaseType}', which cannot be mapped"));
                    if (regiment.Current > regiment.Max)
                        issues.Add(new Issue(IssueSeverity.Info, 0,
                            $"{label} army {armyNumber}: a {regiment.RawBaseType} regiment is over strength ({regiment.Current}/{regiment.Max})"));
                }
            }
        }
    }

    /// <summary>
    /// Always returns null, so callers write "return Fail(...)" to record the error and abandon the
    /// block at its first problem.
    /// </summary>
    private static Ck3Battle? Fail(List<Issue> issues, int line, string message)
    {
        issues.Add(new Issue(IssueSeverity.Error, line, message));
        return null;
    }

    // --- fields --------------------------------------------------------

    private static bool TryParseSide(string body, out SideRole role, out int soldiers, out int armySize, out string problem)
    {
        // Defaults so the out parameters are assigned even on failure.
        role = SideRole.Attacker;
        soldiers = 0;
        armySize = 0;
        var fields = body.Split('|');
        // Expects exactly six fields with the literals at positions 2 and 4:
        // "side|attacker|soldiers|500|max|600" gives the attacker role, soldiers 500 and armySize
        // 600.
        if (fields.Length != 6 || fields[2] != "soldiers" || fields[4] != "max")
        {
            problem = $"malformed side record '{body}'";
            return false;
        }
        if (fields[1] == "attacker") role = SideRole.Attacker;
        else if (fields[1] == "defender") role = SideRole.Defender;
        else { problem = $"unknown side '{fields[1]}'"; return false; }
        if (!TryParseCount(fields[3], out soldiers) || !TryParseCount(fields[5], out armySize))
        {
            problem = $"side record has a non-numeric count: '{body}'";
            return false;
        }
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// For "commander|Ulf|prowess|12" the remainder is "Ulf|prowess|12"; splitting at the last
    /// "|prowess|" gives name "Ulf" and prowess 12, and a name that itself contains "|prowess|" is
    /// kept whole. split &lt;= 0 rejects a missing marker or an empty name.
    /// </summary>
    private static bool TryParseCharacter(string body, string tag, out Ck3Character character, out string problem)
    {
        character = new Ck3Character(string.Empty, 0);
        var rest = Remainder(body, tag);
        int split = rest.LastIndexOf("|prowess|", StringComparison.Ordinal);
        if (split <= 0) { problem = $"malformed {tag} record '{body}'"; return false; }
        var name = rest[..split];
        var prowess = rest[(split + "|prowess|".Length)..];
        if (!TryParseCount(prowess, out var value))
        {
            problem = $"{tag} '{name}' has a non-numeric prowess in '{body}'";
            return false;
        }
        character = new Ck3Character(name, value);
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// The ref parameters let each player record update only the field it names and keep the other
    /// from earlier records: "player|side|defender" followed by "player|character|Ulf" sets both,
    /// later records overwrite earlier ones, and "unknown" resets the side to null.
    /// </summary>
    private static bool TryParsePlayer(string body, ref SideRole? role, ref string? name, out string problem)
    {
        var rest = Remainder(body, "player");
        if (rest.StartsWith("side|", StringComparison.Ordinal))
        {
            var value = rest["side|".Length..];
            switch (value)
            {
                case "attacker": role = SideRole.Attacker; break;
                case "defender": role = SideRole.Defender; break;
                case "unknown": role = null; break;
                default: problem = $"unknown player side in '{body}'"; return false;
            }
            problem = string.Empty;
            return true;
        }
        if (rest.StartsWith("character|", StringComparison.Ordinal))
        {
            var value = rest["character|".Length..];
            if (value.Length == 0)
            {
                problem = "the player record has an empty character name — the emitter's interpolation failed";
                return false;
            }
            name = value;
            problem = string.Empty;
            return true;
        }
        problem = $"malformed player record '{body}'";
        return false;
    }

    /// <summary>
    /// Parses from the right: "realm|Ulf|culture|norse|faith|asatru" gives faith "asatru", then
    /// culture "norse" from the part before it, then ruler "Ulf", so a ruler name containing '|'
    /// survives. cultureAt &lt;= 0 rejects a missing marker or an empty ruler.
    /// </summary>
    private static bool TryParseRealm(string body, out string ruler, out string culture, out string faith, out string problem)
    {
        ruler = culture = faith = string.Empty;
        var rest = Remainder(body, "realm");
        int facet = rest.LastIndexOf("|faith|", StringComparison.Ordinal);
        if (facet <= 0) { problem = $"malformed realm record '{body}'"; return false; }
        faith = rest[(facet + "|faith|".Length)..];
        var before = rest[..facet];
        int cultureAt = before.LastIndexOf("|culture|", StringComparison.Ordinal);
        if (cultureAt <= 0) { problem = $"malformed realm record '{body}'"; return false; }
        culture = before[(cultureAt + "|culture|".Length)..];
        ruler = before[..cultureAt];
        if (ruler.Length == 0 || culture.Length == 0 || faith.Length == 0)
        {
            problem = $"realm record has an empty field: '{body}'";
            return false;
        }
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Expects exactly five fields: "army|size|1200|maa_regiments|3" gives size 1200 and 3 declared
    /// regiments.
    /// </summary>
    private static bool TryParseArmy(string body, out int size, out int declaredRegiments, out string problem)
    {
        size = 0;
        declaredRegiments = 0;
        var fields = body.Split('|');
        if (fields.Length != 5 || fields[1] != "size" || fields[3] != "maa_regiments")
        {
            problem = $"malformed army record '{body}'";
            return false;
        }
        if (!TryParseCount(fields[2], out size) || !TryParseCount(fields[4], out declaredRegiments))
        {
            problem = $"army record has a non-numeric count: '{body}'";
            return false;
        }
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Expects "maa|heavy_infantry|current|80|max|100"; the raw type key is kept for messages next
    /// to its mapped base type.
    /// </summary>
    private static bool TryParseRegiment(string body, out Ck3Regiment regiment, out string problem)
    {
        regiment = new Ck3Regiment(string.Empty, Ck3UnitBaseType.Unknown, 0, 0);
        var fields = body.Split('|');
        if (fields.Length != 6 || fields[2] != "current" || fields[4] != "max")
        {
            problem = $"malformed men-at-arms record '{body}'";
            return false;
        }
        if (!TryParseCount(fields[3], out var current) || !TryParseCount(fields[5], out var max))
        {
            problem = $"men-at-arms record has a non-numeric count: '{body}'";
            return false;
        }
        regiment = new Ck3Regiment(fields[1], ParseBaseType(fields[1]), current, max);
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Public entry to the same mapping the maa records use.
    /// </summary>
    public static Ck3UnitBaseType ParseBaseType(string raw) => Ck3UnitBaseTypes.Parse(raw);

    /// <summary>Whole number, tolerating the odd "120.0"; negative values are refused.</summary>
    private static bool TryParseCount(string text, out int value)
    {
        value = 0;
        var cleaned = text.Trim();
        // NumberStyles.Float with the invariant culture accepts surrounding whitespace, a sign, a
        // decimal point and an exponent, but not thousands separators; "120.0" and "1.2e2" both
        // give 120.
        if (!decimal.TryParse(cleaned, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal dec))
            return false;
        // "-0" passes this check and yields 0.
        if (dec < 0) return false;
        // Rounds half away from zero: "2.5" gives 3 and "2.4" gives 2.
        value = (int)System.Math.Round(dec, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Without a '|' the whole body is the tag, which the switch in ParseBlock then handles on its
    /// own.
    /// </summary>
    private static string TagOf(string body)
    {
        int cut = body.IndexOf('|');
        return cut < 0 ? body : body[..cut];
    }

    /// <summary>
    /// Skips the tag and the one separator after it; a body no longer than the tag yields an empty
    /// string.
    /// </summary>
    private static string Remainder(string body, string tag) =>
        body.Length <= tag.Length ? string.Empty : body[(tag.Length + 1)..];

    /// <summary>
    /// Captures up to the first whitespace or '|', so "TOOLTIP:CULTURE,norse rest" gives "norse";
    /// only the first match is used.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CultureIdPattern =
        new("TOOLTIP:CULTURE,([^\\s|]+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex FaithKeyPattern =
        new("TOOLTIP:FAITH,([^\\s|]+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Null when the pattern does not match, which ParseBlock reports as an Info issue.
    /// </summary>
    private static string? Capture(System.Text.RegularExpressions.Regex pattern, string text)
    {
        var m = pattern.Match(text);
        return m.Success ? m.Groups[1].Value : null;
    }

    // --- builders ------------------------------------------------------

    private readonly struct Block
    {
        /// <summary>
        /// Pairs a dump's records with the version taken from its begin marker.
        /// </summary>
        public Block(string version, List<Record> records) { Version = version; Records = records; }
        public string Version { get; }
        public List<Record> Records { get; }
    }

    /// <summary>
    /// A record's log line number and its body after the version, e.g.
    /// "side|attacker|soldiers|500|max|600".
    /// </summary>
    private readonly struct Record
    {
        public Record(int lineNumber, string body) { LineNumber = lineNumber; Body = body; }
        public int LineNumber { get; }
        public string Body { get; }
    }

    /// <summary>
    /// Mutable accumulator that ParseBlock fills while the side is current; Build converts its
    /// realms through RealmBuilder.Build.
    /// </summary>
    private sealed class SideBuilder
    {
        public SideBuilder(SideRole role, int soldiers, int armySize) { Role = role; Soldiers = soldiers; ArmySize = armySize; }
        public SideRole Role { get; }
        public int Soldiers { get; }
        public int ArmySize { get; }
        public List<Ck3Character> Commanders { get; } = new();
        public List<Ck3Character> Knights { get; } = new();
        public List<RealmBuilder> Realms { get; } = new();

        public Ck3Side Build() => new(
            Role, Soldiers, ArmySize, Commanders, Knights,
            Realms.Select(r => r.Build()).ToList());
    }

    /// <summary>
    /// CultureId, FaithKey and HeritageKey are settable because later records supply them, and they
    /// stay null if those records never arrive.
    /// </summary>
    private sealed class RealmBuilder
    {
        public RealmBuilder(string rulerName, string cultureName, string faithName) { RulerName = rulerName; CultureName = cultureName; FaithName = faithName; }
        public string RulerName { get; }
        public string CultureName { get; }
        public string FaithName { get; }
        public string? CultureId { get; set; }
        public string? FaithKey { get; set; }
        public string? HeritageKey { get; set; }
        public List<ArmyBuilder> Armies { get; } = new();

        public Ck3Realm Build() => new(
            RulerName, CultureName, CultureId, FaithName, FaithKey, HeritageKey,
            Armies.Select(a => a.Build()).ToList());
    }

    /// <summary>
    /// Holds the declared size and regiment count from the army record, plus the maa regiments
    /// logged under it, for Validate to compare.
    /// </summary>
    private sealed class ArmyBuilder
    {
        public ArmyBuilder(int size, int declaredRegimentCount) { Size = size; DeclaredRegimentCount = declaredRegimentCount; }
        public int Size { get; }
        public int DeclaredRegimentCount { get; }
        public List<Ck3Regiment> Regiments { get; } = new();

        public Ck3Army Build() => new(Size, DeclaredRegimentCount, Regiments);
    }
}
