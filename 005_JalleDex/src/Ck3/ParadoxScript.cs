using System.Text;

namespace JalleDex.Ck3;

/// <summary>
/// A loose value inside a block, with the line it starts on.
/// </summary>
internal sealed record ParadoxScriptBareValue(ParadoxScriptValue Value, int SourceLine) : ParadoxScriptItem(SourceLine);

internal abstract record ParadoxScriptValue;

/// <summary>
/// A quoted or unquoted scalar value.
/// </summary>
internal sealed record ParadoxScriptScalar(string Text) : ParadoxScriptValue;

/// <summary>
/// A nested block value, such as the value in
/// <c>normal_colors = { spring = ... winter = ... }</c>.
/// </summary>
internal sealed record ParadoxScriptBlockValue(ParadoxScriptBlock Block) : ParadoxScriptValue;

/// <summary>
/// A block value introduced by a tag word, such as <c>color = rgb { 61 24 30 }</c>.
/// </summary>
internal sealed record ParadoxScriptTaggedBlock(string Tag, ParadoxScriptBlock Block) : ParadoxScriptValue;

/// <summary>
/// Line is the 1-based line of the token where the problem was found, and the message starts with
/// the same number.
/// </summary>
internal sealed class ParadoxScriptParseException : Exception
{
    public ParadoxScriptParseException(int line, string problem)
        : base($"line {line}: {problem}")
    {
        Line = line;
    }

    public int Line { get; }
}

/// <summary>
/// A parser for the Paradox script format.
/// </summary>
/// <remarks>
/// The format is small: <c>key = value</c> assignments, quoted or unquoted scalars, nested
/// blocks in braces, loose values inside a block, and <c>#</c> comments that run to the end of
/// the line.
/// </remarks>
internal static class ParadoxScriptParser
{
    /// <summary>
    /// Parses one document into its root block.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
    public static ParadoxScriptBlock Parse(string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        return new Parser(new Tokenizer(text)).ParseDocument();
    }

    private enum TokenKind
    {
        End,
        Atom,
        LeftBrace,
        RightBrace,
        Operator,
    }

    private readonly record struct Token(TokenKind Kind, string Text, int Line);

    private sealed class Tokenizer
    {
        private readonly string _text;
        private int _index;
        private int _line = 1;

        public Tokenizer(string text)
        {
            _text = text;
        }

        /// <summary>
        /// Once input is exhausted, every call returns End with the last line, so looking ahead
        /// past the end is harmless.
        /// </summary>
        public Token Next()
        {
            SkipTrivia();
            if (_index >= _text.Length) return new Token(TokenKind.End, string.Empty, _line);

            var line = _line;
            char c = _text[_index];
            switch (c)
            {
                case '{':
                    _index++;
                    return new Token(TokenKind.LeftBrace, "{", line);
                case '}':
                    _index++;
                    return new Token(TokenKind.RightBrace, "}", line);
                case '"':
                    return Quoted();
                case '=' or '<' or '>' or '!' or '?':
                    return Operator();
                default:
                    // '@[' opens a numeric expression, so the braces and the parentheses
                    // inside it never reach the tokenizer as structure.
                    if (c == '@' && _index + 1 < _text.Length && _text[_index + 1] == '[')
                        return BracketExpression();
                    return Atom();
            }
        }

        /// <summary>
        /// The token text keeps "@[" and "]", so the expression passes on verbatim. Brackets are
        /// not nested, so the first ']' ends it.
        /// </summary>
        private Token BracketExpression()
        {
            var line = _line;
            var start = _index;
            _index += 2;
            while (_index < _text.Length)
            {
                char c = _text[_index++];
                if (c == ']') return new Token(TokenKind.Atom, _text[start.._index], line);
                if (c == '\n') _line++;
            }
            throw new ParadoxScriptParseException(line, "a numeric '@[' expression has no closing bracket");
        }

        /// <summary>
        /// Skips whitespace and <c>#</c> comments, counting lines as they pass.
        /// </summary>
        private void SkipTrivia()
        {
            while (_index < _text.Length)
            {
                char c = _text[_index];
                if (c == '#')
                {
                    while (_index < _text.Length && _text[_index] != '\n') _index++;
                    continue;
                }
                // U+FEFF is not whitespace to char.IsWhiteSpace, so it is skipped explicitly and
                // text that begins with a byte-order mark still parses.
                if (!char.IsWhiteSpace(c) && c != '\uFEFF') return;
                if (c == '\n') _line++;
                _index++;
            }
        }

