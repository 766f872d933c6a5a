/*
 * Tests three helpers. MarkdownImportNormalizer folds line ends. ImageResourceServer.ResolvePath
 * maps an mdimg URL to a file under the document folder, or gives null. HtmlExporter has two page
 * writers.
 */
using MDEditor.Export;
using Xunit;

namespace MDEditor.Tests;

public class SupportTests
{
    [Fact]
    public void ImportNormalizerFoldsLineEndsAndDropsBom() =>
        Assert.Equal("a\nb\nc\n\nd", MarkdownImportNormalizer.Normalize("\uFEFFa\r\nb\rc\n\r\nd"));

    [Fact]
    public void ImagePathsResolveInsideTheFolderOnly()
    {
        string folder = Path.Combine(Path.GetTempPath(), "docs");
        Assert.Equal(Path.Combine(folder, "img", "a b.png"), ImageResourceServer.ResolvePath(folder, "https://mdimg/img/a%20b.png"));
        Assert.Null(ImageResourceServer.ResolvePath(folder, "https://mdimg/..%2Fsecret.png"));
        // After decoding, this path leaves the folder for a sibling whose name begins with docs,
        // and it too resolves to null.
        Assert.Null(ImageResourceServer.ResolvePath(folder, "https://mdimg/img%2F..%2F..%2Fdocs2%2Fx.png"));
        Assert.Null(ImageResourceServer.ResolvePath(null, "https://mdimg/a.png"));
    }

    [Fact]
    public void HtmlExportWritesPageAndAssetsAndPrintPageLinksAppAssets()
    {
        // Writes a minimal KaTeX stylesheet and font under the app's Assets folder; these are the
        // files the page export copies.
        string katex = Path.Combine(AppContext.BaseDirectory, "Assets", "vditor", "dist", "js", "katex");
        Directory.CreateDirectory(Path.Combine(katex, "fonts"));
        File.WriteAllText(Path.Combine(katex, "katex.min.css"), ".katex{}");
        File.WriteAllText(Path.Combine(katex, "fonts", "KaTeX_Main-Regular.woff2"), "font");
        string dir = Directory.CreateTempSubdirectory("mdeditor-html-").FullName;

        HtmlExporter.WriteHtml("<p>body</p>", "A & B", Path.Combine(dir, "my doc.html"));
        string page = File.ReadAllText(Path.Combine(dir, "my doc.html"));
        Assert.Contains("<title>A &amp; B</title>", page);
        Assert.Contains("<p>body</p>", page);
        // The assets folder takes the page's file name, and the space in that name is
        // percent-encoded in the href.
        Assert.Contains("href=\"my%20doc.assets/katex.min.css\"", page);
        Assert.True(File.Exists(Path.Combine(dir, "my doc.assets", "katex.min.css")));
        Assert.True(File.Exists(Path.Combine(dir, "my doc.assets", "fonts", "KaTeX_Main-Regular.woff2")));

        HtmlExporter.WritePrintHtml("<p>body</p>", "T", Path.Combine(dir, "print.html"));
        string print = File.ReadAllText(Path.Combine(dir, "print.html"));
        // The print page links the stylesheet through the appassets host instead of copying files
        // beside it.
        Assert.Contains("href=\"https://appassets/vditor/dist/js/katex/katex.min.css\"", print);
        Assert.Contains("@page", print);
        Assert.False(Directory.Exists(Path.Combine(dir, "print.assets")));
        Directory.Delete(dir, true);
    }
}
