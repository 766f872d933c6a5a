/*
 * Converts Markdown text into a .docx file with the Open XML SDK. Export creates the package and
 * default styles, then MarkdownToDocx walks the lines once as a small state machine. Each block it
 * recognises (fenced code or Mermaid, display math, HTML and pipe tables, headings, quotes, rules,
 * lists, paragraphs) goes to an Add* method that appends paragraphs or tables to the body. Inline
 * text passes through AddFormattedRunCore, which splits it into plain, code, math, bold and italic
 * runs. Headings are gathered in a pre-pass so a [TOC] line can link to bookmarks that are written
 * later; state carried between blocks lives in locals of MarkdownToDocx.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OfficeMath = DocumentFormat.OpenXml.Math.OfficeMath;

namespace MDEditor.Export;

public static partial class WordExporter
{
    /// <summary>
    /// Run font sizes for heading levels 1 to 6, in half-points as OOXML FontSize expects, so "48"
    /// gives a 24 pt level-1 heading and "26" a 13 pt level-6 one.
    /// </summary>
    private static readonly string[] HeadingSizes = ["48", "40", "36", "32", "28", "26"];

    /// <summary>
    /// Order matters: the formatter tries these in sequence at each position, so code spans win
    /// over math and emphasis, and bold is tried before italic so "**x**" is not read as two
    /// italics. The lookarounds keep "$$" and "**" from being taken as single-delimiter math or
    /// italic.
    /// </summary>
    private static readonly (Regex Start, Regex Contains, string Type)[] InlinePatterns =
        CreatePatterns(
        [
            (@"`([^`]+)`", "code"),
            (@"(?<!\$)\$([^$\n]+?)\$(?!\$)", "math"),
            (@"\*\*([^*]+)\*\*", "bold"),
            (@"(?<!\*)\*([^*]+)\*(?!\*)", "italic")
        ]);

    /// <summary>
    /// Matches a pipe-table row built only from pipes, dashes, colons and whitespace, such as
    /// "|---|:--:|".
    /// </summary>
    private static readonly Regex SeparatorRowRegex = new(@"^\s*\|[-:|\s]+\|\s*$", RegexOptions.Compiled);
    /// <summary>
    /// A list marker needs whitespace after it, so "*bold*" or "-1" at the start of a line is not
    /// taken as a list item.
    /// </summary>
    private static readonly Regex UnorderedListRegex = new(@"^[\s]*[-*+][\s]", RegexOptions.Compiled);
    private static readonly Regex OrderedListRegex = new(@"^[\s]*\d+\.[\s]", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the fence run (three or more backticks or tildes, indented at most three spaces)
    /// and group 2 is the rest of the line, the info string on an opening fence.
    /// </summary>
    private static readonly Regex CodeFenceRegex = new(@"^ {0,3}(`{3,}|~{3,})(.*)$", RegexOptions.Compiled);

    /// <summary>
    /// Each pattern is compiled twice: the \A-anchored copy tests for a match exactly at the
    /// current position, and the unanchored copy finds where the next formatted span starts.
    /// </summary>
    private static (Regex Start, Regex Contains, string Type)[] CreatePatterns((string Pattern, string Type)[] patterns) =>
        patterns.Select(p => (
            new Regex(@"\A" + p.Pattern, RegexOptions.Compiled),
            new Regex(p.Pattern, RegexOptions.Compiled),
            p.Type
        )).ToArray();

    public static void Export(string mdText, string filepath, IReadOnlyList<byte[]>? mermaidImages = null)
    {
        // Normalizing first means both the heading pre-pass and the main loop see the same text.
        mdText = MarkdownMathNormalizer.Normalize(mdText);
        using var doc = WordprocessingDocument.Create(filepath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());

        // Default styles
        var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
        // Gives every run an East Asian font by default, so CJK characters in any block share one
        // typeface unless a run overrides it.
        stylesPart.Styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts { EastAsia = "Microsoft YaHei" }
                    )
                )
            )
        );

        var body = mainPart.Document.Body!;
        // Page setup is added only when a pipe table was emitted. The section properties go last
        // in the body, where OOXML expects the final section's settings: 16838 by 11906 twips is
        // A4 turned sideways, and the margins are 1000 twips.
        if (MarkdownToDocx(mainPart, body, mdText, mermaidImages))
        {
            // Landscape A4
            body.Append(new SectionProperties(
                new PageSize { Width = 16838U, Height = 11906U, Orient = PageOrientationValues.Landscape },
                new PageMargin { Top = 1000, Bottom = 1000, Left = 1000U, Right = 1000U }
            ));
        }
        // Save writes the part before the using declaration disposes and closes the package.
        mainPart.Document.Save();
    }

    private static bool MarkdownToDocx(MainDocumentPart mainPart, Body body, string mdText, IReadOnlyList<byte[]>? mermaidImages)
    {
        // Lines are split on '\n' only; each line then has a trailing '\r' trimmed, so CRLF input
        // works too.
        var lines = mdText.Split('\n');
        var headings = CollectHeadings(lines);
        int headingId = 0;
        int mermaidIndex = 0;
        int i = 0;
        bool inCodeBlock = false;
        var codeLines = new List<string>();
        string codeLang = "";
        char codeFence = '\0';
        int codeFenceLength = 0;
        // Cleared by every block kind except list items and blank lines, so a list interrupted by
        // a blank line keeps counting while any other block restarts it at 1.
        var listCounters = new Dictionary<int, int>(); // indent_level -> counter
        // Reported to Export, which switches to landscape only when this is true.
        bool hasTable = false;

        while (i < lines.Length)
        {
            var line = lines[i].TrimEnd('\r');
            var stripped = line.Trim();

            // Code block handling
            if (inCodeBlock)
            {
                // A closing fence must use the opening character, be at least as long, and carry
                // no info string. For example "````" closes "```", but "~~~" does not.
                var fenceMatch = CodeFenceRegex.Match(line);
                if (fenceMatch.Success &&
                    fenceMatch.Groups[1].Value[0] == codeFence &&
                    fenceMatch.Groups[1].Length >= codeFenceLength &&
                    fenceMatch.Groups[2].Value.Trim().Length == 0)
                {
                    // A Mermaid block becomes an image when TryAddMermaidImage succeeds, using a
                    // 1-based index; any other language, or a failed image, falls back to a
                    // highlighted code block.
                    if (!codeLang.Equals("mermaid", StringComparison.OrdinalIgnoreCase) ||
                        !TryAddMermaidImage(mainPart, body, mermaidImages, mermaidIndex + 1))
                    {
                        AddCodeBlock(body, codeLines, codeLang);
                    }

                    // The index advances for every Mermaid block, even one rendered as code, so
                    // the n-th Mermaid block always asks for image n.
                    if (codeLang.Equals("mermaid", StringComparison.OrdinalIgnoreCase))
                    {
                        mermaidIndex++;
                    }
                    codeLines.Clear();
                    inCodeBlock = false;
                }
                else
                {
                    codeLines.Add(line);
                }
                i++;
                continue;
            }

            // [TOC] directive
            if (stripped.Equals("[TOC]", StringComparison.OrdinalIgnoreCase))
            {
                // The headings list was collected before the loop, so a [TOC] placed above its
                // headings still lists them.
                AddTableOfContents(body, headings);
                i++;
                continue;
            }

            // HTML table block
            if (stripped.StartsWith("<table", StringComparison.OrdinalIgnoreCase))
            {
                // Gathers raw lines through the first one containing "</table>"; without that tag
                // the rest of the document is consumed as table HTML.
                var html = new StringBuilder();
                while (i < lines.Length)
                {
                    html.AppendLine(lines[i]);
                    if (lines[i].Contains("</table>", StringComparison.OrdinalIgnoreCase)) { i++; break; }
                    i++;
                }
                AddHtmlTable(body, html.ToString());
                continue;
            }

            // Fenced code block
            var startMatch = CodeFenceRegex.Match(line);
            if (startMatch.Success)
            {
                listCounters.Clear();
                inCodeBlock = true;
                codeFence = startMatch.Groups[1].Value[0];
                codeFenceLength = startMatch.Groups[1].Length;
                // Only the first word of the info string is kept as the language, so "```mermaid
                // title" gives "mermaid".
                codeLang = startMatch.Groups[2].Value.Trim().Split(' ', '\t')[0];
                i++;
                continue;
            }

            // Display math block $$...$$
            if (stripped.StartsWith("$$"))
            {
                listCounters.Clear();
                // The length check keeps a bare "$$" (and "$$$$") on the multi-line path.
                // "$$a+b$$" has length 7 and yields latex "a+b" here.
                if (stripped.Length > 4 && stripped.EndsWith("$$"))
                {
                    var latex = stripped[2..^2].Trim();
                    if (latex.Length > 0) AddDisplayMath(body, latex);
                    i++; continue;
                }
                var mathLines = new List<string>();
                // Text after an opening "$$" is the block's first line.
                if (!stripped.EndsWith("$$")) mathLines.Add(stripped[2..]);
                i++;
                // Collects lines until one whose trimmed form starts with "$$"; that closing line
                // is consumed whole.
                while (i < lines.Length && !lines[i].Trim().StartsWith("$$")) { mathLines.Add(lines[i]); i++; }
                if (i < lines.Length) i++; // skip closing $$
                if (mathLines.Count > 0) AddDisplayMath(body, string.Join('\n', mathLines).Trim());
                continue;
            }

            // Empty line
            if (stripped.Length == 0)
            {
                i++;
                continue;
            }

            // Headings
            int level = GetHeadingLevel(line);
            // GetHeadingLevel tests the untrimmed line, so an indented "# x" falls through to
            // later checks. The text starts after the hashes and one space: "## Title" gives
            // "Title".
            if (level > 0)
            {
                listCounters.Clear();
                // headingId counts from 1 in the order headings are emitted; AddHeading builds
                // bookmark names from it that the TOC entries from CollectHeadings refer to by
                // their own ids.
                AddHeading(body, line[(level + 1)..], level, ++headingId);
                i++;
                continue;
            }

            // Blockquote
            if (stripped.StartsWith('>'))
            {
                listCounters.Clear();
                // Only one leading '>' is removed, and the quote text gets no inline formatting.
                AddQuote(body, stripped[1..].Trim());
                i++;
                continue;
            }

            // Horizontal rule
            if (stripped == "---" || stripped == "***" || stripped == "___")
            {
                listCounters.Clear();
                // A rule is drawn as a paragraph of 50 underscores, not as a border.
                body.Append(new Paragraph(new Run(MakeText(new string('_', 50)))));
                i++;
                continue;
            }

            // Markdown table
            if (stripped.StartsWith('|'))
            {
                listCounters.Clear();
                var tableLines = new List<string>();
                // Every consecutive line starting with '|' belongs to the same table, separator
                // row included.
                while (i < lines.Length && lines[i].Trim().StartsWith('|'))
                {
                    tableLines.Add(lines[i]);
                    i++;
                }
                if (AddTable(body, tableLines)) hasTable = true;
                continue;
            }

            // Unordered list
            if (UnorderedListRegex.IsMatch(line))
            {
                // Two spaces of indent make one nesting level: four spaces give level 2, while a
                // tab counts as one character and gives level 0.
                int indent = line.Length - line.TrimStart().Length;
                string text = UnorderedListRegex.Replace(line, "", 1);
                AddListItem(body, text, indent / 2, false, listCounters);
                i++; continue;
            }

            // Ordered list
            if (OrderedListRegex.IsMatch(line))
            {
                int indent = line.Length - line.TrimStart().Length;
                string text = OrderedListRegex.Replace(line, "", 1);
                AddListItem(body, text, indent / 2, true, listCounters);
                i++; continue;
            }

            // Regular text
            listCounters.Clear();
            var para = new Paragraph();
            AddFormattedRun(para, line);
            body.Append(para);
            i++;
        }

        // Handle unclosed code block
        if (inCodeBlock)
        {
            // A fence still open at the end of input is flushed the same way a closed one would
            // be, so its lines are not lost.
            if (!codeLang.Equals("mermaid", StringComparison.OrdinalIgnoreCase) ||
                !TryAddMermaidImage(mainPart, body, mermaidImages, mermaidIndex + 1))
            {
                AddCodeBlock(body, codeLines, codeLang);
            }
        }

        return hasTable;
    }

    private static int GetHeadingLevel(string line)
    {
        for (int level = 1; level <= 6; level++)
        {
            // Tries one to six hashes; "####### x" and "#x" both return 0.
            if (line.StartsWith(new string('#', level) + " ")) return level;
        }
        return 0;
    }

    /// <summary>
    /// Applies the same fence-closing rule as the main loop, so '#' lines inside fenced code are
    /// not counted. Ids run 1, 2, 3 in document order, taken from the list size before each add.
    /// </summary>
    private static List<(int Level, string Text, int Id)> CollectHeadings(string[] lines)
    {
        var headings = new List<(int, string, int)>();
        var fenceCharacter = '\0';
        int fenceLength = 0;

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');
            var fenceMatch = CodeFenceRegex.Match(line);
            if (fenceCharacter != '\0')
            {
                if (fenceMatch.Success &&
                    fenceMatch.Groups[1].Value[0] == fenceCharacter &&
                    fenceMatch.Groups[1].Length >= fenceLength &&
                    fenceMatch.Groups[2].Value.Trim().Length == 0)
                {
                    fenceCharacter = '\0';
                }
                continue;
            }

            if (fenceMatch.Success)
            {
                fenceCharacter = fenceMatch.Groups[1].Value[0];
                fenceLength = fenceMatch.Groups[1].Length;
                continue;
            }

            int level = GetHeadingLevel(line);
            if (level > 0) headings.Add((level, line[(level + 1)..], headings.Count + 1));
        }
        return headings;
    }

    /// <summary>
    /// Prefers real OMML from LatexToOmml.Convert, then ConvertSimple's plain text when Convert
    /// returns null, and raw LaTeX when either throws.
    /// </summary>
    private static void AddDisplayMath(Body body, string latex)
    {
        try
        {
            var p = new Paragraph(new ParagraphProperties(
                new Justification { Val = JustificationValues.Center }
            ));
            var ommlXml = LatexToOmml.Convert(latex);
            if (ommlXml != null)
            {
                // The OfficeMath(string) constructor takes the converter's output as outer XML, so
                // it must be a whole oMath element.
                p.AppendChild(new OfficeMath(ommlXml));
            }
            else
            {
                p.AppendChild(new Run(MakeText(LatexToOmml.ConvertSimple(latex))));
            }
            body.Append(p);
        }
        catch
        {
            // Fallback: show the raw LaTeX between $ signs in a math font
            var p = new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = JustificationValues.Center }
                ),
                new Run(
                    new RunProperties(new RunFonts { Ascii = "Cambria Math", HighAnsi = "Cambria Math" }),
                    MakeText($"${latex}$")
                )
            );
            body.Append(p);
        }
    }

    /// <summary>
    /// Same fallback chain as AddDisplayMath, but appended inside the current paragraph, with no
    /// centering and no math font on the error path.
    /// </summary>
    private static void AddInlineMath(Paragraph paragraph, string latex)
    {
        try
        {
            var ommlXml = LatexToOmml.Convert(latex);
            if (ommlXml != null)
            {
                paragraph.AppendChild(new OfficeMath(ommlXml));
            }
            else
            {
                paragraph.AppendChild(new Run(MakeText(LatexToOmml.ConvertSimple(latex))));
            }
        }
        catch
        {
            paragraph.AppendChild(new Run(MakeText($"${latex}$")));
        }
    }

    private static void AddCodeBlock(Body body, List<string> codeLines, string language)
    {
        // A code block is a one-cell, one-row table. Pct widths are in fiftieths of a percent, so
        // 5000 is full width; border size 4 is in eighths of a point.
        var table = new Table(
            new TableProperties(
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Color = "D0D7DE", Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Color = "D0D7DE", Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Color = "D0D7DE", Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Color = "D0D7DE", Size = 4 }
                )
            ),
            new TableGrid(new GridColumn { Width = "9000" })
        );
        var row = new TableRow();
        var cell = new TableCell(
            new TableCellProperties(
                new TableCellWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new Shading { Val = ShadingPatternValues.Clear, Fill = "FFFFFF" }
            )
        );

        var highlighter = new CodeHighlighter(language);
        // An empty block still writes one empty line, so the cell is never left without a
        // paragraph.
        var codeSource = codeLines.Count > 0 ? codeLines : [""];
        foreach (var codeLine in codeSource)
        {
            var codePara = new Paragraph(new ParagraphProperties(
                new SpacingBetweenLines { Before = "0", After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto },
                new Indentation { Left = "160", Right = "160" }
            ));

            // Each highlighter span becomes its own run carrying its colour. Size 20 half-points
            // is 10 pt, and NoProof turns spell checking off for code.
            foreach (var span in highlighter.Highlight(codeLine))
            {
                codePara.Append(new Run(
                    new RunProperties(
                        new RunFonts
                        {
                            Ascii = "Consolas",
                            HighAnsi = "Consolas",
                            EastAsia = "Microsoft YaHei"
                        },
                        new NoProof(),
                        new Color { Val = span.Color },
                        new FontSize { Val = "20" }
                    ),
                    MakeText(span.Text)
                ));
            }
            cell.Append(codePara);
        }

        row.Append(cell);
        table.Append(row);
        body.Append(table);
        // Separates the table from whatever follows, so a table right after the code stays apart.
        body.Append(new Paragraph());
    }

    private static void AddHeading(Body body, string text, int level, int id)
    {
        // The 0-based outline level puts the heading in Word's navigation pane: level 1 maps to 0.
        var p = new Paragraph(new ParagraphProperties(
            new SpacingBetweenLines { Before = "240", After = "120" },
            new OutlineLevel { Val = level - 1 }
        ));
        // Start and end share the id, which is how Word pairs them; the name is what TOC
        // hyperlinks target as their Anchor.
        p.Append(new BookmarkStart { Name = "wx_heading_" + id, Id = id.ToString() });
        p.Append(new Run(
            new RunProperties(
                new Bold(),
                new FontSize { Val = HeadingSizes[level - 1] }
            ),
            MakeText(text)
        ));
        p.Append(new BookmarkEnd { Id = id.ToString() });
        body.Append(p);
    }

    /// <summary>
    /// Writes static links rather than a Word TOC field, so page numbers are not shown and the list
    /// reflects only the headings passed in.
    /// </summary>
    private static void AddTableOfContents(Body body, List<(int Level, string Text, int Id)> headings)
    {
        body.Append(new Paragraph(new Run(
            new RunProperties(new Bold()),
            MakeText("目录")
        )));

        foreach (var (level, text, id) in headings)
        {
            // Each level adds 280 twips of left indent, so a level-3 entry sits 560 twips in.
            var p = new Paragraph(new ParagraphProperties(new Indentation { Left = ((level - 1) * 280).ToString() }));
            p.Append(new Hyperlink(
                new Run(
                    new RunProperties(
                        new Color { Val = "0563C1" },
                        new Underline { Val = UnderlineValues.Single }
                    ),
                    MakeText(text)
                )
            ) { Anchor = "wx_heading_" + id, History = true });
            body.Append(p);
        }
    }

    private static void AddQuote(Body body, string text)
    {
        var p = new Paragraph(new ParagraphProperties(
            new Indentation { Left = "432", Right = "432" }
        ));
        p.Append(new Run(
            new RunProperties(
                new Italic(),
                new Color { Val = "6A737D" }
            ),
            MakeText(text)
        ));
        body.Append(p);
    }

    private static void AddListItem(Body body, string text, int level, bool ordered, Dictionary<int, int> orderedCounters)
    {
        string prefix;
        if (ordered)
        {
            // Trace: "1. a", "  1. b", "3. c" gives 1, then 1 at level 1, then 2 at level 0. The
            // number written in the source is ignored; only the counter is used.
            orderedCounters[level] = orderedCounters.GetValueOrDefault(level) + 1;
            // Remove deeper-level counters so numbering restarts after returning
            var staleKeys = orderedCounters.Keys.Where(k => k > level).ToList();
            foreach (var k in staleKeys) orderedCounters.Remove(k);
            prefix = orderedCounters[level] + ". ";
        }
        else
        {
            prefix = "• ";
        }

        // Indent is 360 twips per level plus one, so level 0 already sits 360 twips in.
        var p = new Paragraph(new ParagraphProperties(
            new Indentation { Left = (360 * (level + 1)).ToString() }
        ));
        p.Append(new Run(MakeText(prefix)));
        AddFormattedRun(p, text);
        body.Append(p);
    }

    private static void AddFormattedRun(Paragraph paragraph, string text) =>
        AddFormattedRunCore(paragraph, text, InlinePatterns);

    private static void AddFormattedRunToCell(Paragraph paragraph, string text) =>
        AddFormattedRunCore(paragraph, text, InlinePatterns);

    private static void AddFormattedRunCore(Paragraph paragraph, string text,
        (Regex Start, Regex Contains, string Type)[] patterns)
    {
        // Empty input appends nothing, so the caller's paragraph keeps only what it already had.
        if (text.Length == 0) return;
        int pos = 0;
        while (pos < text.Length)
        {
            bool matched = false;
            // The lookbehinds in the patterns see only this substring, so the character before pos
            // is never checked.
            string remaining = text[pos..];
            // At pos the first pattern whose anchored form matches wins, and its whole delimited
            // match is consumed. Trace "a **b** c": no match at 0, the plain run "a " is written,
            // then "**b**" becomes bold "b" and pos jumps by 5.
            foreach (var (startRgx, _, type) in patterns)
            {
                var m = startRgx.Match(remaining);
                if (m.Success)
                {
                    string content = m.Groups[1].Value;
                    switch (type)
                    {
                        case "code":
                            paragraph.Append(CodeRun(content));
                            break;
                        case "math":
                            AddInlineMath(paragraph, content);
                            break;
                        case "bold":
                            paragraph.Append(new Run(
                                new RunProperties(new Bold()),
                                MakeText(content)
                            ));
                            break;
                        case "italic":
                            paragraph.Append(new Run(
                                new RunProperties(new Italic()),
                                MakeText(content)
                            ));
                            break;
                    }
                    // Content inside a match is written as one run and is not scanned again, so
                    // formatting does not nest.
                    pos += m.Length;
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                // Find next formatting occurrence
                int nextPos = text.Length;
                foreach (var (_, containsRgx, _) in patterns)
                {
                    var nextMatch = containsRgx.Match(remaining);
                    // nextMatch.Index is relative to remaining, so pos is added back to get an index
                    // into text.
                    if (nextMatch.Success) nextPos = Math.Min(nextPos, pos + nextMatch.Index);
                }
                paragraph.Append(new Run(MakeText(text[pos..nextPos])));
                pos = nextPos;
            }
        }
    }

    private static void AddHtmlTable(Body body, string html)
    {
        // Each cell's text has <br> turned into '\n', other tags stripped, entities decoded, then
        // trimmed. Rows with no td/th cells are dropped.
        var rows = Regex.Matches(html, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
            .Select(row => Regex.Matches(row.Groups[1].Value, @"<t[dh]\b([^>]*)>(.*?)</t[dh]>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                .Select(cell => (
                    Text: WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(cell.Groups[2].Value, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", "")).Trim(),
                    ColSpan: Math.Max(1, ParseHtmlSpan(cell.Groups[1].Value, "colspan")),
                    RowSpan: Math.Max(1, ParseHtmlSpan(cell.Groups[1].Value, "rowspan"))))
                .ToList())
            .Where(row => row.Count > 0)
            .ToList();
        if (rows.Count == 0) return;
        // Width comes from the widest row counted in colspans: a row "<td colspan=2>" plus one
        // "<td>" needs 3 grid columns.
        int columnCount = rows.Max(row => row.Sum(cell => cell.ColSpan));
        // Widths are in twips: 3 columns get 3000 each, while 10 columns would get 900 and are
        // raised to the 1200 floor.
        int columnWidth = Math.Max(1200, 9000 / columnCount);
        var table = new Table(GridTableProperties());
        table.Append(new TableGrid(Enumerable.Range(0, columnCount).Select(_ => new GridColumn { Width = columnWidth.ToString() })));

        // Keyed by the starting column of a cell with rowspan > 1: how many more rows it covers,
        // and how many columns wide it is.
        var activeSpans = new Dictionary<int, (int Remaining, int ColSpan)>();
        foreach (var row in rows)
        {
            var tableRow = new TableRow();
            int column = 0;
            int sourceIndex = 0;
            // Trace: row 1 "<td rowspan=2>A</td><td>B</td>" restarts a merge at column 0 and
            // records (1, 1). In row 2, column 0 gets a continue cell and the entry is removed,
            // then the row's own first cell fills column 1.
            while (column < columnCount && (sourceIndex < row.Count || activeSpans.Count > 0))
            {
                if (activeSpans.TryGetValue(column, out var active))
                {
                    tableRow.Append(MakeHtmlCell("", active.ColSpan, MergedCellValues.Continue, columnWidth));
                    if (active.Remaining == 1) activeSpans.Remove(column);
                    else activeSpans[column] = (active.Remaining - 1, active.ColSpan);
                    column += active.ColSpan;
                }
                else if (sourceIndex < row.Count)
                {
                    var cell = row[sourceIndex++];
                    // A colspan that would run past the grid is clipped to the columns left in
                    // this row.
                    int span = Math.Min(cell.ColSpan, columnCount - column);
                    tableRow.Append(MakeHtmlCell(cell.Text, span, cell.RowSpan > 1 ? MergedCellValues.Restart : null, columnWidth));
                    if (cell.RowSpan > 1) activeSpans[column] = (cell.RowSpan - 1, span);
                    column += span;
                }
                else break;
            }
            table.Append(tableRow);
        }
        body.Append(table);
        body.Append(new Paragraph());
    }

    private static int ParseHtmlSpan(string attributes, string name)
    {
        var match = Regex.Match(attributes, $@"\b{name}\s*=\s*['""]?(\d+)", RegexOptions.IgnoreCase);
        // A missing attribute, or digits that do not fit an int, give 1. The caller's Math.Max
        // also raises 0 to 1.
        return match.Success && int.TryParse(match.Groups[1].Value, out int value) ? value : 1;
    }

    private static TableCell MakeHtmlCell(string text, int colSpan, MergedCellValues? merge, int columnWidth)
    {
        // Cell width in twips (Dxa) is the column width times the span, and GridSpan tells Word
        // how many grid columns the cell covers.
        var properties = new TableCellProperties(new TableCellWidth { Width = (columnWidth * colSpan).ToString(), Type = TableWidthUnitValues.Dxa });
        if (colSpan > 1) properties.Append(new GridSpan { Val = colSpan });
        if (merge.HasValue) properties.Append(new VerticalMerge { Val = merge.Value });
        var paragraph = new Paragraph();
        // A <br> came through as "\n", so the lines are kept apart by a line break.
        var cellLines = text.Split('\n');
        for (int k = 0; k < cellLines.Length; k++)
        {
            if (k > 0) paragraph.Append(new Run(new Break()));
            AddFormattedRunToCell(paragraph, cellLines[k]);
        }
        return new TableCell(properties, paragraph);
    }

    /// <summary>
    /// Approximates how wide cell text looks once math is rendered. Each \command counts as one
    /// character, and $ and braces are dropped, so "$\alpha{x}$" counts as 2.
    /// </summary>
    private static int VisibleCellLength(string cell) =>
        Regex.Replace(cell, @"\\[A-Za-z]+", "x").Replace("$", "").Replace("{", "").Replace("}", "").Trim().Length;

    /// <summary>
    /// Splits a pipe-table row on '|' outside backtick spans. For example "| a | `x|y` |" gives "a"
    /// and "`x|y`"; an unbalanced backtick keeps the rest of the row in one cell.
    /// </summary>
    private static List<string> ParseCells(string line)
    {
        line = line.Trim();
        if (line.StartsWith('|')) line = line[1..];
        if (line.EndsWith('|')) line = line[..^1];
        var cells = new List<string>();
        var current = new StringBuilder();
        bool inCode = false;
        foreach (char c in line)
        {
            if (c == '`') { inCode = !inCode; current.Append(c); }
            else if (c == '|' && !inCode) { cells.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(c);
        }
        // A final cell is added only if some character follows the last separator, so "|a||"
        // yields just "a".
        if (current.Length > 0) cells.Add(current.ToString().Trim());
        return cells;
    }

    private static Run CodeRun(string content)
    {
        // Inline code is 9 pt (18 half-points) Consolas. Unlike code blocks, it sets no East Asian
        // font.
        return new Run(
            new RunProperties(
                new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" },
                new Color { Val = "24292E" },
                new FontSize { Val = "18" }
            ),
            MakeText(content)
        );
    }

    private static Text MakeText(string text)
    {
        var t = new Text(text);
        // Preserve keeps leading and trailing spaces, which Word would otherwise drop. Plain runs
        // split around formatting, such as "a " before a bold span, depend on it.
        t.Space = SpaceProcessingModeValues.Preserve;
        return t;
    }
}