        private Token Quoted()
        {
            var line = _line;
            _index++; // opening quote

            var value = new StringBuilder();
            while (_index < _text.Length)
            {
                char c = _text[_index++];
                if (c == '"') return new Token(TokenKind.Atom, value.ToString(), line);
                if (c == '\n') _line++;
                if (c == '\\' && _index < _text.Length)
                {
                    char escaped = _text[_index++];
                    // Only \n, \r and \t become control characters; any other escaped character
                    // stands for itself, so \" gives a quote and \\ a backslash.
                    value.Append(escaped switch
                    {
                        'n' => '\n',
                        'r' => '\r',
                        't' => '\t',
                        _ => escaped,
                    });
                    continue;
                }
                value.Append(c);
            }
            // This is also reached when the text ends just after a backslash.
            throw new ParadoxScriptParseException(line, "an opening quote has no closing quote");
        }

        /// <summary>
        /// One operator character plus an optional '=', so "=", "&lt;=", "&gt;=", "!=", "?=" and
        /// "==" are each one token, and a lone "&lt;" or "!" is one too.
        /// </summary>
        private Token Operator()
        {
            var line = _line;
            var start = _index;
            _index++;
            if (_index < _text.Length && _text[_index] == '=') _index++;
            return new Token(TokenKind.Operator, _text[start.._index], line);
        }

        private Token Atom()
        {
            var line = _line;
            var start = _index;
            while (_index < _text.Length)
            {
                char c = _text[_index];
                // The stop set covers every character Next handles elsewhere, so "a=b" gives three
                // tokens and an atom never swallows a brace, quote or comment.
                if (char.IsWhiteSpace(c)
                    || c is '{' or '}' or '"' or '#' or '=' or '<' or '>' or '!' or '?')
                {
                    break;
                }
                _index++;
            }
            if (_index == start)
                throw new ParadoxScriptParseException(line, $"unexpected character '{_text[_index]}'");
            return new Token(TokenKind.Atom, _text[start.._index], line);
        }
    }

    private sealed class Parser
    {
        private readonly Tokenizer _tokens;
        private Token _current;
        private Token _next;

        /// <summary>
        /// The constructor fills a two-token window, because telling an assignment from a loose
        /// value needs the token after the current one.
        /// </summary>
        public Parser(Tokenizer tokens)
        {
            _tokens = tokens;
            _current = _tokens.Next();
            _next = _tokens.Next();
        }

        /// <summary>
        /// The document is a block: items until the end, in contrast to a nested block, whose
        /// end is a closing brace.
        /// </summary>
        public ParadoxScriptBlock ParseDocument()
        {
            var block = ParseItems(expectClosingBrace: false);
            if (_current.Kind != TokenKind.End)
                throw Problem(_current, "unexpected content after the document");
            return block;
        }

        private ParadoxScriptBlock ParseItems(bool expectClosingBrace)
        {
            var items = new List<ParadoxScriptItem>();
            while (_current.Kind is not TokenKind.End and not TokenKind.RightBrace)
            {
                // Each item records the line of its first token, so a multi-line block reports the
                // line where it starts.
                var line = _current.Line;

                // An atom followed by an operator is an assignment; anything else is a loose value.
                if (_current.Kind == TokenKind.Atom && _next.Kind == TokenKind.Operator)
                {
                    var key = _current.Text;
                    Advance(); // key
                    var op = _current.Text;
                    Advance(); // operator
                    // The operator text is kept as written, so "key < 5" stores "<".
                    items.Add(new ParadoxScriptAssignment(key, op, ParseValue(), line));
                    continue;
                }
                items.Add(new ParadoxScriptBareValue(ParseValue(), line));
            }

            // At top level a '}' ends the loop early, so it must be reported as unmatched instead
            // of quietly ending the document.
            if (expectClosingBrace)
            {
                if (_current.Kind != TokenKind.RightBrace)
                    throw Problem(_current, "an opening brace has no closing brace");
                Advance();
            }
            else if (_current.Kind == TokenKind.RightBrace)
            {
                throw Problem(_current, "a closing brace has no opening brace");
            }

            return new ParadoxScriptBlock(items);
        }

        private ParadoxScriptValue ParseValue()
        {
            if (_current.Kind == TokenKind.LeftBrace)
            {
                Advance();
                return new ParadoxScriptBlockValue(ParseItems(expectClosingBrace: true));
            }

            // An operator or the end of input where a value is due lands here, as in "a = = b" or
            // a trailing "key =". A loose operator reaches this check too.
            if (_current.Kind != TokenKind.Atom)
                throw Problem(_current, "an assignment has no scalar or block value");

            var text = _current.Text;
            Advance();

            // A tag word directly followed by '{' is a tagged block: rgb, list, hsv.
            if (_current.Kind == TokenKind.LeftBrace)
            {
                Advance();
                return new ParadoxScriptTaggedBlock(text, ParseItems(expectClosingBrace: true));
            }
            return new ParadoxScriptScalar(text);
        }

        private void Advance()
        {
            _current = _next;
            _next = _tokens.Next();
        }

        /// <summary>
        /// This returns the exception instead of throwing it, so each call site reads as a throw
        /// statement.
        /// </summary>
        private static ParadoxScriptParseException Problem(Token token, string message)
            => new(token.Line, message);
    }
}
