/*
 * Rewrites Markdown so that Mermaid diagrams render. It repairs blocks whose closing fence was
 * split into a later pair of bare fences, quotes non-ASCII text in quadrant charts, and re-indents
 * mindmaps that lost their indentation. Repair first runs a detection pass and returns the input
 * untouched if nothing needs work. Otherwise a second pass rebuilds the lines, with CollectBlock
 * deciding where each Mermaid block's content ends and whether it is broken. Other fenced blocks
 * are skipped whole in both passes through SkipFencedBlock.
 */
using System.Text.RegularExpressions;

namespace MDEditor;

// Repairs Mermaid blocks whose closing fence has been turned into a pair of bare
// fences further down, so the rest of the document ends up inside the diagram.
// Balanced blocks stay untouched unless their quadrant or mindmap content needs fixing.
internal static class MarkdownMermaidRepairer
{
    private static readonly Regex MermaidFence = new("^ {0,3}```mermaid[ \\t]*$", RegexOptions.Compiled);
    // A closing fence may not carry a language; any info-string fence is an opener.
    private static readonly Regex BareFence = new("^ {0,3}```[ \\t]*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches backtick or tilde fences of three or more characters. Group 1 is the info string,
    /// which is non-empty for an opener such as ```js.
    /// </summary>
    private static readonly Regex AnyFence = new("^ {0,3}(?:`{3,}|~{3,})(.*)$", RegexOptions.Compiled);
    private static readonly Regex MarkdownShell = new("^ {0,3}```(?:markdown|md)[ \\t]*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HorizontalRule = new("^\\s*(?:-{3,}|\\*{3,}|_{3,})\\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches numbered items like 1. or 2) and bullets -, * or +, each followed by whitespace.
    /// </summary>
    private static readonly Regex ListItem = new("^\\s*(?:\\d+[.)]|[-*+])\\s", RegexOptions.Compiled);

    // Quadrant charts: non-ASCII axis names, quadrant names and data-point labels
    // are wrapped in quotes.
    private static readonly Regex QuadrantAxis = new("^([xy]-axis)\\s+(.+?)\\s*$", RegexOptions.Compiled);
    private static readonly Regex QuadrantName = new("^(quadrant-[1-4])\\s+(.+?)\\s*$", RegexOptions.Compiled);
    private static readonly Regex QuadrantPoint = new("^(.+?)(\\s*:\\s*\\[[^\\]]*\\])\\s*$", RegexOptions.Compiled);

    public static string Repair(string markdown)
    {
        // Without this literal text there is nothing to repair, so null and empty input also pass
        // straight through.
        if (string.IsNullOrEmpty(markdown) || !markdown.Contains("```mermaid"))
        {
            return markdown;
        }

        var normalized = markdown.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var broke = false;
        var fixQuadrant = false;
        var fixMindmap = false;

        for (var i = 0; i < lines.Length;)
        {
            if (MermaidFence.IsMatch(lines[i]))
            {
                var block = CollectBlock(lines, i);
                if (block.Broken)
                {
                    broke = true;
                    // The detection scan stops at the first broken block. The rewrite pass still
                    // rechecks every Mermaid block for breakage, quadrant and mindmap fixes.
                    break;
                }
                if (IsQuadrant(block.Content) && block.Content.Any(QuadrantNeedsFix))
                {
                    fixQuadrant = true;
                }
                if (MindmapNeedsIndent(block.Content))
                {
                    fixMindmap = true;
                }

                i = block.End;
                continue;
            }

            // Other fenced blocks are skipped; a markdown shell is scanned so the Mermaid inside it is found.
            if (AnyFence.IsMatch(lines[i]) && !MarkdownShell.IsMatch(lines[i]))
            {
                i = SkipFencedBlock(lines, i);
                continue;
            }

            i++;
        }

        if (!broke && !fixQuadrant && !fixMindmap)
        {
            return markdown;
        }

        var output = new List<string>(lines.Length);
        for (var i = 0; i < lines.Length;)
        {
            var line = lines[i];

            // When a broken block was found, ```markdown or ```md opener lines are dropped,
            // because the scan walks inside such shells rather than skipping them.
            if (broke && MarkdownShell.IsMatch(line))
            {
                i++;
                continue;
            }

            if (MermaidFence.IsMatch(line))
            {
                var block = CollectBlock(lines, i);
                var content = block.Content;
                var quadrant = IsQuadrant(content) && content.Any(QuadrantNeedsFix);
                var mindmap = MindmapNeedsIndent(content);
                if (!block.Broken && !quadrant && !mindmap)
                {
                    for (var j = i; j < block.End; j++)
                    {
                        output.Add(lines[j]);
                    }
                }
                else
                {
                    // A rebuilt block gets a plain opener and closer, dropping any indentation of
                    // the original fences, and is followed by one blank line.
                    output.Add("```mermaid");
                    for (var index = 0; index < content.Count; index++)
                    {
                        var mermaidLine = content[index];
                        if (quadrant)
                        {
                            mermaidLine = FixQuadrantLine(mermaidLine);
                        }
                        if (mindmap)
                        {
                            // This reads the original content, not the quadrant result. The first
                            // line decides the diagram type, so a block is never both quadrant and
                            // mindmap.
                            mermaidLine = FixMindmapLine(content, index);
                        }
                        output.Add(mermaidLine);
                    }
                    output.Add("```");
                    output.Add("");
                }
                i = block.End;
                continue;
            }

            // Stray bare fences left after a repair are handled here. A bare fence with only
            // blanks after it up to the end is dropped. Two in a row, blanks allowed between, are
            // dropped together with those blanks. A lone bare fence followed by text falls through
            // and is copied as an ordinary fenced block below.
            if (broke && BareFence.IsMatch(line))
            {
                var next = NextNonBlank(lines, i + 1);
                if (next >= lines.Length)
                {
                    i++;
                    continue;
                }
                if (BareFence.IsMatch(lines[next]))
                {
                    i = next + 1;
                    continue;
                }
            }

            // Other fenced blocks are copied whole, as the first pass skips them, so their fences
            // never pair with a stray one and a Mermaid example inside stays as written.
            if (AnyFence.IsMatch(line) && !MarkdownShell.IsMatch(line))
            {
                var end = SkipFencedBlock(lines, i);
                output.AddRange(lines[i..end]);
                i = end;
                continue;
            }

            output.Add(line);
            i++;
        }

        var result = string.Join('\n', output);
        // Comparing with the normalized text means a run that changed nothing returns the caller's
        // original string with its own line endings.
        return result == normalized ? markdown : result;
    }

    /// <summary>
    /// End is the index just past the lines the block consumed. Content holds the diagram lines,
    /// right-trimmed and without blanks.
    /// </summary>
    private sealed class BlockScan
    {
        public int End;
        public bool Broken;
        public List<string> Content = [];
    }

    private static BlockScan CollectBlock(string[] lines, int start)
    {
        var scan = new BlockScan();

        // Head: blanks + diagram lines before the first fence-ish line.
        var i = start + 1;
        while (i < lines.Length)
        {
            var line = lines[i];
            if (line.Trim().Length == 0) { i++; continue; }
            if (BareFence.IsMatch(line)) { break; }
            if (IsInfoFence(line) || IsHardStop(line)) { scan.End = i; return scan; }
            scan.Content.Add(line.TrimEnd());
            i++;
        }
        // No bare fence before the end of the file, so the block runs to the end and is not
        // broken.
        if (i >= lines.Length) { scan.End = i; return scan; }

        // Walk the lines below the first bare fence; the block counts as broken
        // only when two bare fences follow each other there.
        var pending = new List<string>();
        var prevWasFence = false;
        var consecutivePair = false;
        var end = lines.Length;

        // Past the first bare fence, lines are gathered until an info fence or a hard stop. For
        // example, diagram, ```, text, ```, ``` sets consecutivePair, so text joins Content and
        // all three fences are consumed.
        for (var j = i + 1; j < lines.Length; j++)
        {
            var line = lines[j];
            if (line.Trim().Length == 0) { continue; }

            if (BareFence.IsMatch(line))
            {
                if (prevWasFence) { consecutivePair = true; }
                prevWasFence = true;
                continue;
            }

            prevWasFence = false;
            if (IsInfoFence(line) || IsHardStop(line))
            {
                end = j;
                break;
            }
            pending.Add(line.TrimEnd());
        }

        // Without a back-to-back pair, the first bare fence is the normal closer and End points
        // just past it.
        if (!consecutivePair)
        {
            scan.End = i + 1;
            return scan;
        }

        scan.Broken = true;
        scan.Content.AddRange(pending);
        scan.End = end;
        return scan;
    }

    private static int NextNonBlank(string[] lines, int i)
    {
        while (i < lines.Length && lines[i].Trim().Length == 0) { i++; }
        return i;
    }

    private static int SkipFencedBlock(string[] lines, int start)
    {
        // The closer must use the opener's character in a run at least as long, with only
        // whitespace after it. For example, a ```` opener needs four or more backticks. An
        // unclosed fence runs to the end of the document.
        var trimmed = lines[start].TrimStart();
        var fenceChar = trimmed[0];
        var len = trimmed.TakeWhile(c => c == fenceChar).Count();
        for (var i = start + 1; i < lines.Length; i++)
        {
            var line = lines[i].TrimStart();
            var run = line.TakeWhile(c => c == fenceChar).Count();
            if (run >= len && line[run..].Trim().Length == 0)
            {
                return i + 1;
            }
        }
        return lines.Length;
    }

    private static bool IsInfoFence(string line)
    {
        var match = AnyFence.Match(line);
        return match.Success && match.Groups[1].Value.Trim().Length > 0;
    }

    /// <summary>
    /// A line ends a block scan if it starts with #, | or &gt;, is a horizontal rule or list item,
    /// or contains ** or a backtick.
    /// </summary>
    private static bool IsHardStop(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0) { return false; }
        if (trimmed[0] is '#' or '|' or '>') { return true; }
        if (HorizontalRule.IsMatch(line) || ListItem.IsMatch(line)) { return true; }
        return trimmed.Contains("**") || trimmed.Contains('`');
    }

