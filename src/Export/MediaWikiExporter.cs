/*
 * Converts Markdown text to MediaWiki markup in one pass over its lines. Convert tracks two
 * states, an open fenced code block (collecting raw lines and a language) and an open table, and
 * tests each line against block rules in a fixed order: fence, blank, table row, heading, lists,
 * quote, rule, then plain text. InlineFormat rewrites code spans, bold, italics, images and links,
 * but only for list items, table data cells and plain text. Headings, header cells and quotes are
 * written without it. A code block or table still open at the end is closed after the loop.
 */
using System.Text.RegularExpressions;

namespace MDEditor.Export;

/// <summary>将 Markdown 转换为 MediaWiki 格式（简易实现）</summary>
public static partial class MediaWikiExporter
{
    public static string Convert(string mdText)
    {
        var lines = mdText.Split('\n');
        var result = new List<string>();
        bool inCode = false;
        List<string> codeLines = new();
        string? codeLang = null;
        bool inTable = false;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];

            // 代码块
            if (line.TrimStart().StartsWith("```"))
            {
                // A fence first closes any open table, so the "|}" lands before the code block.
                if (inTable) { result.Add("|}"); inTable = false; }
                if (!inCode)
                {
                    // The language is whatever follows the backticks, e.g. "```csharp" gives
                    // "csharp".
                    codeLang = line.Trim()[3..].Trim();
                    inCode = true;
                }
                else
                {
                    // Collected lines go out verbatim, joined by '\n', with no inline formatting.
                    result.Add($"<syntaxhighlight lang=\"{codeLang}\">");
                    result.Add(string.Join('\n', codeLines));
                    result.Add("</syntaxhighlight>");
                    codeLines.Clear();
                    codeLang = null;
                    inCode = false;
                }
                continue;
            }
            // Inside a fence every line is kept raw and no other rule is tried.
            if (inCode) { codeLines.Add(line); continue; }

            // 空行
            if (string.IsNullOrWhiteSpace(line))
            {
                if (inTable) { result.Add("|}"); inTable = false; }
                result.Add("");
                continue;
            }

            // 表格：| 开头的行
            if (line.TrimStart().StartsWith('|'))
            {
                // 跳过表格分隔行（|---|---|）
                if (TableSeparatorRegex().IsMatch(line)) continue;

                // The table opener is written by the first row that is not a separator row.
                if (!inTable)
                {
                    result.Add("{| class=\"wikitable\"");
                    inTable = true;
                }

                // One outer pipe is stripped from each end, so "| a | b |" becomes " a | b "
                // before splitting.
                var row = line.Trim();
                if (row.StartsWith('|')) row = row[1..];
                if (row.EndsWith('|')) row = row[..^1];
                // 按 | 分割，但保留反引号内的内容
                var cells = new List<string>();
                var cell = new System.Text.StringBuilder();
                // Pipes between backticks stay in the cell, e.g. "`a|b` | c" gives the cells
                // "`a|b`" and "c".
                bool inCellCode = false;
                foreach (var c in row)
                {
                    if (c == '`') { inCellCode = !inCellCode; cell.Append(c); continue; }
                    if (c == '|' && !inCellCode) { cells.Add(cell.ToString().Trim()); cell.Clear(); continue; }
                    cell.Append(c);
                }
                if (cell.Length > 0) cells.Add(cell.ToString().Trim());

                // 下一行是分隔行时，当前行为表头
                bool isHeader = i + 1 < lines.Length && TableSeparatorRegex().IsMatch(lines[i + 1]);
                // A row is a header when the next raw line is a separator row; header cells are
                // written as "! " without inline formatting. "|-" is skipped right after the
                // opener so the first row gets no empty row before it.
                if (result.Count > 0 && result[^1] != "{| class=\"wikitable\"")
                    result.Add("|-");
                foreach (var c in cells)
                    result.Add(isHeader ? "! " + c : "| " + InlineFormat(c));
                continue;
            }

            // Any line that is not a table row, blank or fence ends an open table here.
            if (inTable) { result.Add("|}"); inTable = false; }

            // 标题
            var headingMatch = HeadingRegex().Match(line);
            if (headingMatch.Success)
            {
                // The count of '#' gives the level, e.g. "### Title" becomes "=== Title ===".
                var level = headingMatch.Groups[1].Value.Length;
                var eq = new string('=', level);
                result.Add($"{eq} {headingMatch.Groups[2].Value} {eq}");
                continue;
            }

