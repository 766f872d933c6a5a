/*
 * Exports Markdown to a .docx with WordExporter and checks the Word body. The checks cover
 * highlighted code cells, tables with header and alignment, Mermaid pictures sized to the page,
 * and math as OfficeMath or as plain text when the LaTeX fails. MarkdownMathNormalizer,
 * LatexToOmml and CodeHighlighter are also tested directly.
 */
using System.Buffers.Binary;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MDEditor.Export;
using Xunit;
using Extent = DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent;
using OfficeMath = DocumentFormat.OpenXml.Math.OfficeMath;

namespace MDEditor.Tests;

public class WordExportTests
{
    /// <summary>The sample that the program's export self-test writes.</summary>
    private const string Sample = "# 导出测试\n\n这是一段 **粗体** 和 *斜体* 以及 `行内代码` 的测试 text。\n\n行内公式 $E=mc^2$ 测试。\n\n$$\n\\frac{a}{b} + \\sqrt{x_1^2}\n$$\n\n> 引用块测试\n\n```python\ndef greet():\n    # 注释\n    print('hello')\n    $$ 原样保留\n```\n\n| 名称 | 值 |\n|---|---|\n| A | $E=mc^2$ |\n\n- 列表项一\n- 列表项二\n\n1. 有序一\n2. 有序二\n\n---\n\n[链接](https://example.com)\n";

    private static Body Export(string markdown, IReadOnlyList<byte[]>? images = null)
    {
        // A unique temp file keeps calls apart. The body is deep-cloned so it outlives the
        // disposed document, and the file is deleted even when the export throws.
        var path = Path.Combine(Path.GetTempPath(), $"mdeditor-word-{Guid.NewGuid():N}.docx");
        try
        {
            WordExporter.Export(markdown, path, images);
            using var document = WordprocessingDocument.Open(path, false);
            return (Body)document.MainDocumentPart!.Document!.Body!.CloneNode(true);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Sample_CodeIsAHighlightedWhiteCellKeptWordForWord_AndTableMathIsOfficeMath()
    {
        var body = Export(Sample);

        // The code block is the cell with white shading. Each source line is its own paragraph,
        // with indentation and $$ kept rather than read as math.
        var codeCell = body.Descendants<TableCell>().First(cell => cell.TableCellProperties?.GetFirstChild<Shading>()?.Fill?.Value == "FFFFFF");
        Assert.Equal(["def greet():", "    # 注释", "    print('hello')", "    $$ 原样保留"], codeCell.Elements<Paragraph>().Select(p => p.InnerText));
        var colors = codeCell.Descendants<Run>().Select(run => run.RunProperties?.Color?.Val?.Value).Distinct();
        // At least three colours besides the two excluded values show that tokens were coloured
        // separately.
        Assert.True(colors.Count(color => color is not null and not "161B22" and not "E6EDF3") >= 3);
        Assert.NotEmpty(body.Elements<Table>().SelectMany(table => table.Descendants<TableCell>()).SelectMany(cell => cell.Descendants<OfficeMath>()));
    }

    [Fact]
    public void Table_SeparatorSetsBoldHeaderAndAlignment_PipeLinesWithoutOneStayParagraphs()
    {
        // The data row has only two cells, so the third comes out empty; :--, :-: and --: give
        // left, centre and right.
        var rows = Assert.Single(Export("| L | C | R |\n|:--|:-:|--:|\n| 1 | 2 |").Elements<Table>()).Elements<TableRow>().ToList();
        Assert.All(rows[0].Descendants<Run>(), run => Assert.NotNull(run.RunProperties?.Bold));
        Assert.Null(rows[1].Descendants<Run>().First().RunProperties?.Bold);
        Assert.Equal([JustificationValues.Left, JustificationValues.Center, JustificationValues.Right],
            rows[1].Elements<TableCell>().Select(cell => cell.Descendants<Justification>().Single().Val!.Value));
        Assert.Equal(["1", "2", ""], rows[1].Elements<TableCell>().Select(cell => cell.InnerText));

        var plain = Export("| not | a table\n| x |");
        Assert.Empty(plain.Elements<Table>());
        Assert.Equal(["| not | a table", "| x |"], plain.Elements<Paragraph>().Select(p => p.InnerText));
        // No table, so the page keeps Word's default instead of landscape.
        Assert.Null(plain.GetFirstChild<SectionProperties>());
    }

    [Fact]
    public void Mermaid_PictureSitsInsideItsBookmarkFittedToThePage_BlockWithoutPictureStaysCode()
    {
        var png = new byte[24];
        // Width 2000 and height 1000 go at byte offsets 16 and 20, where a PNG header holds them.
        BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(16), 2000);
        BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(20), 1000);

        // Pictures pair with Mermaid blocks in order. The empty array for the second block leaves
        // it as a code cell with no bookmark.
        var body = Export("```mermaid\ngraph TD\n```\n\n```mermaid\ngraph LR\n```", [png, []]);

        var start = Assert.Single(body.Descendants<BookmarkStart>());
        Assert.Equal("wx_mermaid_1", start.Name?.Value);
        var inside = start.ElementsAfter().TakeWhile(element => element is not BookmarkEnd).ToList();
        var extent = inside.SelectMany(element => element.Descendants<Extent>()).Single();
        // The 2000-wide picture is scaled to 9000 * 635 across and half that down, keeping its 2:1
        // shape.
        Assert.Equal((9000 * 635L, 9000 * 635L / 2), (extent.Cx!.Value, extent.Cy!.Value));
        Assert.Equal(start.Id?.Value, start.ElementsAfter().OfType<BookmarkEnd>().Single().Id?.Value);
        Assert.Equal("graph LR", body.Descendants<TableCell>().Single().InnerText);
        Assert.DoesNotContain("graph TD", body.InnerText);
    }

