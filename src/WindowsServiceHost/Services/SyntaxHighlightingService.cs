using System;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Media;

namespace BraroRix.Services
{
    /// <summary>
    /// Colours source code with the VS Code dark theme for the languages the chat code blocks name
    /// </summary>
    public static class SyntaxHighlightingService
    {
        private sealed class LanguageSpec
        {
            public HashSet<string> Keywords;
            public string[] LineComments;
            public bool BlockComments = true;
            public string Quotes = "\"'";
            public bool TripleQuotes;
        }

        private const string CKeywords =
            "auto break case char const continue default do double else enum extern float for goto if inline int long " +
            "register restrict return short signed sizeof static struct switch typedef union unsigned void volatile while bool true false NULL";

        private const string JavaScriptKeywords =
            "break case catch class const continue debugger default delete do else export extends finally for function if import in " +
            "instanceof let new return super switch this throw try typeof var void while with yield async await of static get set " +
            "null undefined true false";

        private static readonly Dictionary<string, LanguageSpec> Specs = new Dictionary<string, LanguageSpec>(StringComparer.OrdinalIgnoreCase)
        {
            ["C"] = CLike(CKeywords),
            ["C++"] = CLike(CKeywords + " alignas alignof and asm catch class constexpr const_cast decltype delete dynamic_cast explicit " +
                "export friend mutable namespace new noexcept not nullptr operator or override final private protected public " +
                "reinterpret_cast static_assert static_cast template this throw try typeid typename using virtual concept requires"),
            ["C#"] = CLike("abstract as base bool break byte case catch char checked class const continue decimal default delegate do " +
                "double else enum event explicit extern false finally fixed float for foreach goto if implicit in int interface internal " +
                "is lock long namespace new null object operator out override params private protected public readonly ref return sbyte " +
                "sealed short sizeof stackalloc static string struct switch this throw true try typeof uint ulong unchecked unsafe ushort " +
                "using virtual void volatile while var async await dynamic get set init record when where yield nameof partial"),
            ["Java"] = CLike("abstract assert boolean break byte case catch char class const continue default do double else enum extends " +
                "final finally float for goto if implements import instanceof int interface long native new package private protected " +
                "public return short static strictfp super switch synchronized this throw throws transient try void volatile while " +
                "true false null var record yield sealed permits"),
            ["JavaScript"] = CLike(JavaScriptKeywords, "\"'`"),
            ["TypeScript"] = CLike(JavaScriptKeywords + " interface type enum implements private protected public readonly abstract declare " +
                "namespace module keyof infer is as any unknown never string number boolean symbol bigint object override satisfies", "\"'`"),
            ["Go"] = CLike("break case chan const continue default defer else fallthrough for func go goto if import interface map package " +
                "range return select struct switch type var true false nil iota", "\"'`"),
            ["Rust"] = CLike("as async await break const continue crate dyn else enum extern false fn for if impl in let loop match mod move " +
                "mut pub ref return self Self static struct super trait true type unsafe use where while"),
            ["Swift"] = CLike("associatedtype class deinit enum extension fileprivate func import init inout internal let open operator " +
                "private protocol public rethrows static struct subscript typealias var break case continue default defer do else " +
                "fallthrough for guard if in repeat return switch where while as catch false is nil self Self super throw throws true " +
                "try async await some any weak lazy override mutating final", "\""),
            ["Kotlin"] = CLike("as break class continue do else false for fun if in interface is null object package return super this " +
                "throw true try typealias typeof val var when while by catch constructor finally get import init set where abstract " +
                "annotation companion data enum final inline internal lateinit open override private protected public sealed suspend vararg"),
            ["Scala"] = CLike("abstract case catch class def do else extends false final finally for forSome if implicit import lazy match " +
                "new null object override package private protected return sealed super this throw trait try true type val var while " +
                "with yield given using enum then export"),
            ["Python"] = new LanguageSpec
            {
                Keywords = Words("False None True and as assert async await break class continue def del elif else except finally for " +
                    "from global if import in is lambda nonlocal not or pass raise return try while with yield match case"),
                LineComments = new[] { "#" },
                BlockComments = false,
                TripleQuotes = true
            },
            ["Ruby"] = new LanguageSpec
            {
                Keywords = Words("BEGIN END alias and begin break case class def defined do else elsif end ensure false for if in module " +
                    "next nil not or redo rescue retry return self super then true undef unless until when while yield"),
                LineComments = new[] { "#" },
                BlockComments = false
            },
            ["PHP"] = new LanguageSpec
            {
                Keywords = Words("abstract and array as break callable case catch class clone const continue declare default do echo else " +
                    "elseif empty extends final finally fn for foreach function global goto if implements include include_once instanceof " +
                    "interface isset list match namespace new or print private protected public readonly require require_once return " +
                    "static switch throw trait try unset use var while xor yield true false null"),
                LineComments = new[] { "//", "#" }
            },
            ["SQL"] = new LanguageSpec
            {
                Keywords = new HashSet<string>(Words("SELECT FROM WHERE AND OR NOT INSERT INTO VALUES UPDATE SET DELETE CREATE TABLE DROP " +
                    "ALTER ADD INDEX VIEW JOIN INNER LEFT RIGHT FULL OUTER CROSS ON AS GROUP BY ORDER HAVING LIMIT OFFSET DISTINCT UNION " +
                    "ALL EXCEPT INTERSECT CASE WHEN THEN ELSE END NULL IS IN BETWEEN LIKE EXISTS PRIMARY KEY FOREIGN REFERENCES DEFAULT " +
                    "CONSTRAINT UNIQUE CHECK ASC DESC WITH RECURSIVE OVER PARTITION COUNT SUM AVG MIN MAX INT INTEGER VARCHAR TEXT DATE " +
                    "BOOLEAN TRUE FALSE TOP"), StringComparer.OrdinalIgnoreCase),
                LineComments = new[] { "--" }
            }
        };