    private static bool IsQuadrant(IReadOnlyList<string> content)
    {
        return content.Count > 0 && content[0].TrimStart().StartsWith("quadrantChart", StringComparison.Ordinal);
    }

    private static bool IsMindmap(IReadOnlyList<string> content)
    {
        return content.Count > 0 && content[0].TrimStart().StartsWith("mindmap", StringComparison.Ordinal);
    }

    // A mindmap whose lines below the root all start flush has lost its indentation.
    private static bool MindmapNeedsIndent(IReadOnlyList<string> content)
    {
        // This needs the header, the root and at least one more line, and every line after the
        // root must start with a non-space character.
        return IsMindmap(content) && content.Count >= 3
            && content.Skip(2).All(l => l.Length > 0 && !char.IsWhiteSpace(l[0]));
    }

    private static string FixMindmapLine(IReadOnlyList<string> content, int index)
    {
        if (index < 2)
        {
            return content[index];
        }

        // Indent lines below the root two spaces deeper than the root.
        var indent = content[1].TakeWhile(char.IsWhiteSpace).Count();
        // For example, a root indented two spaces puts every later line at four spaces, so all
        // children land at one depth.
        return new string(' ', indent + 2) + content[index].TrimStart();
    }

    private static bool QuadrantNeedsFix(string line)
    {
        // The comparison is against the trimmed line, so surrounding whitespace alone does not
        // count as needing a fix.
        return FixQuadrantLine(line) != line.Trim();
    }

