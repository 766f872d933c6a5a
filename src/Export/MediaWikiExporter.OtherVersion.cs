/*
 * Converts Markdown text to MediaWiki wikitext in one line-by-line pass in Convert. Each line is
 * checked against block rules in a fixed order, and the first rule that matches writes its output
 * and moves on. Two pieces of state carry across lines: an open fenced code block, whose lines are
 * buffered until the closing fence, and an open table, which any non-table line closes with "|}".
 * Paragraphs, list items and body table cells go through InlineFormat, which rewrites code spans,
 * emphasis, images and links using source-generated regular expressions.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MDEditor.Export;

/// <summary>
/// 将 Markdown 转换为 MediaWiki(wikitext)。
/// </summary>
public static partial class MediaWikiExporter
{
    /// <summary>
    /// Output lines are joined with '\n'; a fence or table still open at the end of input is closed
    /// after the loop.
    /// </summary>
    public static string Convert(string mdText)
    {
        string[] lines = mdText.Split('\n');
        var output = new List<string>();
        bool inFenced = false;
        var codeBuffer = new List<string>();
        string codeLang = "";
        bool inTable = false;

        int i = 0;
        while (i < lines.Length)
        {
            string line = lines[i];

            // 围栏代码块
            if (line.TrimStart().StartsWith("```"))
            {
                // A fence closes an open table first, so "|}" comes before the code block.
                if (inTable)
                {
                    output.Add("|}");
                    inTable = false;
                }
                // A closing fence flushes the buffer; an unclosed fence is flushed at the end of
                // input.
                if (inFenced)
                {
                    output.Add($"<syntaxhighlight lang=\"{codeLang}\">");
                    output.Add(string.Join('\n', codeBuffer));
                    output.Add("</syntaxhighlight>");
                    codeBuffer.Clear();
                    codeLang = "";
                    inFenced = false;
                }
                else
                {
                    string fence = line.Trim();
                    // The text after the three backticks becomes the language, so "```python"
                    // gives lang="python" and a bare fence gives lang="".
                    codeLang = fence.Substring(3, fence.Length - 3).Trim();
                    inFenced = true;
                }
                i++;
                continue;
            }

            // Inside a fence every line, including blank or Markdown-looking ones, is kept
            // verbatim until the next line starting with ```.
            if (inFenced)
            {
                codeBuffer.Add(line);
                i++;
                continue;
            }

            // 空行
            if (string.IsNullOrWhiteSpace(line))
            {
                if (inTable)
                {
                    output.Add("|}");
                    inTable = false;
                }
                output.Add("");
                i++;
                continue;
            }

            // GFM 表格
            if (line.TrimStart().StartsWith('|'))
            {
                // A separator row like "|---|:--:|" produces no output; it only marks the row
                // above it as a header through the look-ahead below.
                if (TableSeparatorRegex().IsMatch(line)) { i++; continue; }
                if (!inTable)
                {
                    output.Add("{| class=\"wikitable\"");
                    inTable = true;
                }

                string content = line.Trim();
                if (content.StartsWith('|')) content = content[1..];
                if (content.EndsWith('|')) content = content[..^1];

                // 行内代码中的 | 不作为单元格分隔符，按反引号感知切分
                var cells = new List<string>();
                var cur = new StringBuilder();
                bool inCode = false;
                // A backtick toggles code mode, so "| a | `x|y` |" yields the cells "a" and
                // "`x|y`"; an empty trailing piece is not added.
                foreach (char c in content)
                {
                    if (c == '`') { inCode = !inCode; cur.Append(c); }
                    else if (c == '|' && !inCode) { cells.Add(cur.ToString().Trim()); cur.Clear(); }
                    else cur.Append(c);
                }
                if (cur.Length > 0) cells.Add(cur.ToString().Trim());

                // A row is a header when the next line is a separator row; header cells are
                // written with "!" and get no inline formatting.
                bool isHeader = i + 1 < lines.Length && TableSeparatorRegex().IsMatch(lines[i + 1]);
                // Each row after the first in a table is preceded by "|-"; the first row follows
                // the "{| class=..." opener directly.
                if (output.Count > 0 && output[^1] != "{| class=\"wikitable\"")
                    output.Add("|-");
                foreach (var cell in cells)
                    output.Add(isHeader ? $"! {cell}" : $"| {InlineFormat(cell)}");
                i++;
                continue;
            }

            // 关闭表格
            if (inTable)
            {
                output.Add("|}");
                inTable = false;
            }

            // 标题
            var hm = HeadingRegex().Match(line);
            if (hm.Success)
            {
                // The number of leading '#' sets the level, so "## Intro" becomes "== Intro ==";
                // heading text is not inline-formatted.
                int level = hm.Groups[1].Value.Length;
                string eq = new('=', level);
                output.Add($"{eq} {hm.Groups[2].Value} {eq}");
                i++;
                continue;
            }

            // 无序列表
            var um = UnorderedListRegex().Match(line);
            if (um.Success)
            {
                // Every two leading whitespace characters add one nesting level, so "    - x"
                // (four spaces) becomes "*** x"; an odd leftover character is dropped.
                int level = um.Groups[1].Value.Length / 2;
                string content = InlineFormat(um.Groups[2].Value);
                output.Add(new string('*', level + 1) + " " + content);
                i++;
                continue;
            }

            // 有序列表
            var om = OrderedListRegex().Match(line);
            if (om.Success)
            {
                // The source number is discarded because MediaWiki numbers "#" items itself, so "
                // 3. x" becomes "## x".
                int level = om.Groups[1].Value.Length / 2;
                string content = InlineFormat(om.Groups[2].Value);
                output.Add(new string('#', level + 1) + " " + content);
                i++;
                continue;
            }

            // 引用
            if (line.TrimStart().StartsWith('>'))
            {
                // Each quoted line becomes its own blockquote element, with the first '>' and the
                // surrounding whitespace removed.
                output.Add($"<blockquote>{line.TrimStart()[1..].Trim()}</blockquote>");
                i++;
                continue;
            }

            // 分割线
            string trimmed = line.Trim();
            // Only these exact three-character rules are recognised; "---" never reaches here as a
            // list item because the list pattern needs whitespace after the marker.
            if (trimmed is "---" or "***" or "___")
            {
                output.Add("----");
                i++;
                continue;
            }

            // 普通段落
            output.Add(InlineFormat(line));
            i++;
        }

        if (inFenced)
        {
            output.Add($"<syntaxhighlight lang=\"{codeLang}\">");
            output.Add(string.Join('\n', codeBuffer));
            output.Add("</syntaxhighlight>");
        }
        if (inTable) output.Add("|}");
        return string.Join('\n', output);
    }

    private static string InlineFormat(string text)
    {
        // Inline code goes first, its stars and brackets as entities, so the patterns below leave
        // code as written.
        text = InlineCodeRegex().Replace(text, m => "<code>" + m.Groups[1].Value.Replace("*", "&#42;").Replace("[", "&#91;") + "</code>");
        // Bold runs before italic so "**x**" becomes '''x''' instead of being read as two single
        // stars; the italic pattern's look-arounds also skip stars that sit next to another star.
        text = BoldRegex().Replace(text, "'''$1'''");
        text = ItalicRegex().Replace(text, "''$1''");
        // Images are rewritten before links because the link pattern would otherwise match the
        // "[alt](src)" part of "![alt](src)" and leave a stray "!"; "![logo](a.png)" becomes
        // "[[File:a.png|logo]]".
        text = ImageRegex().Replace(text, "[[File:$2|$1]]");
        text = LinkRegex().Replace(text, "[$2 $1]");
        return text;
    }

    /// <summary>
    /// Matches a line that holds only pipes, dashes, colons and whitespace after its leading pipe.
    /// </summary>
    [GeneratedRegex(@"^\s*\|[-:|\s]+$")]
    private static partial Regex TableSeparatorRegex();

    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")]
    private static partial Regex HeadingRegex();

    [GeneratedRegex(@"^(\s*)[-*+]\s(.*)$")]
    private static partial Regex UnorderedListRegex();

    [GeneratedRegex(@"^(\s*)\d+\.\s(.*)$")]
    private static partial Regex OrderedListRegex();

    [GeneratedRegex(@"\*\*([^*]+)\*\*")]
    private static partial Regex BoldRegex();

    [GeneratedRegex(@"(?<!\*)\*([^*]+)\*(?!\*)")]
    private static partial Regex ItalicRegex();

    [GeneratedRegex(@"`([^`]+)`")]
    private static partial Regex InlineCodeRegex();

    [GeneratedRegex(@"\[([^\]]+)\]\(([^)]+)\)")]
    private static partial Regex LinkRegex();

    [GeneratedRegex(@"!\[([^\]]*)\]\(([^)]+)\)")]
    private static partial Regex ImageRegex();
}
