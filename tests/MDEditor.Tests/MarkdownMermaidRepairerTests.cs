using Xunit;

namespace MDEditor.Tests;

public class MarkdownMermaidRepairerTests
{
    [Fact]
    public void BrokenBlockTakesTheLinesAboveTheStrayFencePairAndDropsTheShell()
    {
        // The closing fence moved below "B-->C" as two bare fences; a stray pair further down, the
        // markdown shell and its trailing fence go too.
        var md = "```markdown\nIntro\n```mermaid\ngraph TD\nA-->B\n```\nB-->C\n```\n\n```\n## Next\n```\n\n```\nEnd\n```\n";

        Assert.Equal(
            "Intro\n```mermaid\ngraph TD\nA-->B\nB-->C\n```\n\n## Next\nEnd\n",
            MarkdownMermaidRepairer.Repair(md));
    }

    [Fact]
    public void CodeBlocksBelowABrokenBlockKeepTheirFences()
    {
        // A code block's closing fence and the next bare opener are not a stray pair.
        var md = "```mermaid\ngraph TD\n```\nA-->B\n```\n```\n## Next\n```js\nx\n```\n```\nplain\n```\n";

        Assert.Equal(
            "```mermaid\ngraph TD\nA-->B\n```\n\n## Next\n```js\nx\n```\n```\nplain\n```\n",
            MarkdownMermaidRepairer.Repair(md));
    }

    [Fact]
    public void QuadrantChartQuotesNonAsciiNames()
    {
        var md = "```mermaid\nquadrantChart\n  x-axis 低-->高\n  quadrant-1 扩展\n  产品A: [0.3, 0.6]\n  Item B: [0.5, 0.5]\n```\n";

        Assert.Equal(
            "```mermaid\nquadrantChart\nx-axis \"低\" --> \"高\"\nquadrant-1 \"扩展\"\n\"产品A\": [0.3, 0.6]\nItem B: [0.5, 0.5]\n```\n\n",
            MarkdownMermaidRepairer.Repair(md));
    }

    [Fact]
    public void MindmapChildrenGetIndentedBelowTheRoot()
    {
        var md = "```mermaid\nmindmap\n  Root\nChild A\nChild B\n```";

        Assert.Equal(
            "```mermaid\nmindmap\n  Root\n    Child A\n    Child B\n```\n",
            MarkdownMermaidRepairer.Repair(md));
    }

    [Fact]
    public void BalancedBlockIsReturnedAsTheSameInstance()
    {
        // The four-backtick block holds a fence pair that would look broken if it were scanned.
        var md = "````md\r\n```mermaid\r\ngraph TD\r\n```\r\nx\r\n```\r\n```\r\n````\r\n```mermaid\r\ngraph LR\r\nA-->B\r\n```\r\n";

        Assert.Same(md, MarkdownMermaidRepairer.Repair(md));
    }
}
