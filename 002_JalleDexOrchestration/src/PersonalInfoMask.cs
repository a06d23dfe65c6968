using System.Text;
using System.Text.RegularExpressions;

namespace JalleDex.Orchestration;

/// <summary>
/// Masks personal data in a file that is about to be handed over. This covers the user's name,
/// including inside a profile folder's path, and the computer's name. It also covers the
/// "Computer: ... User: ..." line of a report, Steam ids and e-mail addresses. Names are matched
/// caselessly in their UTF-8 and native code page spellings. Each match is replaced by a marker
/// rather than removed.
/// </summary>
public sealed class PersonalInfoMask
{
    /// <summary>The replacement for a reading of the user's name.</summary>
    public const string UserMark = "<user>";

    /// <summary>The replacement for the computer's name.</summary>
    public const string ComputerMark = "<pc>";

    /// <summary>The replacement for a Steam id.</summary>
    public const string SteamMark = "<steam id>";

    /// <summary>The replacement for an e-mail address.</summary>
    public const string EmailMark = "<email>";

    /// <summary>
    /// The shortest name worth searching for. Shorter names appear inside countless ordinary
    /// words, so they are looked for only when they hold a non-ASCII letter.
    /// </summary>
    private const int ShortestName = 3;

    /// <summary>
    /// The size of the read buffer. It grows when a single line is longer than it.
    /// </summary>
    private const int ReadSize = 1024 * 1024;

    /// <summary>
    /// Case is ignored without culture rules, so a name matches the same way whatever the machine's
    /// culture.
    /// </summary>
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled
                                                                 | RegexOptions.CultureInvariant;

    /// <summary>
    /// The characters that end a folder name in a path: both slashes, those Windows forbids in
    /// names, brackets, equals, comma, plus, semicolon and line breaks. It is used inside a
    /// character class, which is why the brackets are escaped.
    /// </summary>
    private const string EndOfFolderName = "\\\\/:*?\"<>|\\[\\]=,+;\\r\\n";

    /// <summary>
    /// The lazy gap ends the computer name at the first "User:" with whitespace before it.
    /// Everything after that on the line is taken as the user.
    /// </summary>
    private const string ComputerLine =
        "(?<computerLabel>Computer:[ \\t]*)[^\\r\\n]*?(?<userLabel>[ \\t]+User:[ \\t]*)[^\\r\\n]+";

    /// <summary>
    /// The atomic group stops the local part from backtracking one character at a time when no
    /// domain follows. The domain needs at least one dot.
    /// </summary>
    private const string Email =
        "(?<email>(?>[A-Za-z0-9._%+-]{1,64})@[A-Za-z0-9-]{1,63}(?:\\.[A-Za-z0-9-]{1,63})+)";

    /// <summary>
    /// Seventeen digits starting 7656119 that touch no other digit, so a longer number is left
    /// alone.
    /// </summary>
    private const string SteamId = "(?<steam>(?<![0-9])7656119[0-9]{10}(?![0-9]))";

    private readonly Regex _personal;

    public PersonalInfoMask(IEnumerable<string> userNames, IEnumerable<string> computerNames)
    {
        var user = Spelled(userNames);
        var computer = Spelled(computerNames);

        // At any one position the alternatives are tried in this order. A path under Users is
        // therefore masked as a folder before a bare name inside it can match.
        var alternatives = new List<string>
        {
            UsersFolder(user),
            // A report's "Computer: ... User: ..." line names both, and both are masked together.
            ComputerLine,
            Email,
            SteamId
        };
        // Added before the user names, so a spelling given as both is masked as the computer.
        if (computer is not null) alternatives.Add($"(?<computer>{AsAWord(computer)})");
        if (user is not null) alternatives.Add($"(?<user>{AsAWord(user)})");

        // One pattern masks everything in a single pass, so a marker is never searched again.
        _personal = new Regex(string.Join("|", alternatives), Options);
    }

    private static string UsersFolder(string? users)
    {
        var forTheUser = users is null
            ? string.Empty
            // The known name is tried first. It must end where the folder name ends or at an
            // apostrophe. Failing that, the whole folder name after "Users" is masked.
            : $"(?:{users})(?=[{EndOfFolderName}']|$)|";
        // The slashes before the name are kept in the folder group and written back. With Anna
        // known, "C:\Users\Anna's Files" becomes "C:\Users\<user>'s Files". Otherwise the whole
        // "Anna's Files" is masked.
        return "(?<folder>[\\\\/]Users[\\\\/]+)" +
               $"(?:{forTheUser}" + $"[^{EndOfFolderName}]+)";
    }

    // Unnamed groups bracket each spelling, so the boundary after a name applies to every one of
    // them and not just the last.
    private static string AsAWord(string spellings)
        => $"(?<![A-Za-z0-9])(?:{spellings})(?![A-Za-z0-9])";