    private static string FixQuadrantLine(string line)
    {
        var trimmed = line.Trim();

        var axis = QuadrantAxis.Match(trimmed);
        if (axis.Success)
        {
            // Each axis end is quoted on its own. For example, x-axis Größe --> Höhe becomes
            // x-axis "Größe" --> "Höhe".
            var ends = axis.Groups[2].Value.Split(["-->"], StringSplitOptions.None);
            return axis.Groups[1].Value + " " + string.Join(" --> ", ends.Select(p => QuoteIfNonAscii(p.Trim())));
        }

        var name = QuadrantName.Match(trimmed);
        if (name.Success)
        {
            return name.Groups[1].Value + " " + QuoteIfNonAscii(name.Groups[2].Value);
        }

        var point = QuadrantPoint.Match(trimmed);
        if (point.Success)
        {
            var raw = point.Groups[1].Value.Trim();
            var quoted = QuoteIfNonAscii(raw);
            // A data point is rewritten only when its label got quoted. The coordinate part, such
            // as : [0.3, 0.6], is kept verbatim.
            if (quoted != raw)
            {
                return quoted + point.Groups[2].Value;
            }
        }

        return trimmed;
    }

    private static string QuoteIfNonAscii(string text)
    {
        // Text already starting with a quote is left as is. Otherwise any character above 127
        // triggers quoting, with inner quotes backslash-escaped.
        if (text.Length == 0 || text.StartsWith('"'))
        {
            return text;
        }
        return text.Any(c => c > 127) ? "\"" + text.Replace("\"", "\\\"") + "\"" : text;
    }
}
