/*
 * Wraps body HTML that was rendered elsewhere in a complete page and writes it to disk. Both
 * writers go through Page and differ only in where the KaTeX stylesheet link points and which CSS
 * is embedded. The standalone export copies KaTeX's stylesheet and fonts beside the file and links
 * them by a relative path. The print page links an absolute appassets URL and adds print rules.
 */
using System.IO;
using System.Net;

namespace MDEditor.Export;

/// <summary>
/// Wraps the editor's rendered HTML in a complete page: a standalone export with KaTeX's stylesheet
/// and fonts beside it, or the print preview's page that takes KaTeX from the app's assets host.
/// </summary>
public static class HtmlExporter
{
    /// <summary>
    /// Resolved from the app's base directory on every access. If the stylesheet or fonts folder is
    /// missing there, File.Copy or Directory.GetFiles throws.
    /// </summary>
    static string KatexFolder => Path.Combine(AppContext.BaseDirectory, "Assets", "vditor", "dist", "js", "katex");

    const string ExportCss = """
        body { margin: 0; background: #fff; color: #24292e; font: 16px/1.7 "Segoe UI", "Microsoft YaHei", sans-serif; }
        main { max-width: 860px; margin: 0 auto; padding: 32px 40px; }
        h1, h2, h3, h4, h5, h6 { margin: 1.2em 0 .6em; line-height: 1.3; }
        h1, h2 { border-bottom: 1px solid #eaecef; padding-bottom: .3em; }
        a { color: #0969da; }
        img, svg { max-width: 100%; }
        code { font-family: Consolas, "Courier New", monospace; background: #f3f4f6; padding: .1em .3em; border-radius: 3px; }
        pre { background: #f6f8fa; padding: 12px 16px; border-radius: 4px; overflow-x: auto; }
        pre code { background: none; padding: 0; }
        blockquote { margin: 0 0 1em; padding: 0 1em; color: #57606a; border-left: 4px solid #d0d7de; }
        table { border-collapse: collapse; margin: 0 0 1em; }
        th, td { border: 1px solid #d0d7de; padding: 6px 12px; }
        th { background: #f6f8fa; }
        hr { border: 0; border-top: 1px solid #d0d7de; }
        .katex-display { overflow-x: auto; overflow-y: hidden; }
        .hljs-comment, .hljs-quote { color: #6a737d; font-style: italic; }
        .hljs-keyword, .hljs-selector-tag, .hljs-literal, .hljs-type, .hljs-meta { color: #d73a49; }
        .hljs-string, .hljs-regexp, .hljs-attr, .hljs-symbol { color: #032f62; }
        .hljs-number, .hljs-built_in, .hljs-variable, .hljs-params { color: #005cc5; }
        .hljs-title, .hljs-section, .hljs-name, .hljs-selector-class { color: #6f42c1; }
        """;

    const string PrintCss = """
        @page { size: A4; margin: 18mm 16mm; }
        @media print {
            main { max-width: none; padding: 0; }
            pre { white-space: pre-wrap; overflow: visible; }
            pre, blockquote, table, img, svg, .katex-display { break-inside: avoid; }
            h1, h2, h3, h4, h5, h6 { break-after: avoid; }
        }
        """;

    /// <summary>Writes <c>&lt;name&gt;.html</c> and, beside it, <c>&lt;name&gt;.assets/</c> with KaTeX's stylesheet and fonts.</summary>
    public static void WriteHtml(string bodyHtml, string title, string path)
    {
        // For C:\docs\My Notes.html this yields My Notes.assets, a sibling folder of the HTML
        // file. GetFullPath ensures that a bare file name still has a directory.
        string assetsName = Path.GetFileNameWithoutExtension(path) + ".assets";
        string assets = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, assetsName);
        Directory.CreateDirectory(Path.Combine(assets, "fonts"));
        // Overwriting lets a repeated export refresh the earlier copies instead of failing. The
        // fonts subfolder mirrors the source katex folder's layout, so the stylesheet finds them
        // relative to itself.
        File.Copy(Path.Combine(KatexFolder, "katex.min.css"), Path.Combine(assets, "katex.min.css"), true);
        foreach (string font in Directory.GetFiles(Path.Combine(KatexFolder, "fonts")))
            File.Copy(font, Path.Combine(assets, "fonts", Path.GetFileName(font)), true);
        // The folder name is percent-escaped for use as a relative href: My Notes.assets becomes
        // My%20Notes.assets/katex.min.css.
        File.WriteAllText(path, Page(bodyHtml, title, Uri.EscapeDataString(assetsName) + "/katex.min.css", ExportCss));
    }

    /// <summary>Writes the print preview's page, linking KaTeX from https://appassets/; no assets folder.</summary>
    public static void WritePrintHtml(string bodyHtml, string title, string path) =>
        File.WriteAllText(path, Page(bodyHtml, title, "https://appassets/vditor/dist/js/katex/katex.min.css", ExportCss + PrintCss));

    /// <summary>
    /// Single-$ raw interpolation: the CSS braces cause no trouble because they arrive through the
    /// {css} value, not the template text.
    /// </summary>
    static string Page(string bodyHtml, string title, string katexHref, string css) => $"""
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset="utf-8">
        <title>{WebUtility.HtmlEncode(title)}</title>
        <link rel="stylesheet" href="{katexHref}">
        <style>
        {css}
        </style>
        </head>
        <body>
        <main>
        {bodyHtml}
        </main>
        </body>
        </html>
        """;
}
