/*
 * Splits source-code lines into coloured spans for a white background, using a language picked by
 * name; an unlisted name makes each line one plain span. Highlight first finishes any block
 * comment or multi-line string left open by the previous line, then calls Next until the line is
 * used up. Next tries the language's regex rules, then block comments, line comments, multi-line
 * quotes, one-line quotes, numbers and words, and falls back to a single plain character. Close
 * and FindEnd find end markers, and Close stores an unfinished one in _openEnd and _openColor. So
 * one instance must get a block's lines in order, and each block needs a fresh instance. Add
 * merges neighbouring spans of the same colour.
 */
using System.Text.RegularExpressions;

namespace MDEditor.Export;

/// <summary>A piece of a code line and its colour, hex RRGGBB.</summary>
internal readonly record struct CodeSpan(string Text, string Color);

/// <summary>
/// Colours code for a white background, one line at a time. Block comments and strings that are
/// still open at the end of a line carry their colour into the next one.
/// </summary>
internal sealed class CodeHighlighter
{
    private const string Plain = "24292E";
    private const string Keyword = "D73A49";
    private const string StringColor = "032F62";
    private const string Comment = "6A737D";
    private const string Number = "005CC5";
    private const string Name = "6F42C1";
    private const string Tag = "22863A";

    /// <summary>
    /// Rules are tried first, each anchored with \G at the current position; then comments,
    /// strings, numbers and words. Multi-line quotes may stay open past the end of a line.
    /// </summary>
    private sealed record Language(
        HashSet<string> Keywords,
        string[] LineComments,
        (string Start, string End)? BlockComment,
        string[] MultiLineQuotes,
        string Quotes,
        (Regex Pattern, string Color)[] Rules);

    /// <summary>
    /// Matches hex with underscores, or a decimal with an optional fraction and exponent, and takes
    /// trailing letters as a suffix, so "1.5e3f" or "10px" becomes one Number span.
    /// </summary>
    private static readonly Regex NumberRegex = new(@"\G(0[xX][0-9a-fA-F_]+|\d[\d_]*(\.\d+)?([eE][+-]?\d+)?)[A-Za-z]*");
    /// <summary>
    /// Match(line, pos) with \G anchors the match at pos, so these patterns never skip ahead to a
    /// later token.
    /// </summary>
    private static readonly Regex WordRegex = new(@"\G[\p{L}_][\w]*");

    private static readonly Language Python = new(
        Words("and as assert async await break class continue def del elif else except False finally for from global if import in is lambda None nonlocal not or pass raise return True try while with yield"),
        ["#"], null, ["\"\"\"", "'''"], "\"'", []);

    private static readonly Language CLike = new(
        Words("abstract as async auto await bool boolean break byte case catch char class const continue crate def default defer delete do double dyn else enum export extends extern false final finally float fn for func go goto if impl implements import in instanceof int interface internal let long loop match mod mut namespace new null nullptr object override package private protected pub public readonly ref return sealed select self short signed sizeof static string struct super switch this throw throws trait true try type typedef typeof uint union unsafe unsigned use using var virtual void volatile where while yield"),
        ["//"], ("/*", "*/"), ["\"\"\"", "`"], "\"'", []);

    /// <summary>
    /// Both shell quote kinds are multi-line quotes, so a string may run on across lines, and
    /// Quotes is empty. The rule colours $name, ${…} and one-character parameters such as $? as
    /// Name.
    /// </summary>
    private static readonly Language Shell = new(
        Words("case do done elif else esac export fi for function if in local return then until while"),
        ["#"], null, ["\"", "'"], "", [(new Regex(@"\G\$(\{[^}]*\}|\w+|[#?@*!$])"), Name)]);

    /// <summary>
    /// The case-insensitive comparer makes "SELECT" and "select" both keywords.
    /// </summary>
    private static readonly Language Sql = new(
        new HashSet<string>(Words("add all alter and as asc between by case create delete desc distinct drop else end exists from group having in index inner insert into is join key left like limit not null on or order outer primary right select set table then union update values view when where"), StringComparer.OrdinalIgnoreCase),
        ["--"], ("/*", "*/"), [], "'\"", []);

