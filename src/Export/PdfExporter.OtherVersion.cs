/*
 * Renders an HTML body to a PDF file by printing it in a hidden WebView2. ExportAsync writes a
 * standalone page into a fresh temporary folder and serves that folder under a virtual host name.
 * It then waits for the page and its fonts to load and prints with backgrounds on and the browser
 * header and footer off. The host window is closed and the temp folder deletion attempted whether
 * the export succeeds or throws.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MDEditor.Export;

public static class PdfExporter
{
    public static async Task ExportAsync(string bodyHtml, string title, string pdfPath,
        CoreWebView2Environment env, string? localDir = null)
    {
        // The "N" format gives 32 hex digits without hyphens, so each call gets its own folder.
        string tempDir = Path.Combine(Path.GetTempPath(), "mdeditor_print_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        string printPath = Path.Combine(tempDir, "print.html");
        HtmlExporter.WriteHtml(bodyHtml, title, printPath);

        // 离屏宿主窗口（WebView2 需要承载宿主）
        var host = new System.Windows.Window
        {
            Width = 900,
            Height = 1200,
            Left = -10000,
            Top = -10000,
            WindowStyle = System.Windows.WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false
        };
        // A WebView2 control needs a window to live in, so the window sits far off-screen,
        // borderless, out of the taskbar and never activated.
        var webView = new WebView2();
        host.Content = webView;
        host.Show();

        try
        {
            await webView.EnsureCoreWebView2Async(env);

            // 固定虚拟主机名 → 临时目录
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "printres", tempDir, CoreWebView2HostResourceAccessKind.Allow);

            // 相对图片从本地文档目录加载
            if (localDir != null)
                ImageResourceServer.Attach(webView.CoreWebView2, () => localDir);

            var loaded = new TaskCompletionSource<bool>();
            webView.CoreWebView2.NavigationCompleted += (_, args) => loaded.TrySetResult(args.IsSuccess);
            webView.CoreWebView2.Navigate("https://printres/print.html");

            // If navigation does not finish within 30 seconds the export fails with a
            // TimeoutException, and the finally block still cleans up.
            var completed = await Task.WhenAny(loaded.Task, Task.Delay(30000));
            if (completed != loaded.Task)
                throw new TimeoutException("打印页面加载超时，请重试");

            // 字体加载就绪
            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", "{\"expression\":\"document.fonts.ready.then(() => 'ok')\",\"awaitPromise\":true}");
            // The DevTools call above waits on document.fonts.ready so text prints with its final
            // fonts; this 200 ms delay follows it before printing.
            await Task.Delay(200);

            var settings = webView.CoreWebView2.Environment.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            bool success = await webView.CoreWebView2.PrintToPdfAsync(pdfPath, settings);
            if (!success || !File.Exists(pdfPath))
                throw new InvalidOperationException("浏览器打印引擎未能生成 PDF");
        }
        finally
        {
            host.Close();
            // Errors from deleting the temp folder are ignored so they cannot replace the outcome
            // of the print.
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }
}
