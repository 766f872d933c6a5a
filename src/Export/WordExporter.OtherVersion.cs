/*
 * Converts Markdown text into a .docx package with the OpenXML SDK. Export creates the package and
 * a default style, then hands the body to MarkdownToDocx. MarkdownToDocx walks the lines once as a
 * small state machine: fenced code, $$ math and table regions consume several lines, and every
 * other line is routed to an Add* helper that appends paragraphs or tables to the body. Inline
 * text in paragraphs, list items and HTML cells goes through AddFormattedRunCore with the shared
 * InlinePatterns. Headings are collected in a separate first pass so that a [TOC] line can link to
 * bookmarks that are only created later. The page is switched to A4 landscape only when the
 * pipe-table helper reports true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

// Explicit aliases for the WordprocessingML element types and the Office Math container
using OfficeMath = DocumentFormat.OpenXml.Math.OfficeMath;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Body = DocumentFormat.OpenXml.Wordprocessing.Body;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;

namespace MDEditor.Export;

/// <summary>
/// Word 导出器 - 使用 OpenXML SDK 将 Markdown 转换为 docx
/// 支持: 标题层级、有序/无序列表、粗体/斜体、代码块+语法高亮色、表格、引用、分隔线、LaTeX公式(OMML)
/// </summary>
public static partial class WordExporter
{
    /// <summary>
    /// Font sizes in half-points, indexed by heading level minus one: "48" is 24 pt for level 1,
    /// down to "26", which is 13 pt for level 6. GetHeadingLevel never returns more than 6, so the
    /// index stays in range.
    /// </summary>
    private static readonly string[] HeadingSizes = { "48", "40", "36", "32", "28", "26" };
    /// <summary>
    /// Order matters, because the first anchored match wins. Code comes first, so $ and * inside
    /// backticks stay literal, and bold comes before italic, so "**x**" is not read as italic. The
    /// math lookarounds keep single-$ matching off $$ sequences.
    /// </summary>
    private static readonly (Regex openMark, Regex closeMark, string type)[] InlinePatterns = CreatePatterns(new[]
    {
        ("`([^`]+)`", "code"),
        (@"(?<!\$)\$([^$\n]+?)\$(?!\$)", "math"),
        (@"\*\*([^*]+)\*\*", "bold"),
        (@"(?<!\*)\*([^*]+)\*(?!\*)", "italic"),
    });
    /// <summary>
    /// Matches a line made only of pipes, dashes, colons and whitespace, such as "| --- | :-: |".
    /// </summary>
    private static readonly Regex SeparatorRowRegex = new(@"^\s*\|[-:|\s]+\|\s*$", RegexOptions.Compiled);
    /// <summary>
    /// The marker must be followed by whitespace, so a line starting with "**bold**" is not taken
    /// as a bullet item.
    /// </summary>
    private static readonly Regex UnorderedListRegex = new(@"^[\s]*[-*+][\s]", RegexOptions.Compiled);
    /// <summary>
    /// Requires digits, a dot and then whitespace: "1. item" matches, but "1.5 kg" does not.
    /// </summary>
    private static readonly Regex OrderedListRegex = new(@"^[\s]*\d+\.[\s]", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the fence run of three or more backticks or tildes, after at most three leading
    /// spaces. Group 2 is the rest of the line: the info string on an opening fence, which must be
    /// blank on a closing fence.
    /// </summary>
    private static readonly Regex CodeFenceRegex = new(@"^ {0,3}(`{3,}|~{3,})(.*)$", RegexOptions.Compiled);

    /// <summary>
    /// Compiles every marker twice. The \A version tests for a match exactly at the current
    /// position, and the unanchored version finds where the next possible match starts.
    /// </summary>
    private static (Regex openMark, Regex closeMark, string type)[] CreatePatterns((string marker, string type)[] patterns)
    {
        return patterns
            .Select(p => (
                new Regex(@"\A" + p.marker, RegexOptions.Compiled),
                new Regex(p.marker, RegexOptions.Compiled),
                p.type))
            .ToArray();
    }

    /// <summary>
    /// 将 Markdown 文本内容写入 Word (.docx) 文件
    /// </summary>
    public static void Export(string mdText, string filepath, IReadOnlyList<byte[]>? mermaidImages = null)
    {
        // All later parsing, including $$ detection and inline $ patterns, works on the
        // normalizer's output rather than on the raw text.
        mdText = MarkdownMathNormalizer.Normalize(mdText);
        using var doc = WordprocessingDocument.Create(filepath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        // The document part needs a Body in place before the styles and the content are added.
        mainPart.Document = new Document(new Body());

        // 定义基础样式 - 微软雅黑，为 docx 设置合适的中文字体
        var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
        // Only the East Asian font is set in the document defaults; Latin text keeps Word's
        // built-in default font.
        stylesPart.Styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts { EastAsia = "Microsoft YaHei" }
                    )
                )
            )
        );

        // The Body was created two lines above, so the null-forgiving operator cannot fail here.
        var body = mainPart.Document.Body!;

        // Sizes are in twentieths of a point: 16838 x 11906 is 297 x 210 mm, and a 1000 margin is
        // about 0.69 inch. Without this SectionProperties, Word falls back to its default page
        // setup.
        if (MarkdownToDocx(mainPart, body, mdText, mermaidImages))
        {
            // A4 landscape
            body.Append(new SectionProperties(
                new PageSize { Width = 16838, Height = 11906, Orient = PageOrientationValues.Landscape },
                new PageMargin { Top = 1000, Bottom = 1000, Left = 1000U, Right = 1000U }
            ));
        }

        // Saving writes the document part before the using declaration disposes the package.
        mainPart.Document.Save();
    }

    /// <summary>
    /// 主转换逻辑 - 解析 Markdown 并写入 OpenXML
    /// </summary>
    private static bool MarkdownToDocx(MainDocumentPart mainPart, Body body, string mdText, IReadOnlyList<byte[]>? mermaidImages)
    {
        // Splitting only on '\n' leaves a trailing '\r' on CRLF input; it is stripped per line
        // further down.
        var lines = mdText.Split('\n');
        // The TOC needs every heading, including those after the [TOC] line. Anchors only resolve
        // because this pass and the main loop's ++headingId both number headings 1, 2, 3 in
        // document order.
        var headings = CollectHeadings(lines);
        int headingId = 0;
        // Counts mermaid fences already closed, so the Nth mermaid block is offered image number
        // N.
        int mermaidIndex = 0;

        bool inCodeBlock = false;
        string codeLanguage = "";
        char codeFence = '\0';
        int codeFenceLength = 0;
        var codeLines = new List<string>();
        // Maps list nesting level to the last number used. Any non-list block clears it, so the
        // next ordered list restarts at 1.
        var orderedCounters = new Dictionary<int, int>();  // level -> counter
        // Set once any pipe table is emitted; Export uses it to choose landscape pages.
        bool hasTable = false;
        int i = 0;

        while (i < lines.Length)
        {
            // Only the '\r' is removed, so code lines keep their original indentation and trailing
            // spaces.
            string? line = lines[i].TrimEnd('\r');
            string trimmed = line.Trim();

            // Fenced code block opening/closing. Markdown also supports longer
            // fences and ~~~; keep the closing delimiter independent from the
            // optional language identifier on the opening fence.
            if (inCodeBlock)
            {
                // A fence closes only with the same character, at least the same length, and
                // nothing after it. For example, inside a ```` block a ``` line is kept as code,
                // and ~~~ never closes a backtick fence.
                var closeMatch = CodeFenceRegex.Match(line);
                if (closeMatch.Success &&
                    closeMatch.Groups[1].Value[0] == codeFence &&
                    closeMatch.Groups[1].Length >= codeFenceLength &&
                    closeMatch.Groups[2].Value.Trim().Length == 0)
                {
                    // A mermaid block falls back to a plain code block when TryAddMermaidImage
                    // returns false.
                    if (!codeLanguage.Equals("mermaid", StringComparison.OrdinalIgnoreCase) ||
                        !TryAddMermaidImage(mainPart, body, mermaidImages, mermaidIndex + 1))
                        AddCodeBlock(body, codeLines, codeLanguage);
                    // The index advances even when the image fallback was used, so later mermaid
                    // blocks still map to their own images.
                    if (codeLanguage.Equals("mermaid", StringComparison.OrdinalIgnoreCase))
                        mermaidIndex++;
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

            // TOC
            if (trimmed.Equals("[TOC]", StringComparison.OrdinalIgnoreCase))
            {
                // The TOC is inserted at the spot where the [TOC] line appears.
                AddTableOfContents(body, headings);
                i++;
                continue;
            }

            // HTML table block. An opening <table> row may contain several
            // cells on one line, so handle the full HTML table block here.
            if (trimmed.StartsWith("<table", StringComparison.OrdinalIgnoreCase))
            {
                // Lines are collected through the first one that contains </table>. If there is
                // none, the rest of the document is taken as the table.
                var tableHtml = new StringBuilder();
                while (i < lines.Length)
                {
                    tableHtml.AppendLine(lines[i]);
                    if (lines[i].Contains("</table>", StringComparison.OrdinalIgnoreCase))
                    {
                        i++;
                        break;
                    }
                    i++;
                }
                AddHtmlTable(body, tableHtml.ToString());
                continue;
            }

            // Code fence opening
            var codeFenceMatch = CodeFenceRegex.Match(line);
            // This test runs before the empty-line check, and the fence may be indented by up to
            // three spaces.
            if (codeFenceMatch.Success)
            {
                orderedCounters.Clear();
                inCodeBlock = true;
                codeFence = codeFenceMatch.Groups[1].Value[0];
                codeFenceLength = codeFenceMatch.Groups[1].Length;
                // Only the first word of the info string is kept: "```python title=x" gives
                // "python", and a bare fence gives "".
                codeLanguage = codeFenceMatch.Groups[2].Value.Trim().Split([' ', '\t'])[0];
                i++;
                continue;
            }

            // Display math: $$formula$$ or multi-line $$..$$
            if (trimmed.StartsWith("$$"))
            {
                orderedCounters.Clear();
                // The length > 4 guard keeps "$$" and "$$$" out of the single-line branch, because
                // they also end with "$$". "$$x$$" (length 5) is the shortest single-line formula.
                if (trimmed.Length > 4 && trimmed.EndsWith("$$"))
                {
                    // Single line: $$formula$$
                    string latex = trimmed[2..^2].Trim();
                    if (latex.Length > 0)
                        AddDisplayMath(body, latex);
                    i++;
                }
                else
                {
                    // Multi-line; text after the opening "$$" is its first line
                    var mathLines = new List<string>();
                    // For "$$ a+b", the text " a+b" becomes the first formula line. A bare "$$"
                    // adds nothing here.
                    if (!trimmed.EndsWith("$$")) mathLines.Add(trimmed[2..]);
                    i++;
                    // Any later line that starts with "$$" closes the block; text after it on that
                    // line is dropped. With no closing line, every remaining line becomes part of
                    // the formula.
                    while (i < lines.Length && !lines[i].Trim().StartsWith("$$"))
                    {
                        mathLines.Add(lines[i]);
                        i++;
                    }
                    // Skips the closing line only when one was found.
                    if (i < lines.Length) i++;
                    if (mathLines.Count > 0)
                        AddDisplayMath(body, string.Join('\n', mathLines).Trim());
                }
                continue;
            }

            // Empty line
            if (trimmed.Length == 0)
            {
                // Blank lines emit nothing and leave orderedCounters alone, so ordered items
                // separated by blank lines keep counting.
                i++;
                continue;
            }

            // Headings
            int headingLevel = GetHeadingLevel(line);
            if (headingLevel > 0)
            {
                orderedCounters.Clear();
                AddHeading(body, line[(headingLevel + 1)..], headingLevel, ++headingId);
                i++;
                continue;
            }

            // Blockquote
            if (trimmed.StartsWith('>'))
            {
                // Only one '>' is removed, so ">> x" renders as "> x". The quote text is written
                // literally, without inline formatting.
                orderedCounters.Clear();
                AddQuote(body, trimmed[1..].Trim());
                i++;
                continue;
            }

            // Horizontal rule
            if (trimmed == "---" || trimmed == "***" || trimmed == "___")
            {
                orderedCounters.Clear();
                // The rule is drawn as 50 underscore characters in a plain paragraph, not as a
                // paragraph border.
                body.Append(new Paragraph(
                    new Run(MakeText(new string('_', 50)))
                ));
                i++;
                continue;
            }

            // Table
            if (trimmed.StartsWith('|'))
            {
                orderedCounters.Clear();
                var tableLines = new List<string>();
                // Takes every consecutive line whose trimmed form starts with '|' as one table.
                while (i < lines.Length && lines[i].Trim().StartsWith('|'))
                {
                    tableLines.Add(lines[i]);
                    i++;
                }
                hasTable |= AddTable(body, tableLines);
                continue;
            }

            // Unordered list
            if (UnorderedListRegex.IsMatch(line))
            {
                // Leading whitespace length, with a tab counting as one character. Two characters
                // make one level: 0–1 gives level 0, 2–3 gives level 1, and 4 gives level 2.
                int indent = line.Length - line.TrimStart().Length;
                // The count of 1 removes just the leading whitespace and marker, keeping any later
                // "- " inside the content.
                string content = UnorderedListRegex.Replace(line, "", 1);
                AddListItem(body, content, indent / 2, false, orderedCounters);
                i++;
                continue;
            }

            // Ordered list
            if (OrderedListRegex.IsMatch(line))
            {
                int indent = line.Length - line.TrimStart().Length;
                string content = OrderedListRegex.Replace(line, "", 1);
                AddListItem(body, content, indent / 2, true, orderedCounters);
                i++;
                continue;
            }

            // Regular paragraph
            orderedCounters.Clear();
            var para = new Paragraph();
            AddFormattedRun(para, line);
            body.Append(para);
            i++;
        }

        // Handle unclosed code block - dump remaining content
        if (inCodeBlock)
        {
            // An unclosed fence is still emitted, using every line after the opening fence as its
            // content.
            if (!codeLanguage.Equals("mermaid", StringComparison.OrdinalIgnoreCase) ||
                !TryAddMermaidImage(mainPart, body, mermaidImages, mermaidIndex + 1))
                AddCodeBlock(body, codeLines, codeLanguage);
        }

        return hasTable;
    }

    /// <summary>
    /// Tries one to six hashes followed by a space. "#title" and seven hashes both return 0 and
    /// fall through to a normal paragraph.
    /// </summary>
    private static int GetHeadingLevel(string line)
    {
        for (int level = 1; level <= 6; level++)
        {
            if (line.StartsWith(new string('#', level) + " "))
                return level;
        }
        return 0;
    }

    /// <summary>
    /// Applies the same fence open and close rules as MarkdownToDocx, so headings inside code
    /// blocks are not listed. An unclosed fence hides every later heading. Each Id is the 1-based
    /// position in the list.
    /// </summary>
    private static List<(int Level, string Text, int Id)> CollectHeadings(string[] lines)
    {
        var headings = new List<(int Level, string Text, int Id)>();
        char activeFence = '\0';
        int activeFenceLength = 0;

        foreach (string rawLine in lines)
        {
            string line = rawLine.TrimEnd('\r');
            var fenceMatch = CodeFenceRegex.Match(line);
            if (activeFence != '\0')
            {
                if (fenceMatch.Success &&
                    fenceMatch.Groups[1].Value[0] == activeFence &&
                    fenceMatch.Groups[1].Length >= activeFenceLength &&
                    fenceMatch.Groups[2].Value.Trim().Length == 0)
                {
                    activeFence = '\0';
                }
                continue;
            }
            if (fenceMatch.Success)
            {
                activeFence = fenceMatch.Groups[1].Value[0];
                activeFenceLength = fenceMatch.Groups[1].Length;
                continue;
            }

            int level = GetHeadingLevel(line);
            if (level > 0)
                headings.Add((level, line[(level + 1)..], headings.Count + 1));
        }

        return headings;
    }

    #region Math (OMML)

    /// <summary>
    /// Tries three levels. OMML from LatexToOmml.Convert is used when it returns non-null, the
    /// ConvertSimple text is used when it returns null, and any exception yields the raw "$latex$"
    /// in Cambria Math. The catch builds a fresh paragraph, so nothing half-built from the try
    /// block reaches the body.
    /// </summary>
    private static void AddDisplayMath(Body body, string latex)
    {
        try
        {
            var para = new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = JustificationValues.Center }
                )
            );
            string? omml = LatexToOmml.Convert(latex);
            if (omml != null)
            {
                // The converter's string is passed as the OfficeMath element's outer XML.
                para.AppendChild(new OfficeMath(omml));
            }
            else
            {
                para.AppendChild(new Run(MakeText(LatexToOmml.ConvertSimple(latex))));
            }
            body.Append(para);
        }
        catch
        {
            var para = new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = JustificationValues.Center }
                ),
                new Run(
                    new RunProperties(new RunFonts { Ascii = "Cambria Math", HighAnsi = "Cambria Math" }),
                    MakeText("$" + latex + "$")
                )
            );
            body.Append(para);
        }
    }

    /// <summary>
    /// Same three-level fallback as AddDisplayMath, but it appends into the running paragraph. The
    /// raw-text fallback sets no font.
    /// </summary>
    private static void AddInlineMath(Paragraph paragraph, string latex)
    {
        try
        {
            string? omml = LatexToOmml.Convert(latex);
            if (omml != null)
            {
                paragraph.AppendChild(new OfficeMath(omml));
            }
            else
            {
                paragraph.AppendChild(new Run(MakeText(LatexToOmml.ConvertSimple(latex))));
            }
        }
        catch
        {
            paragraph.AppendChild(new Run(MakeText("$" + latex + "$")));
        }
    }

    #endregion

    #region Code Block (syntax-highlighted, gray border)

    /// <summary>
    /// A code block is a one-row, one-cell table. Width 5000 Pct means 100%, because Pct is
    /// measured in fiftieths of a percent. Border Size 4 is half a point, since it is counted in
    /// eighths. The GridColumn value of 9000 twips is only the nominal grid width.
    /// </summary>
    private static void AddCodeBlock(Body body, List<string> codeLines, string language)
    {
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

        var cell = new TableCell(
            new TableCellProperties(
                new TableCellWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new Shading { Val = ShadingPatternValues.Clear, Fill = "FFFFFF" }
            )
        );

        // One highlighter instance serves every line of the block.
        var highlighter = new CodeHighlighter(language);

        // An empty block still gets one empty line, so the cell holds a paragraph, which a Word
        // table cell requires.
        var displayLines = codeLines.Count > 0 ? codeLines : new List<string> { "" };
        foreach (string code in displayLines)
        {
            var para = new Paragraph(
                new ParagraphProperties(
                    new SpacingBetweenLines { Before = "0", After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto },
                    new Indentation { Left = "160", Right = "160" }
                )
            );

            var spans = highlighter.Highlight(code);
            foreach (var span in spans)
            {
                // Each highlighted span becomes its own run carrying the span's colour. FontSize
                // 20 is 10 pt, and NoProof keeps the spell checker off code.
                para.Append(new Run(
                    new RunProperties(
                        new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas", EastAsia = "Microsoft YaHei" },
                        new NoProof(),
                        new Color { Val = span.Color },
                        new FontSize { Val = "20" }
                    ),
                    MakeText(span.Text)
                ));
            }

            cell.Append(para);
        }

        table.Append(new TableRow(cell));
        body.Append(table);
    }

    #endregion

    #region Heading with Bookmark

    /// <summary>
    /// Formatting is direct bold and size, with no heading style. The 0-based OutlineLevel still
    /// makes the paragraph a heading in Word's outline and navigation pane.
    /// </summary>
    private static void AddHeading(Body body, string text, int level, int id)
    {
        var hPara = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { Before = "240", After = "120" },
                new OutlineLevel { Val = level - 1 }
            )
        );

        // The bookmark name must match the wx_heading_{Id} anchor used in AddTableOfContents. The
        // same id is reused on BookmarkEnd, which pairs the two tags.
        hPara.Append(new BookmarkStart { Name = $"wx_heading_{id}", Id = id.ToString() });

        // The heading text is written literally, so markers like "**" in a heading are not
        // interpreted.
        var hRun = new Run(
            new RunProperties(
                new Bold(),
                new FontSize { Val = HeadingSizes[level - 1] }
            ),
            MakeText(text)
        );

        hPara.Append(hRun);
        hPara.Append(new BookmarkEnd { Id = id.ToString() });

        body.Append(hPara);
    }

    #endregion

    #region Table of Contents

    /// <summary>
    /// Builds a static list of internal hyperlinks rather than a Word TOC field, so it needs no
    /// field update in Word. Each level beyond 1 indents by 280 twips: level 3 gets 560.
    /// </summary>
    private static void AddTableOfContents(Body body, List<(int Level, string Text, int Id)> headings)
    {
        body.Append(new Paragraph(
            new Run(new RunProperties(new Bold()), MakeText("目录"))));

        foreach (var heading in headings)
        {
            var tocPara = new Paragraph(
                new ParagraphProperties(
                    new Indentation { Left = ((heading.Level - 1) * 280).ToString() }
                ),
                new Hyperlink(
                    new Run(
                        new RunProperties(
                            new Color { Val = "0563C1" },
                            new Underline { Val = UnderlineValues.Single }
                        ),
                        MakeText(heading.Text)
                    )
                )
                {
                    // The anchor targets the bookmark that AddHeading places around the heading
                    // with the same Id.
                    Anchor = $"wx_heading_{heading.Id}",
                    History = true
                }
            );
            body.Append(tocPara);
        }
    }

    #endregion

    #region Block Quote

    /// <summary>
    /// The text is indented 432 twips (0.3 inch) on both sides and shown as grey italic.
    /// </summary>
    private static void AddQuote(Body body, string text)
    {
        var quotePara = new Paragraph(
            new ParagraphProperties(
                new Indentation { Left = "432", Right = "432" }
            ),
            new Run(
                new RunProperties(
                    new Italic(),
                    new Color { Val = "6A737D" }
                ),
                MakeText(text)
            )
        );
        body.Append(quotePara);
    }

    #endregion

    #region List Item

    /// <summary>
    /// For ordered items, the counter at this level increases and deeper levels are dropped. For
    /// example, "1. a" gives 1, "  1. b" gives 1 at level 1, "2. c" gives 2, and a later "  1. d"
    /// starts again at 1. Bullets never touch the counters. Indentation is 360 twips per level,
    /// starting at 360 for level 0.
    /// </summary>
    private static void AddListItem(Body body, string text, int level, bool ordered, Dictionary<int, int> orderedCounters)
    {
        string prefix;
        if (ordered)
        {
            orderedCounters[level] = orderedCounters.GetValueOrDefault(level) + 1;
            foreach (int key in orderedCounters.Keys.Where(k => k > level).ToList())
                orderedCounters.Remove(key);
            prefix = orderedCounters[level] + ". ";
        }
        else
        {
            prefix = "• ";
        }

        var para = new Paragraph(
            new ParagraphProperties(
                new Indentation { Left = (360 * (level + 1)).ToString() }
            ),
            new Run(MakeText(prefix))
        );

        // The prefix is its own plain run; only the item text after it gets inline formatting.
        AddFormattedRun(para, text);
        body.Append(para);
    }

    #endregion

    #region Inline Formatting

    private static void AddFormattedRun(Paragraph paragraph, string text)
    {
        // Both entry points use the same InlinePatterns.
        AddFormattedRunCore(paragraph, text, InlinePatterns);
    }

    private static void AddFormattedRunToCell(Paragraph paragraph, string text)
    {
        AddFormattedRunCore(paragraph, text, InlinePatterns);
    }

    /// <summary>
    /// At each position the anchored patterns are tried in order, and a hit emits one formatted run
    /// and skips the whole match. Otherwise, plain text runs up to the earliest unanchored match.
    /// For "a **b** c": "a " is plain (bold found at index 2), then "b" is bold and pos jumps by 5,
    /// then " c" is plain. Text with an opening marker but no closing one ends as plain text.
    /// </summary>
    private static void AddFormattedRunCore(
        Paragraph paragraph,
        string text,
        (Regex openMark, Regex closeMark, string type)[] patterns)
    {
        if (text.Length == 0) return;

        int pos = 0;
        while (pos < text.Length)
        {
            // Try to match pattern start at current position
            bool matched = false;
            // Both regex variants run on this substring, so lookbehinds cannot see the character
            // before pos.
            string remaining = text[pos..];

            foreach (var (openMark, _, type) in patterns)
            {
                var m = openMark.Match(remaining);
                if (m.Success)
                {
                    string content = m.Groups[1].Value;
                    switch (type)
                    {
                        case "code":
                            paragraph.Append(
                                CodeRun(content)
                            );
                            break;
                        case "math":
                            AddInlineMath(paragraph, content);
                            break;
                        case "bold":
                            paragraph.Append(
                                new Run(
                                    new RunProperties(new Bold()),
                                    MakeText(content)
                                )
                            );
                            break;
                        case "italic":
                            paragraph.Append(
                                new Run(
                                    new RunProperties(new Italic()),
                                    MakeText(content)
                                )
                            );
                            break;
                    }
                    pos += m.Length;
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                // Plain text: find next special pattern start
                int nextSpecial = text.Length;
                foreach (var (_, closeMark, _) in patterns)
                {
                    var m = closeMark.Match(remaining);
                    if (m.Success)
                        nextSpecial = Math.Min(nextSpecial, pos + m.Index);
                }

                paragraph.Append(
                    new Run(MakeText(text[pos..nextSpecial]))
                );
                pos = nextSpecial;
            }
        }
    }

    #endregion

    #region Table

    /// <summary>
    /// Render an HTML table block: parse row/cell/span attributes and inline
    /// content, then emit native Word rows, gridSpans and vertical merges.
    /// </summary>
    private static void AddHtmlTable(Body body, string html)
    {
        // Each <tr> yields its <td>/<th> cells, and header cells are treated like data cells. <br>
        // becomes "\n", other tags are stripped, entities are decoded and the text is trimmed.
        // Span values below 1 are raised to 1, and rows without cells are dropped.
        var rows = Regex.Matches(html, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(row => Regex.Matches(row.Groups[1].Value, @"<t[dh]\b([^>]*)>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Select(cell => (
                    Text: System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(cell.Groups[2].Value, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", "")).Trim(),
                    Colspan: Math.Max(1, ParseHtmlSpan(cell.Groups[1].Value, "colspan")),
                    Rowspan: Math.Max(1, ParseHtmlSpan(cell.Groups[1].Value, "rowspan"))))
                .ToList())
            .Where(row => row.Count > 0)
            .ToList();
        if (rows.Count == 0) return;

        // The column count is the largest sum of colspans in any single row, without counting
        // columns filled by rowspans from above.
        int maxColumns = rows.Max(row => row.Sum(cell => cell.Colspan));
        // Divides 9000 twips among the columns with a 1200 minimum: 3 columns give 3000 each, and
        // 10 columns give 1200 instead of 900.
        int columnWidth = Math.Max(1200, 9000 / maxColumns);
        var table = new Table(
            new TableProperties(
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }
                )
            ),
            new TableGrid(Enumerable.Range(0, maxColumns).Select(_ => new GridColumn { Width = columnWidth.ToString() }))
        );

        // Keyed by the start column of a rowspan cell: how many more rows it covers, and its width
        // in columns.
        var activeMerges = new Dictionary<int, (int Remaining, int Colspan)>();
        // Example: row 1 is <td rowspan=2>A</td><td>B</td> and row 2 is <td>C</td>. Row 1 emits A
        // as a Restart at column 0 and stores (1,1), then B. Row 2 emits an empty Continue at
        // column 0, drops the entry, then places C at column 1.
        foreach (var sourceRow in rows)
        {
            var row = new TableRow();
            int column = 0;
            int sourceCell = 0;
            while (column < maxColumns)
            {
                if (activeMerges.TryGetValue(column, out var merge))
                {
                    // A merged cell's vertical content is carried by the
                    // originating vMerge restart cell above it. Continue cells
                    // are intentionally empty, avoiding duplicated text.
                    row.Append(MakeHtmlCell("", merge.Colspan, MergedCellValues.Continue, columnWidth));
                    if (merge.Remaining == 1) activeMerges.Remove(column);
                    else activeMerges[column] = (merge.Remaining - 1, merge.Colspan);
                    column += merge.Colspan;
                    continue;
                }

                // When a source row runs out of cells, the Word row ends early instead of being
                // padded.
                if (sourceCell >= sourceRow.Count) break;
                var cell = sourceRow[sourceCell++];
                // A colspan that would run past the grid is cut to the columns left.
                int colSpan = Math.Min(cell.Colspan, maxColumns - column);
                row.Append(MakeHtmlCell(cell.Text, colSpan, cell.Rowspan > 1 ? MergedCellValues.Restart : null, columnWidth));
                if (cell.Rowspan > 1) activeMerges[column] = (cell.Rowspan - 1, colSpan);
                column += colSpan;
            }
            table.Append(row);
        }

        body.Append(table);
        // The trailing empty paragraph stops Word from joining this table with a table that
        // directly follows it.
        body.Append(new Paragraph());
    }

    /// <summary>
    /// Parse a numeric span attribute (colspan/rowspan) from an HTML cell's attributes.
    /// Returns 1 when the attribute is missing or not a number.
    /// </summary>
    private static int ParseHtmlSpan(string attributes, string name)
    {
        // Accepts quoted or unquoted digits, such as colspan=2 or colspan="2". A value too large
        // for int fails TryParse and also gives 1.
        var m = Regex.Match(attributes, @"\b" + name + @"\s*=\s*['""]?(\d+)", RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups[1].Value, out var value) ? value : 1;
    }

    /// <summary>
    /// The width is in twips, spanning colSpan grid columns. GridSpan is only added for spans above
    /// 1, and VerticalMerge only for Restart or Continue cells.
    /// </summary>
    private static TableCell MakeHtmlCell(string text, int colSpan, MergedCellValues? merge, int columnWidth)
    {
        var properties = new TableCellProperties(
            new TableCellWidth { Width = (columnWidth * colSpan).ToString(), Type = TableWidthUnitValues.Dxa });
        if (colSpan > 1) properties.Append(new GridSpan { Val = colSpan });
        if (merge is not null) properties.Append(new VerticalMerge { Val = merge.Value });
        var paragraph = new Paragraph();
        // A <br> came through as "\n", so the lines are kept apart by a line break.
        var cellLines = text.Split('\n');
        for (int k = 0; k < cellLines.Length; k++)
        {
            // A Break run separates each line after the first.
            if (k > 0) paragraph.Append(new Run(new Break()));
            AddFormattedRunToCell(paragraph, cellLines[k]);
        }
        // The cell always holds a paragraph, even when the text is empty and no runs were added.
        return new TableCell(properties, paragraph);
    }

    /// <summary>
    /// 可视字符数 - 近似渲染后长度，供 AddTable 比较
    /// </summary>
    private static int VisibleCellLength(string cell)
    {
        // 近似: 去除 $ 和花括号, \命令 算1字符
        var noCmds = Regex.Replace(cell, @"\\[A-Za-z]+", "x");
        return noCmds.Replace("$", "").Replace("{", "").Replace("}", "").Trim().Length;
    }

    /// <summary>
    /// Removes one outer pipe at each end, then splits on pipes outside backtick pairs: "| a |
    /// `x|y` |" gives "a" and "`x|y`". A final cell with no characters at all, as in "|a||", adds
    /// no entry.
    /// </summary>
    private static List<string> ParseCells(string line)
    {
        line = line.Trim();
        if (line.StartsWith('|')) line = line[1..];
        if (line.EndsWith('|')) line = line[..^1];

        // 拆分单元格，但忽略反引号内的管道符
        var cells = new List<string>();
        var cur = new StringBuilder();
        bool inCode = false;
        foreach (char c in line)
        {
            if (c == '`') { inCode = !inCode; cur.Append(c); continue; }
            if (c == '|' && !inCode)
            {
                cells.Add(cur.ToString().Trim());
                cur.Clear();
            }
            else
            {
                cur.Append(c);
            }
        }
        if (cur.Length > 0) cells.Add(cur.ToString().Trim());
        return cells;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Inline code is 9 pt Consolas (size 18 half-points) in a dark grey, with no shading.
    /// </summary>
    private static Run CodeRun(string content)
    {
        return new Run(
            new RunProperties(
                new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" },
                new Color { Val = "24292E" },
                new FontSize { Val = "18" }
            ),
            MakeText(content)
        );
    }

    /// <summary>
    /// Preserve keeps leading and trailing spaces, which Word would otherwise drop. Plain slices
    /// such as "a " depend on that spacing being kept.
    /// </summary>
    private static Text MakeText(string text)
    {
        return new Text(text) { Space = SpaceProcessingModeValues.Preserve };
    }

    #endregion
}
