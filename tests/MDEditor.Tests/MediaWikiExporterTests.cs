using MDEditor.Export;
using Xunit;

namespace MDEditor.Tests;

public class MediaWikiExporterTests
{
    [Fact]
    public void ConvertsHeadingsListsFencedCodeAndInlineFormats()
    {
        var md = "## Title\n- a\n  - b\n1. c\n```python\nx = 1  # *kept*\n```\n"
            + "**b** and *i*, `c`, ![alt](p.png) [t](http://u)";

        Assert.Equal(
            "== Title ==\n* a\n** b\n# c\n<syntaxhighlight lang=\"python\">\nx = 1  # *kept*\n</syntaxhighlight>\n"
            + "'''b''' and ''i'', <code>c</code>, [[File:p.png|alt]] [http://u t]",
            MediaWikiExporter.Convert(md));
    }

    [Fact]
    public void ConvertsATableWithHeaderRowAndClosesItBeforeAFence()
    {
        var md = "| Name | Code |\n|---|:---:|\n| pipe | `a|b` |\n| **bold** | x |\n```sh\nls\n```";

        Assert.Equal(
            "{| class=\"wikitable\"\n! Name\n! Code\n|-\n| pipe\n| <code>a|b</code>\n|-\n| '''bold'''\n| x\n|}\n"
            + "<syntaxhighlight lang=\"sh\">\nls\n</syntaxhighlight>",
            MediaWikiExporter.Convert(md));
    }
}