    /// <summary>
    /// A quoted string followed by a colon is an object key, and the rule colours it Number before
    /// the ordinary string branch can take it.
    /// </summary>
    private static readonly Language Json = new(
        Words("true false null"), [], null, [], "\"",
        [(new Regex(@"\G""(?:[^""\\]|\\.)*""(?=\s*:)"), Number)]);

    /// <summary>
    /// The last rule takes any run up to '&lt;', whitespace or '='. Most markup text therefore ends
    /// here, but "&lt;!--" matches no rule and so reaches the block-comment branch.
    /// </summary>
    private static readonly Language Markup = new(
        [], [], ("<!--", "-->"), [], "",
        [
            (new Regex(@"\G</?[A-Za-z][\w:.-]*|\G/?>"), Tag),
            (new Regex(@"\G[\w:.-]+(?=\s*=)"), Name),
            (new Regex(@"\G(?<==\s*)(""[^""]*""|'[^']*')"), StringColor),
            (new Regex(@"\G[^<\s=]+"), Plain)
        ]);

    private static readonly Language Css = new(
        Words("important"), [], ("/*", "*/"), [], "\"'",
        [
            (new Regex(@"\G@[\w-]+"), Keyword),
            (new Regex(@"\G#[0-9a-fA-F]{3,8}\b"), Number),
            (new Regex(@"\G[\w-]+(?=\s*:)"), Number),
            (new Regex(@"\G-?\d[\d.]*[a-z%]*"), Number)
        ]);

