/*
 * Shows a borderless, resizable window in which a WebView2 renders the document as a print page
 * and opens the system print dialog. The constructor builds a custom title bar in code, with drag,
 * print and close. OpenAsync writes the page to a fresh temp folder, maps it and the app's Assets
 * folder to virtual hosts, navigates, waits for fonts and only then enables printing. Closing the
 * window disposes the WebView and deletes the temp folder. A failed load closes the window and
 * rethrows.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MDEditor.Export;

namespace MDEditor;

internal sealed class PrintPreviewWindow : Window
{
    private readonly WebView2 _webView;
    private readonly Button _printButton;
    /// <summary>
    /// This is set by OpenAsync and stays null until then, so closing earlier deletes nothing.
    /// </summary>
    private string? _tempDir;

    public PrintPreviewWindow(Window? owner, string title, string printLabel)
    {
        _webView = new WebView2();
        Owner = owner;
        Title = title;
        Width = 970;
        Height = 760;
        MinWidth = 650;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        // CaptionHeight 0 removes the system caption, and the 6-pixel resize border keeps edge
        // resizing working with WindowStyle.None.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0)
        });
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var bar = new Grid { Background = new SolidColorBrush(Color.FromRgb(80, 80, 80)) };
        bar.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove may only be called while the left button is down, hence this check.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0)
        });

        // Printing stays disabled until OpenAsync has loaded the page and waited for its fonts.
        _printButton = new Button
        {
            Content = printLabel,
            MinWidth = 78,
            Height = 28,
            Margin = new Thickness(0, 0, 9, 0),
            Padding = new Thickness(10, 2, 10, 2),
            IsEnabled = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        _printButton.Click += (_, _) => ShowPrintDialog();
        Grid.SetColumn(_printButton, 1);
        bar.Children.Add(_printButton);

        var close = new Button
        {
            Content = "×",
            Width = 42,
            Height = 40,
            FontSize = 18,
            Foreground = Brushes.White,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 2);
        bar.Children.Add(close);

        root.Children.Add(bar);
        Grid.SetRow(_webView, 1);
        root.Children.Add(_webView);

        Content = new Border
        {
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            Child = root
        };
        Closed += (_, _) =>
        {
            _webView.Dispose();
            if (_tempDir != null)
            {
                try { Directory.Delete(_tempDir, recursive: true); } catch { }
            }
        };
    }

    // The page is written to a temp folder that is served under a virtual https host.
    public async Task OpenAsync(string bodyHtml, string documentTitle,
        CoreWebView2Environment environment, string? imageDirectory)
    {
        // Each call gets its own GUID-named folder, so separate previews never share a print.html.
        _tempDir = Path.Combine(Path.GetTempPath(), "mdeditor_print_preview_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_tempDir);
        HtmlExporter.WritePrintHtml(bodyHtml, documentTitle, Path.Combine(_tempDir, "print.html"));
        // The window is shown before WebView2 setup is awaited, so it appears while the page
        // loads.
        if (!IsVisible)
        {
            Show();
        }

        try
        {
            await _webView.EnsureCoreWebView2Async(environment);
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "printres", _tempDir, CoreWebView2HostResourceAccessKind.Allow);
            // Bundled assets are served from the app's Assets folder.
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "appassets", Path.Combine(AppContext.BaseDirectory, "Assets"),
                CoreWebView2HostResourceAccessKind.Allow);
            if (imageDirectory != null)
            {
                // With no image folder, no image handler is attached.
                ImageResourceServer.Attach(_webView.CoreWebView2, () => imageDirectory);
            }

            // The handler is attached before Navigate, and TrySetResult ignores any later
            // completion.
            var loaded = new TaskCompletionSource<bool>();
            _webView.CoreWebView2.NavigationCompleted += (_, args) => loaded.TrySetResult(args.IsSuccess);
            _webView.CoreWebView2.Navigate("https://printres/print.html");
            // This gives up after 30 seconds. A timeout and a failed navigation both throw the
            // same error.
            var navigationTimedOut = await Task.WhenAny(loaded.Task, Task.Delay(30000)) != loaded.Task;
            if (navigationTimedOut || !await loaded.Task)
            {
                throw new InvalidOperationException("Print preview could not load.");
            }

            // With awaitPromise set, this DevTools call returns only once document.fonts.ready has
            // resolved.
            await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", "{\"expression\":\"document.fonts.ready.then(() => 'ok')\",\"awaitPromise\":true}");
            await Task.Delay(200); // let layout/paint settle before printing is allowed
            _printButton.IsEnabled = true;
        }
        catch
        {
            // Closing here also runs the Closed handler, which disposes the WebView and deletes
            // the temp folder, before the error reaches the caller.
            Close();
            throw;
        }
    }

    private void ShowPrintDialog()
    {
        // This opens the operating system's print dialog rather than the browser's own.
        _webView.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.System);
    }
}
