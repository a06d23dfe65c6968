/*
 * Reads and changes the language stored in the settings files of Crusader Kings III and
 * Bannerlord, found under a documents folder. Each file is loaded as raw bytes, decoded according
 * to its byte order mark, and given to a game-specific finder. The finder returns exactly one
 * recognised language value with its character span, or null when the file is unrecognised,
 * ambiguous or unreadable. To change the language, Set holds a static lock, checks repeatedly that
 * the game is closed, and splices the new value into the original bytes. It writes a temporary
 * file, confirms the file on disk is unchanged, and swaps the new file in with File.Replace,
 * keeping a backup.
 */
#nullable disable
#pragma warning disable CS1591, CS8073
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using JalleDex.Core.Localization;

namespace JalleDex.Orchestration;

public static class GameLanguageSettings
{
    /// <summary>
    /// Built from the shared language list, plus four entries that pass null as the third argument,
    /// so Ck3Languages below leaves them out.
    /// </summary>
    private static readonly LanguageChoice[] Languages = [
        ..JalleDexLanguages.All.Select(language => new LanguageChoice(
            language.Id,
            language.NativeName,
            language.Id,
            language.BannerlordId)),
        new("brazilian_portuguese", "Português (BR)", null, "Português (BR)"),
        new("trad_chinese", "繁體中文", null, "繁體中文"),
        new("italian", "Italiano", null, "Italiano"),
        new("turkish", "Türkçe", null, "Türkçe")];

    public static IReadOnlyList<LanguageChoice> Ck3Languages { get; } = Array.AsReadOnly(Languages.Where(language => language.Ck3Id is not null).ToArray());
    /// <summary>
    /// Each Id is replaced by BannerlordId, so SetBannerlord and FindBannerlord compare against the
    /// names Bannerlord writes in its file.
    /// </summary>
    public static IReadOnlyList<LanguageChoice> BannerlordLanguages { get; } = Array.AsReadOnly(Languages.Select(language => language with { Id = language.BannerlordId }).ToArray());

    public static string Ck3Path(string documents)
        => Path.Combine(documents, "Paradox Interactive", "Crusader Kings III", "pdx_settings.txt");
    public static string BannerlordPath(string documents)
        => Path.Combine(documents, "Mount and Blade II Bannerlord", "Configs", "BannerlordConfig.txt");

    public static string ReadCk3(string path) => Read(path, FindCk3);
    public static string ReadBannerlord(string path) => Read(path, FindBannerlord);
    /// <summary>
    /// CK3 stores the language as "l_" plus the id. The written value carries that prefix, while
    /// the support check and FindCk3 compare the bare id.
    /// </summary>
    public static LanguageChangeResult SetCk3(string path, string id, Func<bool> isRunning)
        => Set(path, id, isRunning, Ck3Languages, FindCk3, "Crusader Kings III", "l_" + id);
    public static LanguageChangeResult SetBannerlord(string path, string id, Func<bool> isRunning)
        => Set(path, id, isRunning, BannerlordLanguages, FindBannerlord, "Bannerlord", id);

    private static string Read(string path, Func<string, Setting> find)
    {
        // FileProblem includes ArgumentException, the base of DecoderFallbackException, so a file
        // that fails strict decoding also reads as null.
        try { return find(Document.Load(path).Text)?.Id; }
        catch (Exception ex) when (FileProblem(ex)) { return null; }
    }