        /// <summary>
        /// Replaces the document's content with one paragraph holding the code as coloured runs
        /// </summary>
        public static void ApplyHighlighting(FlowDocument document, string code, string language)
        {
            var brushes = new Dictionary<string, Brush>
            {
                ["keyword"] = CreateBrush(0x56, 0x9C, 0xD6),
                ["string"] = CreateBrush(0xCE, 0x91, 0x78),
                ["comment"] = CreateBrush(0x6A, 0x99, 0x55),
                ["number"] = CreateBrush(0xB5, 0xCE, 0xA8),
                ["plain"] = CreateBrush(0xD4, 0xD4, 0xD4)
            };

            document.Blocks.Clear();
            var paragraph = new Paragraph();
            foreach (var (text, kind) in Tokenize(code, language))
            {
                paragraph.Inlines.Add(new Run(text) { Foreground = brushes[kind] });
            }
            document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Splits code into tokens of kind "keyword", "string", "comment", "number" or "plain" whose texts join to the code unchanged
        /// </summary>
        public static List<(string Text, string Kind)> Tokenize(string code, string language)
        {
            var tokens = new List<(string Text, string Kind)>();
            if (string.IsNullOrEmpty(code))
            {
                return tokens;
            }
            if (language == null || !Specs.TryGetValue(language, out var spec))
            {
                tokens.Add((code, "plain"));
                return tokens;
            }

            int i = 0;
            while (i < code.Length)
            {
                int start = i;
                char c = code[i];
                string kind = "plain";
                if (spec.BlockComments && StartsWithAt(code, i, "/*"))
                {
                    int end = code.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? code.Length : end + 2;
                    kind = "comment";
                }
                else if (StartsWithAny(code, i, spec.LineComments))
                {
                    int end = code.IndexOf('\n', i);
                    i = end < 0 ? code.Length : end;
                    kind = "comment";
                }
                else if (spec.TripleQuotes && (StartsWithAt(code, i, "\"\"\"") || StartsWithAt(code, i, "'''")))
                {
                    int end = code.IndexOf(code.Substring(i, 3), i + 3, StringComparison.Ordinal);
                    i = end < 0 ? code.Length : end + 3;
                    kind = "string";
                }
                else if (spec.Quotes.IndexOf(c) >= 0 && !IsRustLifetime(code, i, language))
                {
                    i = ScanString(code, i, c == '`', !(c == '`' && string.Equals(language, "Go", StringComparison.OrdinalIgnoreCase)));
                    kind = "string";
                }
                else if (char.IsDigit(c))
                {
                    i++;
                    while (i < code.Length && (char.IsLetterOrDigit(code[i]) || code[i] == '_'
                        || (code[i] == '.' && i + 1 < code.Length && char.IsDigit(code[i + 1]))
                        || ((code[i] == '+' || code[i] == '-') && (code[i - 1] == 'e' || code[i - 1] == 'E'))))
                    {
                        i++;
                    }
                    kind = "number";
                }
                else if (char.IsLetter(c) || c == '_' || c == '$')
                {
                    while (i < code.Length && (char.IsLetterOrDigit(code[i]) || code[i] == '_' || code[i] == '$'))
                    {
                        i++;
                    }
                    kind = spec.Keywords.Contains(code.Substring(start, i - start)) ? "keyword" : "plain";
                }
                else
                {
                    i++;
                }

                string text = code.Substring(start, i - start);
                if (tokens.Count > 0 && tokens[tokens.Count - 1].Kind == kind)
                {
                    tokens[tokens.Count - 1] = (tokens[tokens.Count - 1].Text + text, kind);
                }
                else
                {
                    tokens.Add((text, kind));
                }
            }
            return tokens;
        }

        private static LanguageSpec CLike(string keywords, string quotes = "\"'")
        {
            return new LanguageSpec { Keywords = Words(keywords), LineComments = new[] { "//" }, Quotes = quotes };
        }

        private static HashSet<string> Words(string words)
        {
            return new HashSet<string>(words.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        private static bool StartsWithAt(string code, int index, string value)
        {
            return string.CompareOrdinal(code, index, value, 0, value.Length) == 0;
        }

        private static bool StartsWithAny(string code, int index, string[] values)
        {
            foreach (var value in values)
            {
                if (StartsWithAt(code, index, value))
                {
                    return true;
                }
            }
            return false;
        }

        // A Rust quote starts a char literal ('a', '\n') only; otherwise it marks a lifetime such as 'a
        private static bool IsRustLifetime(string code, int index, string language)
        {
            return string.Equals(language, "Rust", StringComparison.OrdinalIgnoreCase) && code[index] == '\''
                && !(index + 1 < code.Length && code[index + 1] == '\\')
                && !(index + 2 < code.Length && code[index + 2] == '\'');
        }

        // Returns the index just past the closing quote; a string ends at a newline unless it may span lines
        private static int ScanString(string code, int index, bool multiline, bool escapes)
        {
            char quote = code[index++];
            while (index < code.Length)
            {
                char c = code[index];
                if (escapes && c == '\\' && index + 1 < code.Length)
                {
                    index += 2;
                    continue;
                }
                if (c == quote)
                {
                    return index + 1;
                }
                if (c == '\n' && !multiline)
                {
                    return index;
                }
                index++;
            }
            return index;
        }

        private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
