/*
 * Turns a localisation value into plain text by replacing each bracketed formula with the word it
 * picks, and returns null whenever any part cannot be handled. Evaluate walks the text, Closing
 * finds where each bracket ends, and Bracket splits off the trailing flags with FlagBar. Parser
 * then builds a tree of Quoted, Field and Call nodes, and Context reduces that tree to a string,
 * bool or int. Quoted text may carry $key$ references, which Context resolves through the caller's
 * lookup and evaluates recursively one level deeper, so the depth travels from Evaluate through
 * Bracket into each Context. Nothing is cached, and every call parses afresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalleDex.Ck3
{
    /// <summary>
    /// Evaluates the bracketed expressions in a localisation value the way the game does, for the
    /// small subset of its formula language that is supported here.
    /// </summary>
    /// <remarks>
    /// This implements only these expressions: <c>Select_CString</c>, <c>Not</c>,
    /// <c>And</c>, <c>Or</c>, the integer comparisons, references to other localisation keys, the
    /// two fields <c>Character.IsValid</c> and <c>Character.GetPrimaryTitle.GetTierFrame</c>, and
    /// <c>(int32)</c> integer literals.
    /// </remarks>
    public static class Ck3LocalisationFormula
    {
        /// <summary>
        /// Deepest chain of $key$ references followed. The top-level value is depth 0, so
        /// references can nest six deep, and a seventh level that still holds brackets yields null;
        /// this also ends a key that refers to itself.
        /// </summary>
        private const int MostDepth = 6;
        /// <summary>The tier the game reads from a title, where baronies are the first tier.</summary>
        public static int TierFrame(TitleTier tier) => tier switch
        {
            TitleTier.Barony => 2,
            TitleTier.County => 3,
            TitleTier.Duchy => 4,
            TitleTier.Kingdom => 5,
            TitleTier.Empire => 6,
            _ => 1,
        };

        /// <summary>
        /// Evaluates <paramref name="value"/> and returns the word it selects. Text without brackets
        /// is returned unchanged. Returns <c>null</c> for anything outside the supported subset.
        /// </summary>
        /// <param name="lookup">
        /// Resolves another localisation key to its formula, or <c>null</c> for a key that is not a
        /// formula, so a reference is substituted as its own text.
        /// </param>
        /// <param name="tierFrame"><c>null</c> is a reading <c>Character.GetPrimaryTitle</c> cannot supply.</param>
        public static string? Evaluate(string value, Func<string, string?> lookup, int? tierFrame) => Evaluate(value, lookup, tierFrame, 0);

        /// <summary>
        /// depth counts how many $key$ references led here; Context passes depth + 1 for each one
        /// it follows.
        /// </summary>
        private static string? Evaluate(string value, Func<string, string?> lookup, int? tierFrame, int depth)
        {
            // Plain text returns before the depth check, so a referenced key with no brackets
            // resolves at any depth.
            if (value.IndexOf('[') < 0 && value.IndexOf(']') < 0)
            {
                return value;
            }

            if (depth > MostDepth)
            {
                return null; // a chain of references too deep to be a real formula
            }

            // Text between brackets is copied as is and each bracket's result is spliced in; a
            // bracket that fails to close or evaluate makes the whole value null rather than
            // partly substituted.
            StringBuilder result = new StringBuilder();
            int at = 0;
            while (at < value.Length)
            {
                int open = value.IndexOf('[', at);
                if (open < 0)
                {
                    result.Append(value, at, value.Length - at);
                    break;
                }
                result.Append(value, at, open - at);
                int close = Closing(value, open);
                if (close < 0)
                {
                    return null;
                }
                string? chosen = Bracket(value.Substring(open + 1, close - open - 1), lookup, tierFrame, depth);
                if (chosen == null)
                {
                    return null;
                }
                result.Append(chosen);
                at = close + 1;
            }

            string text = result.ToString();
            // A `]` with no opening `[`, or quoted text that itself holds a bracket, leaves a
            // bracket in the output and fails the value; for example `a]b` comes out null.
            return text.IndexOf('[') < 0 && text.IndexOf(']') < 0 ? text : null;
        }

        // The first `]` that is not inside quotes; an unquoted `[` before it fails.
        private static int Closing(string value, int open)
        {
            // Apostrophes toggle the quote state with no escape, so `'a]'` hides its `]`, and an
            // odd count of apostrophes leaves the rest quoted and the result -1.
            bool quote = false;
            for (int at = open + 1; at < value.Length; at++)
            {
                char c = value[at];
                if (c == '\'')
                {
                    quote = !quote;
                }
                else if (!quote && c == '[')
                {
                    return -1;
                }
                else if (!quote && c == ']')
                {
                    return at;
                }
            }

            return -1;
        }

        // One substitution: a selection, optionally followed by a `|` and flags.
        private static string? Bracket(string inner, Func<string, string?> lookup, int? tierFrame, int depth)
        {
            // Splitting happens before parsing, so in `Select_CString(A,'x','y')|U` the flags are
            // `U`, while a `|` inside quotes or parentheses stays in the expression.
            int bar = FlagBar(inner);
            string expression = bar < 0 ? inner : inner.Substring(0, bar);
            string flags = bar < 0 ? string.Empty : inner.Substring(bar + 1);
            // The parse must consume the whole expression, so trailing text after a complete call
            // fails.
            if (!Parser.TryParse(expression, out Node? node))
            {
                return null;
            }

            Context context = new Context(lookup, tierFrame, depth);
            // Only a string result is usable; a bracket that yields a bool or an int, such as a
            // bare `Not(...)`, fails.
            if (context.Evaluate(node!) is not string chosen)
            {
                return null;
            }

            return Flagged(chosen, flags);
        }

        // The last `|` outside quotes and parentheses.
        private static int FlagBar(string inner)
        {
            bool quote = false;
            // Depth counts unquoted parentheses, and a `|` counts only at depth zero. The last one
            // wins, so `a|b|U` gives the expression `a|b`, which the parser then rejects.
            int depth = 0;
            int at = -1;
            for (int i = 0; i < inner.Length; i++)
            {
                char c = inner[i];
                if (c == '\'')
                {
                    quote = !quote;
                }
                else if (!quote && c == '(')
                {
                    depth++;
                }
                else if (!quote && c == ')')
                {
                    depth--;
                }
                else if (!quote && depth == 0 && c == '|')
                {
                    at = i;
                }
            }

            return at;
        }

        // `U` upper-cases the first letter. Flags are matched as letters, so `U` can appear in others.
        private static string Flagged(string words, string flags)
        {
            // Empty words are returned as they are, so an empty selection is never indexed.
            if (flags.IndexOf('U') < 0 || words.Length <= 0)
            {
                return words;
            }

            // Invariant culture makes the upper-casing the same on every machine, and only the
            // first character changes: `king` becomes `King`.
            return char.ToUpper(words[0], CultureInfo.InvariantCulture) + words.Substring(1);
        }

        /// <summary>
        /// Matches `$key$` or `$key|flags$` inside quoted text; group 1 is the key and group 2 the
        /// flags with their leading `|`, which Flagged accepts since it only looks for `U`.
        /// </summary>
        private static readonly Regex Reference = new Regex(@"\$([A-Za-z0-9_.]+)(\|[A-Za-z]+)?\$", RegexOptions.Compiled);

        /// <summary>
        /// Accepts only a whole literal such as `(int32)-5`; any other text in the quotes makes the
        /// literal ordinary text.
        /// </summary>
        private static readonly Regex Integer = new Regex(@"^\(int32\)(-?[0-9]+)$", RegexOptions.Compiled);

        /// <summary>
        /// Parse tree: Quoted holds text between apostrophes, Field a bare dotted name, and Call a
        /// name with its argument list.
        /// </summary>
        private abstract record Node;

        private sealed record Quoted(string Value) : Node;

        private sealed record Field(string Name) : Node;

        private sealed record Call(string Name, IReadOnlyList<Node> Arguments) : Node;

        // Names, quoted strings and calls separated by `,`; nothing else the formula needs.
        private sealed class Parser
        {
            private readonly string _text;
            /// <summary>
            /// Read position in _text; every parse step advances it past what it consumed.
            /// </summary>
            private int _at;

            private Parser(string text)
            {
                _text = text;
            }

            public static bool TryParse(string text, out Node? node)
            {
                Parser parser = new Parser(text);
                node = parser.Expression();
                parser.Spaces();
                // Succeeds only when one expression plus trailing spaces covers the whole text.
                return node != null && parser._at == text.Length;
            }

            private Node? Expression()
            {
                Spaces();
                if (_at >= _text.Length)
                {
                    return null;
                }

                if (_text[_at] == '\'')
                {
                    // A quoted string ends at the next apostrophe, with no escape, so quoted text
                    // cannot hold an apostrophe.
                    int end = _text.IndexOf('\'', _at + 1);
                    if (end < 0)
                    {
                        return null;
                    }

                    string quoted = _text.Substring(_at + 1, end - _at - 1);
                    _at = end + 1;
                    return new Quoted(quoted);
                }

                int start = _at;
                // Names take letters, digits, `_` and `.`, so
                // `Character.GetPrimaryTitle.GetTierFrame` is a single Field name.
                while (_at < _text.Length && (char.IsLetterOrDigit(_text[_at]) || _text[_at] == '_' || _text[_at] == '.'))
                {
                    _at++;
                }

                if (_at == start)
                {
                    return null;
                }

                string name = _text.Substring(start, _at - start);
                Spaces();
                // A name not followed by `(` after any spaces is a Field.
                if (_at >= _text.Length || _text[_at] != '(')
                {
                    return new Field(name);
                }

                _at++;
                List<Node> arguments = new List<Node>();
                Spaces();
                // Empty parentheses give a Call with no arguments, and Called rejects that for
                // every supported name.
                if (_at < _text.Length && _text[_at] == ')')
                {
                    _at++;
                    return new Call(name, arguments);
                }

                while (true)
                {
                    Node? argument = Expression();
                    if (argument == null)
                    {
                        return null;
                    }

                    arguments.Add(argument);
                    Spaces();
                    // Running out of text before a `,` or `)` fails, which also keeps the index
                    // reads below within range.
                    if (_at >= _text.Length)
                    {
                        return null;
                    }

                    if (_text[_at] != ',')
                    {
                        break;
                    }

                    _at++;
                }

                // Anything other than `)` after the last argument, such as in `Not(A B)`, fails.
                if (_text[_at] != ')')
                {
                    return null;
                }

                _at++;
                return new Call(name, arguments);
            }

            private void Spaces()
            {
                while (_at < _text.Length && char.IsWhiteSpace(_text[_at]))
                {
                    _at++;
                }
            }
        }

        /// <summary>
        /// Reduces a parse tree to a string, bool or int, with null meaning failure; it holds the
        /// caller's lookup, the tier reading and the reference depth for one bracket.
        /// </summary>
        private sealed class Context
        {
            private readonly Func<string, string?> _lookup;
            private readonly int? _tierFrame;
            private readonly int _depth;

            public Context(Func<string, string?> lookup, int? tierFrame, int depth)
            {
                _lookup = lookup;
                _tierFrame = tierFrame;
                _depth = depth;
            }

            public object? Evaluate(Node node)
            {
                if (node is Quoted quoted)
                {
                    return Literal(quoted.Value);
                }

                if (node is Field field)
                {
                    switch (field.Name)
                    {
                        case "Character.IsValid":
                            // Always true here; no character is examined.
                            return true;
                        case "Character.GetPrimaryTitle.GetTierFrame":
                            // A missing tier reading becomes null, so any comparison on it fails
                            // the whole bracket.
                            return _tierFrame ?? (object?)null;
                        default:
                            // Unknown field names fail, including a supported call name written
                            // without parentheses.
                            return null;
                    }
                }

                return node is Call call ? Called(call) : null;
            }

            // A literal is text to echo, except `$key$` (a key inside the text) and an `(int32)`
            // integer conversion, which the formula passes to a comparison.
            private object? Literal(string value)
            {
                // The integer form is tried first, so `'(int32)4'` becomes an int for comparisons,
                // not text.
                Match number = Integer.Match(value);
                if (number.Success)
                {
                    return int.Parse(number.Groups[1].Value, CultureInfo.InvariantCulture);
                }

                bool failed = false;
                // Each reference is replaced by its key's formula evaluated one level deeper. A
                // key for which the lookup returns null, or whose formula fails, marks the whole
                // literal as failed, not merely that reference.
                string result = Reference.Replace(value, match =>
                {
                    string? formula = _lookup(match.Groups[1].Value);
                    string? referred = formula == null ? null : Ck3LocalisationFormula.Evaluate(formula, _lookup, _tierFrame, _depth + 1);
                    if (referred == null)
                    {
                        failed = true;
                        return string.Empty;
                    }

                    // The reference's own flags apply to the substituted text, so `$title|U$`
                    // capitalises it in place.
                    return Ck3LocalisationFormula.Flagged(referred, match.Groups[2].Value);
                });
                return failed ? null : (object)result;
            }

            private object? Called(Call call)
            {
                IReadOnlyList<Node> arguments = call.Arguments;
                switch (call.Name)
                {
                    case "Select_CString":
                    {
                        // Exactly three arguments are needed, and the first must evaluate to a
                        // bool.
                        if (arguments.Count != 3 || Evaluate(arguments[0]) is not bool condition)
                        {
                            return null;
                        }

                        // Only the chosen branch is evaluated, so a failure in the other branch
                        // does not matter; a chosen branch that yields a bool or int fails through
                        // the `as string`.
                        return Evaluate(arguments[condition ? 1 : 2]) as string;
                    }
                    case "Not":
                    {
                        if (arguments.Count != 1 || Evaluate(arguments[0]) is not bool value)
                        {
                            return null;
                        }

                        return !value;
                    }
                    case "And":
                    case "Or":
                    {
                        // An error from any argument fails the whole formula, not only those a
                        // shortcut would reach.
                        if (arguments.Count == 0)
                        {
                            return null;
                        }

                        // Starts from the identity value, true for And and false for Or, so a
                        // single argument returns its own value.
                        bool result = call.Name == "And";
                        foreach (Node argument in arguments)
                        {
                            if (Evaluate(argument) is not bool value)
                            {
                                return null;
                            }

                            result = call.Name == "And" ? result & value : result | value;
                        }

                        return result;
                    }
                    case "GreaterThan_int32":
                    case "GreaterThanOrEqualTo_int32":
                    case "LessThan_int32":
                    case "LessThanOrEqualTo_int32":
                    case "EqualTo_int32":
                    {
                        // Both sides must be ints, from an `(int32)` literal or the tier field.
                        // For example, tier 5 for a kingdom against `'(int32)4'` under
                        // GreaterThan_int32 gives true, and a surrounding
                        // `Select_CString(...,'king','duke')|U` then yields `King`.
                        if (arguments.Count != 2 || Evaluate(arguments[0]) is not int left || Evaluate(arguments[1]) is not int right)
                        {
                            return null;
                        }

                        return call.Name switch
                        {
                            "GreaterThan_int32" => left > right,
                            "GreaterThanOrEqualTo_int32" => left >= right,
                            "LessThan_int32" => left < right,
                            "LessThanOrEqualTo_int32" => left <= right,
                            _ => left == right,
                        };
                    }
                    // Any other call name fails the bracket.
                    default:
                        return null;
                }
            }
        }
    }

    /// <summary>
    /// One bump under a stroke where the game keeps no snow, in stroke space.
    /// </summary>
    public sealed record Ck3SnowSpot(double X, double Z, double Height, double NoSnow);
}
