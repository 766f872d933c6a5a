using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Windows;

namespace MDEditor.Export;

/// <summary>
/// PDF export via hidden WebView2: the exported HTML page is printed to PDF, with no UI shown.
/// </summary>
public static class PdfExporter
{
    /// <summary>Export HTML to PDF using hidden WebView2</summary>
    public static async Task ExportAsync(string bodyHtml, string title, string pdfPath,
        CoreWebView2Environment env, string? localDir = null)
    {
        // Write the complete HTML page, served via a virtual host
        var tempDir = Path.Combine(Path.GetTempPath(), "mdeditor_print_" + Guid.NewGuid().ToString("N"));
        // A fresh folder per call keeps concurrent exports from sharing one print.html.
        Directory.CreateDirectory(tempDir);
        var htmlPath = Path.Combine(tempDir, "print.html");
        HtmlExporter.WriteHtml(bodyHtml, title, htmlPath);

        // Offscreen host window (must not be zero-size: WebView2 needs a real surface
        //    to rasterize, especially for SVG/KaTeX content)
        var host = new Window
        {
            Width = 900, Height = 1200,
            Left = -10000, Top = -10000,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false,
            ShowActivated = false
        };
        var webView = new WebView2();
        host.Content = webView;
        host.Show();

        // The try starts right after Show, so the host window is closed on every path.
        try
        {
            await webView.EnsureCoreWebView2Async(env);
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping("printres", tempDir,
                CoreWebView2HostResourceAccessKind.Allow);
            if (localDir != null)
                ImageResourceServer.Attach(webView.CoreWebView2, () => localDir);

            var loaded = new TaskCompletionSource<bool>();
            // Subscribed before Navigate so a fast completion is not missed; TrySetResult
            // tolerates a second completion event.
            webView.CoreWebView2.NavigationCompleted += (_, args) => loaded.TrySetResult(args.IsSuccess);
            webView.CoreWebView2.Navigate("https://printres/print.html");

            var done = await Task.WhenAny(loaded.Task, Task.Delay(30000));
            if (done != loaded.Task) throw new TimeoutException("打印页面加载超时，请重试");

            // Wait for fonts/KaTeX before printing
            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", "{\"expression\":\"document.fonts.ready.then(() => 'ok')\",\"awaitPromise\":true}");
            await Task.Delay(200);

            var settings = webView.CoreWebView2.Environment.CreatePrintSettings();
            // Backgrounds stay on so CSS backgrounds print; the browser header and footer are
            // turned off.
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;

            var success = await webView.CoreWebView2.PrintToPdfAsync(pdfPath, settings);
            if (!success || !File.Exists(pdfPath))
                throw new InvalidOperationException("浏览器打印引擎未能生成 PDF");
        }
        finally
        {
            host.Close();
            // Cleanup errors are swallowed so they cannot replace the export's own result or
            // exception.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }
}