    [Fact]
    public void MathNormalizer_RewritesParenAndBracketDelimiters_ButNotInCode()
    {
        var text = "a \\(x^2\\) b \\[\\frac{1}{2}\\] c `\\(k\\)`\n```\n\\(d\\)\n```\n";
        // \(..\) becomes $..$ and \[..\] becomes a $$ block on its own lines; inline code and
        // fenced code stay as written.
        Assert.Equal("a $x^2$ b \n$$\n\\frac{1}{2}\n$$\n c `\\(k\\)`\n```\n\\(d\\)\n```\n", MarkdownMathNormalizer.Normalize(text));
    }

    [Theory]
    [InlineData(@"\frac{a}{b", "ab")]
    [InlineData(@"\begin{foo} \frac{\alpha}{x+1} \end{foo}", "α/(x+1)")]
    public void UnparseableLatex_GivesNull_AndTheExportWritesItsPlainText(string latex, string plainText)
    {
        Assert.Null(LatexToOmml.Convert(latex));
        var body = Export("$$\n" + latex + "\n$$");
        Assert.Empty(body.Descendants<OfficeMath>());
        // When conversion fails, the block becomes one plain paragraph; for example, the \alpha
        // fraction shows as α/(x+1).
        Assert.Equal(plainText, body.Elements<Paragraph>().Single().InnerText);
    }

    [Fact]
    public void DisplayMath_FormulaOnTheOpeningLineStaysInTheBlock()
    {
        var math = Assert.Single(Export("$$\\frac{a}{b}\n+ c\n$$").Descendants<OfficeMath>());
        Assert.Single(math.Descendants<DocumentFormat.OpenXml.Math.Fraction>());
        // Spaces are dropped from the math text, so the second line ends as +c.
        Assert.EndsWith("+c", math.InnerText);
    }

    [Fact]
    public void Highlighter_BlockCommentKeepsItsColourOnTheNextLine()
    {
        var highlighter = new CodeHighlighter("c");
        var first = highlighter.Highlight("int x; /* open");
        var second = highlighter.Highlight("  still */ int y;");

        Assert.Equal("  still */ int y;", string.Concat(second.Select(span => span.Text)));
        Assert.Equal(new CodeSpan("  still */", first[^1].Color), second[0]);
        Assert.Equal(first[0].Color, second.Single(span => span.Text == "int").Color);
    }
}