    private static LanguageChangeResult Set(
        string path, string id, Func<bool> isRunning, IReadOnlyList<LanguageChoice> choices,
        Func<string, Setting> find, string game, string value)
    {
        if (!choices.Any(choice => choice.Id == id))
            return new(false, false, "That language is not supported by " + game + ".", LanguageChangeProblem.Unsupported);
        // A missing process check is refused rather than assumed to mean the game is closed.
        if (isRunning is null)
            return new(false, false, "Could not check whether " + game + " is closed.", LanguageChangeProblem.ProcessCheck);

        // The static lock keeps two Set calls in this process from interleaving their load,
        // compare and replace steps.
        lock (EditLock)
        {
            string temporary = null;
            try
            {
                // The game is checked again after the temporary write and just before
                // File.Replace, so a start at any stage stops the save.
                if (isRunning()) return Running(game);
                Document document = Document.Load(path);
                var setting = find(document.Text);
                if (setting is null)
                    return new(false, false, game + "'s language setting is missing, unsupported or ambiguous. Set its language in the game once, then try again.", LanguageChangeProblem.InvalidSettings);
                // An equal id ends the call before any file is created.
                if (setting.Id == id) return new(true, false, game + " already uses that language.", LanguageChangeProblem.None);
                var bytes = document.Replace(setting, value);
                // The random suffix together with FileMode.CreateNew makes the write fail rather
                // than overwrite an existing file of the same name.
                temporary = path + "." + Guid.NewGuid().ToString("N") + ".jalledex-language.tmp";
                using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes);
                    // Flush(true) asks the operating system to put the bytes on disk before the
                    // file is swapped in.
                    output.Flush(true);
                }
                if (isRunning()) return Running(game);
                using FileStream current = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                using MemoryStream copy = new();
                current.CopyTo(copy);
                // Bytes read now are compared with those loaded earlier. Any edit in between
                // aborts, and the finally block deletes the temporary file.
                if (!document.Bytes.AsSpan().SequenceEqual(copy.ToArray()))
                    return new(false, false, game + "'s settings changed while saving. Try again.", LanguageChangeProblem.ConcurrentChange);
                if (isRunning()) return Running(game);
                File.Replace(temporary, path, path + ".jalledex-language.bak");
                // Clearing the name stops the finally block from deleting the file that now sits
                // at path.
                temporary = null;
                return new(true, true, game + "'s language was saved. It takes effect when the game next starts.", LanguageChangeProblem.None);
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                // Win32Exception and InvalidOperationException from anywhere in the block are
                // reported as a failed running check.
                return new(false, false, "Could not check whether " + game + " is closed. Try again.", LanguageChangeProblem.ProcessCheck);
            }
            catch (Exception ex) when (FileProblem(ex))
            {
                return new(false, false, "Could not save " + game + "'s language. Check that its settings file exists and can be changed.", LanguageChangeProblem.SaveFailed);
            }
            finally
            {
                // Deletion errors are swallowed so they cannot replace the result already being
                // returned.
                if (temporary is not null)
                    try { File.Delete(temporary); } catch (Exception ex) when (FileProblem(ex)) { }
            }
        }
    }

    private static LanguageChangeResult Running(string game)
        => new(false, false, "Close " + game + " before changing its language.", LanguageChangeProblem.Running);
    private static bool FileProblem(Exception ex)
        => ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or
            SecurityException;

    /// <summary>
    /// Start and Length are character positions in the decoded Text, not byte offsets.
    /// </summary>
    private sealed record Setting(string Id, int Start, int Length);

    private sealed record Document(byte[] Bytes, Encoding Encoding, int PreambleLength, string Text)
    {
        public static Document Load(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // With no byte order mark, the file is read as strict UTF-8, and invalid bytes throw
            // during decoding.
            Encoding encoding = new UTF8Encoding(false, true);
            var skip = 0;
            // The UTF-32 little-endian mark is tested before the UTF-16 one because both begin
            // with 255, 254.
            if (bytes.AsSpan().StartsWith(new byte[] { 255, 254, 0, 0 })) { encoding = new UTF32Encoding(false, false, true); skip = 4; }
            else if (bytes.AsSpan().StartsWith(new byte[] { 0, 0, 254, 255 })) { encoding = new UTF32Encoding(true, false, true); skip = 4; }
            else if (bytes.AsSpan().StartsWith(new byte[] { 239, 187, 191 })) skip = 3;
            else if (bytes.AsSpan().StartsWith(new byte[] { 255, 254 })) { encoding = new UnicodeEncoding(false, false, true); skip = 2; }
            else if (bytes.AsSpan().StartsWith(new byte[] { 254, 255 })) { encoding = new UnicodeEncoding(true, false, true); skip = 2; }
            return new(bytes, encoding, skip, encoding.GetString(bytes, skip, bytes.Length - skip));
        }

        public byte[] Replace(Setting setting, string value)
        {
            // Character offsets become byte offsets by encoding the text before the span. For
            // "Language = english" in UTF-8 with a mark and Start 11, oldStart is 3 + 11 = 14 and
            // oldEnd is 21. Replacing with "german" gives 14 + 6 + 21 - 21 = 20 bytes.
            var oldStart = PreambleLength + Encoding.GetByteCount(Text.AsSpan(0, setting.Start));
            var oldEnd = oldStart + Encoding.GetByteCount(Text.AsSpan(setting.Start, setting.Length));
            var replacement = Encoding.GetBytes(value);
            var result = new byte[oldStart + replacement.Length + Bytes.Length - oldEnd];
            Bytes.AsSpan(0, oldStart).CopyTo(result);
            replacement.CopyTo(result, oldStart);
            Bytes.AsSpan(oldEnd).CopyTo(result.AsSpan(oldStart + replacement.Length));
            return result;
        }
    }

    private sealed record Token(string Value, int Start, int Length, bool Quoted = false);

    /// <summary>
    /// Every line that is not blank or a comment must have this key = value shape, or the whole
    /// file is rejected.
    /// </summary>
    private static readonly Regex ConfigLine = new(@"^[ \t]*[A-Za-z_][A-Za-z0-9_]*[ \t]*=[^\r\n]*$", RegexOptions.CultureInvariant);
    private static readonly Regex LanguageLine = new(@"^[ \t]*Language[ \t]*=[ \t]*(?<value>[^\r\n]*)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static Setting FindBannerlord(string text)
    {
        // A NUL character suggests the file was decoded with the wrong width, so such text is
        // treated as unrecognised.
        if (text.Contains('\0')) return null;
        Setting result = null;
        foreach (Match line in Regex.Matches(text, @"[^\r\n]+"))
        {
            var trimmed = line.Value.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.StartsWith(';')) continue;
            if (!ConfigLine.IsMatch(line.Value)) return null;
            var setting = LanguageLine.Match(line.Value);
            if (!setting.Success) continue;
            var value = setting.Groups["value"];
            var id = value.Value.Trim(' ', '\t');
            // A second Language line, or an unknown value, makes the setting ambiguous and returns
            // null.
            if (result is not null || !BannerlordLanguages.Any(choice => choice.Id == id)) return null;
            // The span skips any leading blanks in the group. For a line at index 40 reading
            // "Language = English ", the group starts at 11, so Start is 51 and Length is 7 after
            // the trailing space is trimmed.
            result = new(id, line.Index + value.Index + value.Value.Length - value.Value.TrimStart(' ', '\t').Length, id.Length);
        }
        return result;
    }

    private static Setting FindCk3(string text)
    {
        if (text.Contains('\0')) return null;
        var tokens = Tokens(text);
        if (tokens is null) return null;
        var position = 0;
        var languages = 0;
        var values = 0;
        Setting result = null;
        // Parses key = value pairs recursively through shared position and counters. A block
        // parameter of true means the call was entered after "{".
        bool Entries(bool block, bool inLanguage, int depth)
        {
            if (depth > 64) return false;
            while (position < tokens.Count)
            {
                var key = tokens[position++];
                // "}" ends a nested call successfully but fails at top level, where it has no
                // opening brace.
                if (!key.Quoted && key.Value == "}") return block;
                if (Symbol(key) || position >= tokens.Count || tokens[position].Quoted || tokens[position++].Value != "=" || position >= tokens.Count)
                    return false;
                var value = tokens[position++];
                var languageKey = key.Value == "language";
                if (languageKey) languages++;
                if (!value.Quoted && value.Value == "{")
                {
                    // A block is not allowed inside a language block, which keeps the accepted
                    // shape flat.
                    if (inLanguage || !Entries(true, languageKey, depth + 1)) return false;
                }
                else
                {
                    // A language key must introduce a block, so a plain language = x is rejected.
                    if (Symbol(value) || languageKey) return false;
                    if (inLanguage && key.Value == "value")
                    {
                        values++;
                        // Only value keys directly inside a language block are counted, and each
                        // must be a quoted "l_" id known to Ck3Languages.
                        if (!value.Quoted || !value.Value.StartsWith("l_", StringComparison.Ordinal)) return false;
                        var id = value.Value[2..];
                        if (!Ck3Languages.Any(choice => choice.Id == id)) return false;
                        result = new(id, value.Start, value.Length);
                    }
                }
            }
            // Running out of tokens succeeds only at top level, because an open block was never
            // closed.
            return !block;
        }
        // The file counts only if it parsed fully and held exactly one language key with exactly
        // one value inside it.
        return Entries(false, false, 0) && languages == 1 && values == 1 ? result : null;
    }

    private static bool Symbol(Token token) => !token.Quoted && token.Value is "{" or "}" or "=";
    /// <summary>
    /// Returns null for an unterminated quote or a control character in a bare word. A # outside
    /// quotes starts a comment that runs to the end of the line.
    /// </summary>
    private static List<Token> Tokens(string text)
    {
        List<Token> result = [];
        var position = 0;
        while (position < text.Length)
        {
            var c = text[position];
            if (char.IsWhiteSpace(c)) { position++; continue; }
            if (c == '#') { while (position < text.Length && text[position] is not ('\r' or '\n')) position++; continue; }
            if (c is '{' or '}' or '=') { result.Add(new(c.ToString(), position++, 1)); continue; }
            if (c == '"')
            {
                var start = ++position;
                // A backslash skips the next character, so an escaped quote does not end the
                // string.
                while (position < text.Length && text[position] != '"') { if (text[position] == '\\') position++; position++; }
                if (position >= text.Length) return null;
                // Start points just past the opening quote, so a Setting covers only the inner
                // text and the replacement keeps the quotes.
                result.Add(new(text[start..position], start, position - start, true));
                position++;
                continue;
            }
            var tokenStart = position;
            while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] is not ('{' or '}' or '=' or '#' or '"'))
            {
                if (char.IsControl(text[position])) return null;
                position++;
            }
            if (tokenStart == position) return null;
            result.Add(new(text[tokenStart..position], tokenStart, position - tokenStart));
        }
        return result;
    }

    /// <summary>
    /// Declared last but initialised before any method runs, since static fields initialise when
    /// the class is first used.
    /// </summary>
    private static readonly object EditLock = new();
}