    /// <summary>
    /// Any language name not listed here gives a null _language.
    /// </summary>
    private static readonly Dictionary<string, Language> Languages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["python"] = Python, ["py"] = Python,
        ["c"] = CLike, ["h"] = CLike, ["cpp"] = CLike, ["c++"] = CLike, ["hpp"] = CLike, ["cs"] = CLike,
        ["csharp"] = CLike, ["c#"] = CLike, ["java"] = CLike, ["javascript"] = CLike, ["js"] = CLike,
        ["jsx"] = CLike, ["typescript"] = CLike, ["ts"] = CLike, ["tsx"] = CLike, ["go"] = CLike,
        ["golang"] = CLike, ["rust"] = CLike, ["rs"] = CLike,
        ["bash"] = Shell, ["sh"] = Shell, ["shell"] = Shell, ["zsh"] = Shell,
        ["sql"] = Sql, ["json"] = Json,
        ["html"] = Markup, ["xml"] = Markup, ["xaml"] = Markup, ["svg"] = Markup,
        ["css"] = Css
    };

    private readonly Language? _language;
    /// <summary>
    /// The end marker still awaited from an earlier line, or null when nothing is open.
    /// </summary>
    private string? _openEnd;
    private string _openColor = Plain;

    public CodeHighlighter(string language) => _language = Languages.GetValueOrDefault(language);

    /// <summary>The line split into coloured spans whose texts join back into the line exactly.</summary>
    public List<CodeSpan> Highlight(string line)
    {
        var spans = new List<CodeSpan>();
        if (_language is null)
        {
            Add(spans, line, Plain);
            return spans;
        }

        int pos = 0;
        if (_openEnd is not null)
        {
            pos = Close(spans, line, 0, _openEnd, _openColor);
        }
        // Each Next call advances at least one character, so this loop ends.
        while (pos < line.Length)
        {
            pos = Next(spans, line, pos, _language);
        }
        return spans;
    }

    /// <summary>Colours one token at pos and returns the position after it.</summary>
    private int Next(List<CodeSpan> spans, string line, int pos, Language language)
    {
        foreach (var (pattern, color) in language.Rules)
        {
            var match = pattern.Match(line, pos);
            // Zero-length matches are skipped so that a rule can't stall the position.
            if (match.Success && match.Length > 0)
            {
                Add(spans, match.Value, color);
                return pos + match.Length;
            }
        }
        if (language.BlockComment is var (start, end) && string.CompareOrdinal(line, pos, start, 0, start.Length) == 0)
        {
            Add(spans, start, Comment);
            // If the comment doesn't close on this line, Close leaves it open for the next line.
            return Close(spans, line, pos + start.Length, end, Comment);
        }
        if (language.LineComments.Any(marker => string.CompareOrdinal(line, pos, marker, 0, marker.Length) == 0))
        {
            Add(spans, line[pos..], Comment);
            return line.Length;
        }
        foreach (var quote in language.MultiLineQuotes)
        {
            if (string.CompareOrdinal(line, pos, quote, 0, quote.Length) == 0)
            {
                Add(spans, quote, StringColor);
                return Close(spans, line, pos + quote.Length, quote, StringColor);
            }
        }
        // A one-line quote is searched for from the next character with backslash escapes, so
        // "a\"b" stays one string span.
        if (language.Quotes.Contains(line[pos]))
        {
            // A string left open on a one-line quote ends with the line.
            int close = FindEnd(line, pos + 1, line[pos].ToString(), escapes: true);
            int stop = close < 0 ? line.Length : close + 1;
            Add(spans, line[pos..stop], StringColor);
            return stop;
        }
        if (char.IsAsciiDigit(line[pos]))
        {
            // The character at pos is a digit, so this match always succeeds with at least one
            // character.
            var number = NumberRegex.Match(line, pos);
            Add(spans, number.Value, Number);
            return pos + number.Length;
        }
        var word = WordRegex.Match(line, pos);
        if (word.Success)
        {
            // Spaces after the word are looked past, so "print (x)" colours print as Name.
            // Keywords win, so "if (" stays Keyword.
            int after = pos + word.Length;
            while (after < line.Length && line[after] == ' ') after++;
            string color = language.Keywords.Contains(word.Value) ? Keyword
                : after < line.Length && line[after] == '(' ? Name
                : Plain;
            Add(spans, word.Value, color);
            return pos + word.Length;
        }
        // Punctuation and other unmatched characters advance one at a time.
        Add(spans, line[pos].ToString(), Plain);
        return pos + 1;
    }

    /// <summary>
    /// Colours from pos through the end marker. Without one on this line the rest is coloured and
    /// the marker is remembered for the next line.
    /// </summary>
    private int Close(List<CodeSpan> spans, string line, int pos, string end, string color)
    {
        // Backslash escapes count only inside strings; block comments end at the first end marker.
        int found = FindEnd(line, pos, end, escapes: color == StringColor);
        int stop = found < 0 ? line.Length : found + end.Length;
        Add(spans, line[pos..stop], color);
        // The marker stays remembered only when this line didn't contain it, and Highlight resumes
        // from it on the next line.
        _openEnd = found < 0 ? end : null;
        _openColor = color;
        return stop;
    }

    /// <summary>The index of end at or after pos; in strings a backslash escapes the next character.</summary>
    private static int FindEnd(string line, int pos, string end, bool escapes)
    {
        // The bound keeps the comparison inside the line. For example, in a\"b" the backslash at
        // index 1 skips index 2, and the match is at index 4.
        for (int i = pos; i <= line.Length - end.Length; i++)
        {
            if (escapes && line[i] == '\\') { i++; continue; }
            if (string.CompareOrdinal(line, i, end, 0, end.Length) == 0) return i;
        }
        return -1;
    }

    /// <summary>Appends text, joining it to the previous span when the colour is the same.</summary>
    private static void Add(List<CodeSpan> spans, string text, string color)
    {
        // Empty pieces, such as the empty remainder when a marker ends exactly at the line's end,
        // add no span.
        if (text.Length == 0) return;
        if (spans.Count > 0 && spans[^1].Color == color)
        {
            // The last span is replaced with a copy whose text is extended, keeping one span per
            // colour run.
            spans[^1] = spans[^1] with { Text = spans[^1].Text + text };
        }
        else
        {
            spans.Add(new CodeSpan(text, color));
        }
    }

    /// <summary>
    /// Keyword lists are split on single spaces.
    /// </summary>
    private static HashSet<string> Words(string words) => [.. words.Split(' ')];
}