            // 无序列表
            var ulMatch = UnorderedListRegex().Match(line);
            if (ulMatch.Success)
            {
                // Every two leading whitespace characters add one level, e.g. four spaces before
                // "- x" gives "*** x"; a single tab counts as one character, so it stays at level
                // 0.
                var level = ulMatch.Groups[1].Value.Length / 2;
                var text = InlineFormat(ulMatch.Groups[2].Value);
                result.Add(new string('*', level + 1) + " " + text);
                continue;
            }

            // 有序列表
            var olMatch = OrderedListRegex().Match(line);
            if (olMatch.Success)
            {
                var level = olMatch.Groups[1].Value.Length / 2;
                var text = InlineFormat(olMatch.Groups[2].Value);
                result.Add(new string('#', level + 1) + " " + text);
                continue;
            }

            // 引用
            if (line.TrimStart().StartsWith('>'))
            {
                // Only the first '>' is removed, and each quoted line becomes its own blockquote.
                result.Add("<blockquote>" + line.TrimStart()[1..].Trim() + "</blockquote>");
                continue;
            }

            // 水平线
            if (line.Trim() is "---" or "***" or "___")
            {
                // "---" and "***" do not reach the list rules first, because those rules need
                // whitespace right after the marker.
                result.Add("----");
                continue;
            }

            // 普通文本（内联格式）
            result.Add(InlineFormat(line));
        }

        // A fence still open at the end writes its code all the same.
        if (inCode)
        {
            result.Add($"<syntaxhighlight lang=\"{codeLang}\">");
            result.Add(string.Join('\n', codeLines));
            result.Add("</syntaxhighlight>");
        }
        if (inTable) result.Add("|}");
        return string.Join('\n', result);
    }

    /// <summary>替换行内格式</summary>
    private static string InlineFormat(string text)
    {
        // `code` → <code>, first, with its stars and brackets as entities, so the patterns below
        // leave code as written
        text = InlineCodeRegex().Replace(text, m => "<code>" + m.Groups[1].Value.Replace("*", "&#42;").Replace("[", "&#91;") + "</code>");
        // **bold** ** → '''
        text = BoldRegex().Replace(text, "'''$1'''");
        // *italic* * → ''
        text = ItalicRegex().Replace(text, "''$1''");
        // ![alt](url) → [[File:url|alt]]
        text = ImageRegex().Replace(text, "[[File:$2|$1]]");
        // [text](url) → [url text]
        text = LinkRegex().Replace(text, "[$2 $1]");
        return text;
    }

    /// <summary>
    /// This matches a line that starts with a pipe and has only dashes, colons, pipes and
    /// whitespace, e.g. "|---|:--:|".
    /// </summary>
    [GeneratedRegex(@"^\s*\|[-:|\s]+$")] private static partial Regex TableSeparatorRegex();
    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")] private static partial Regex HeadingRegex();
    [GeneratedRegex(@"^(\s*)[-*+]\s(.*)$")] private static partial Regex UnorderedListRegex();
    [GeneratedRegex(@"^(\s*)\d+\.\s(.*)$")] private static partial Regex OrderedListRegex();
    [GeneratedRegex(@"\*\*([^*]+)\*\*")] private static partial Regex BoldRegex();
    /// <summary>
    /// The lookarounds reject stars next to other stars; bold has already been replaced by this
    /// point, so only single-star pairs remain.
    /// </summary>
    [GeneratedRegex(@"(?<!\*)\*([^*]+)\*(?!\*)")] private static partial Regex ItalicRegex();
    [GeneratedRegex(@"`([^`]+)`")] private static partial Regex InlineCodeRegex();
    [GeneratedRegex(@"\[([^\]]+)\]\(([^)]+)\)")] private static partial Regex LinkRegex();
    /// <summary>
    /// InlineFormat applies this before LinkRegex. Otherwise "![a](b.png)" would have its bracket
    /// part turned into a link, leaving a stray "!".
    /// </summary>
    [GeneratedRegex(@"!\[([^\]]*)\]\(([^)]+)\)")] private static partial Regex ImageRegex();
}
