/*
 * Checks MediaWikiExporter.Convert on whole Markdown strings against the full expected wikitext.
 */
using MDEditor.Export;
using Xunit;

namespace MDEditor.Tests;

public class MediaWikiExporterTests
{
    [Fact]
    public void ConvertsHeadingsListsFencedCodeAndInlineFormats()
    {
        // Asterisks inside the fence stay literal. Those in inline code become &#42; so they
        // cannot turn italic. The unclosed sh fence is still closed at the end.
        var md = "## Title\n- a\n  - b\n1. c\n```python\nx = 1  # *kept*\n```\n"
            + "**b** and *i*, `c`, `2*3*4`, ![alt](p.png) [t](http://u)\n```sh\nunclosed";

        Assert.Equal(
            "== Title ==\n* a\n** b\n# c\n<syntaxhighlight lang=\"python\">\nx = 1  # *kept*\n</syntaxhighlight>\n"
            + "'''b''' and ''i'', <code>c</code>, <code>2&#42;3&#42;4</code>, [[File:p.png|alt]] [http://u t]\n"
            + "<syntaxhighlight lang=\"sh\">\nunclosed\n</syntaxhighlight>",
            MediaWikiExporter.Convert(md));
    }

    [Fact]
    public void ConvertsATableWithHeaderRowAndClosesItBeforeAFence()
    {
        // The alignment row gives no output, the pipe inside backticks does not split its cell,
        // and the empty cell becomes a bare "| ".
        var md = "| Name | Code |\n|---|:---:|\n| pipe | `a|b` |\n| | y |\n| **bold** | x |\n```sh\nls\n```";

        Assert.Equal(
            "{| class=\"wikitable\"\n! Name\n! Code\n|-\n| pipe\n| <code>a|b</code>\n|-\n| \n| y\n|-\n| '''bold'''\n| x\n|}\n"
            + "<syntaxhighlight lang=\"sh\">\nls\n</syntaxhighlight>",
            MediaWikiExporter.Convert(md));
    }
}