    /// <summary>This machine's user name, computer name and domain.</summary>
    public static PersonalInfoMask ForThisMachine() => new(
        userNames: [Environment.UserName, Path.GetFileName(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))],
        computerNames: [Environment.MachineName, Environment.GetEnvironmentVariable("USERDOMAIN")]);

    /// <summary>
    /// Copies the input to the output, masking it on the way, without holding the whole file in
    /// memory. Bytes after the last line break are kept back until their line is complete. The
    /// buffer grows when a single line does not fit in it.
    /// </summary>
    public void Copy(Stream source, Stream into)
    {
        var buffer = new byte[ReadSize];
        var filled = 0;
        int count;
        while ((count = source.Read(buffer, filled, buffer.Length - filled)) > 0)
        {
            filled += count;

            // The number of bytes up to and including the last line break, or 0 when there is
            // none. With 10 bytes and the last '\n' at index 6, 7 bytes are masked and 3 are moved
            // to the front.
            var wholeLines = Array.LastIndexOf(buffer, (byte)'\n', filled - 1) + 1;
            if (wholeLines > 0) // masked a whole line at a time, so a name can neither be missed at the
            {
                WriteMasked(buffer, wholeLines, into); //end of one read nor found twice from two reads worth of bytes
                filled -= wholeLines;
                Buffer.BlockCopy(buffer, wholeLines, buffer, 0, filled);
            }
            else if (filled == buffer.Length)
                Array.Resize(ref buffer, buffer.Length * 2);
        }
        // The last line need not end in a line break, and it is masked all the same.
        if (filled > 0)
            WriteMasked(buffer, filled, into);
    }

    private void WriteMasked(byte[] bytes, int count, Stream into)
    {
        // Latin-1 carries each byte through as one character, so bytes which are not valid text
        // come out unchanged.
        var text = Encoding.Latin1.GetString(bytes, 0, count);
        // The markers are ASCII, so they become the same bytes in any ASCII-compatible file. Every
        // other byte comes back unchanged.
        into.Write(Encoding.Latin1.GetBytes(_personal.Replace(text, Replacement)));
    }

    private static string Replacement(Match match)
    {
        if (match.Groups["folder"].Success)
            return match.Groups["folder"].Value + UserMark;
        if (match.Groups["computerLabel"].Success)
            return match.Groups["computerLabel"].Value + ComputerMark
                   + match.Groups["userLabel"].Value + UserMark;
        if (match.Groups["email"].Success)
            return EmailMark;
        if (match.Groups["steam"].Success)
            return SteamMark;
        // Any other match is a bare computer or user name.
        return match.Groups["computer"].Success ? ComputerMark : UserMark;
    }

    /// <summary>Every spelling of the names, longest first, so that a name is never cut short by a
    /// shorter name of which it contains a part.</summary>
    private static string? Spelled(IEnumerable<string> names)
    {
        // A null name becomes empty and is dropped as not worth looking for. Duplicates are
        // removed regardless of case, since matching ignores case. Escaping makes a dot in a name
        // match only a dot.
        var spellings = names.Select(name => name?.Trim() ?? string.Empty)
            .Where(WorthLookingFor)
            .SelectMany(Spellings)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(spelling => spelling.Length)
            .Select(Regex.Escape)
            .ToList();
        // With null, no name alternative is added, and a Users folder is still masked in whole.
        return spellings.Count == 0 ? null : string.Join("|", spellings);
    }

    /// <summary>A name is worth looking for if it is long enough, or if it holds a non-ASCII
    /// letter.</summary>
    private static bool WorthLookingFor(string name)
        => name.Length >= ShortestName || name.Any(letter => letter > 127);

    /// <summary>The name's UTF-8 bytes and, where the native code page can spell it, its bytes in
    /// that code page. Both are given one character per byte, the way the file is read.</summary>
    private static IEnumerable<string> Spellings(string name)
    {
        // For example, "é" is two bytes in UTF-8, so here it becomes two characters.
        yield return Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(name));
        // For an ASCII name this spelling equals the UTF-8 one and is dropped as a duplicate.
        var ansi = InTheOldCodePage(name);
        if (ansi is not null)
            yield return Encoding.Latin1.GetString(ansi);
    }

    /// <returns>The name's bytes in the system's ANSI code page, or <see langword="null"/> where
    /// that code page cannot spell it.</returns>
    private static byte[]? InTheOldCodePage(string name)
    {
        try
        {
            // Most ANSI code pages can only be obtained once this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var ansi = Encoding.GetEncoding(
                System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage,
                EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
            // Throws where the code page cannot spell the name.
            return ansi.GetBytes(name);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // Then only the UTF-8 spelling is searched for.
            return null;
        }
    }
}
