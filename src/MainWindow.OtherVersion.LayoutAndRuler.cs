/*
 * Holds the main window's layout settings, rulers, window switcher, theme choice and an export
 * self-test. The font-size and page-width sliders are the source of truth: the text boxes, the
 * initial settings and editor pushes all go through them, and their ValueChanged handler
 * (UpdateLayoutSettings) copies the values into fields, resizes the source view, redraws the
 * rulers, tells the WebView editor and saves settings. The horizontal ruler redraw always finishes
 * by redrawing the vertical ruler. Rulers draw from the page width and zoom in source mode, and
 * from the WebView's reported scroll values otherwise. The self-test feeds a fixed Markdown sample
 * through the Word, MediaWiki, HTML and PDF exporters and records each result.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using MDEditor.Export;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Path = System.IO.Path;
using Clipboard = System.Windows.Clipboard;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace MDEditor;

public partial class MainWindow
{
    /// <summary>开发自检：导出一份完整样例到 %TEMP%\mdeditor_export_test，并将结果写入 result.log。</summary>
    private async Task RunExportSelfTestAsync()
    {
        // Results collect here and are written to result.log after the try/catch, so the log
        // exists even when a step throws.
        var log = new List<string>();
        var outDir = Path.Combine(Path.GetTempPath(), "mdeditor_export_test");
        Directory.CreateDirectory(outDir);
        try
        {
            await SetMarkdownAsync(
                "# 导出测试\n\n这是一段 **粗体** 和 *斜体* 以及 `行内代码` 的测试 text。\n\n行内公式 $E=mc^2$ 测试。\n\n$$\n\\frac{a}{b} + \\sqrt{x_1^2}\n$$\n\n> 引用块测试\n\n```python\ndef greet():\n    # 注释\n    print('hello')\n    $$ 原样保留\n```\n\n| 名称 | 值 |\n|---|---|\n| A | $E=mc^2$ |\n\n- 列表项一\n- 列表项二\n\n1. 有序一\n2. 有序二\n\n---\n\n[链接](https://example.com)\n");
            // Waits one second after SetMarkdownAsync before reading the Markdown back, so the
            // exporters get the editor's round-tripped text rather than the literal above.
            await Task.Delay(1000);
            var docx = Path.Combine(outDir, "test.docx");
            var md = await GetMarkdownAsync();
            // The Word export runs on the thread pool; the three checks after it throw
            // InvalidDataException on failure, which skips every later export.
            await Task.Run(() => WordExporter.Export(md, docx));
            VerifyWordCodeBlock(docx);
            VerifyWordTableMath(docx);
            VerifyMaxwellFormulaConversion();
            log.Add($"word: OK {new FileInfo(docx).Length} bytes");
var wiki = Path.Combine(outDir, "test.wiki");
await File.WriteAllTextAsync(wiki, MediaWikiExporter.Convert(md));
log.Add($"mediawiki: OK {new FileInfo(wiki).Length} bytes");
var html = Path.Combine(outDir, "test.html");
            var exportHtml = await GetExportHtmlAsync(false);
            // A plain substring test: "katex-rendered" only means the exported HTML contains the
            // word katex somewhere.
            log.Add($"exportHtml: {(exportHtml.Contains("katex") ? "katex-rendered" : "NO-KATEX")}, {exportHtml.Length} chars");
            HtmlExporter.WriteHtml(exportHtml, "导出测试", html);
            log.Add($"html: OK {new FileInfo(html).Length} bytes, assets={Directory.Exists(Path.Combine(outDir, "test.assets"))}");
            // PDF export needs the WebView2 environment, so it is skipped without a log line when
            // that has not been created.
            if (_webViewEnv is not null)
            {
                var pdf = Path.Combine(outDir, "test.pdf");
                await PdfExporter.ExportAsync(exportHtml, "导出测试", pdf, _webViewEnv);
                log.Add($"pdf: OK {new FileInfo(pdf).Length} bytes");
            }
        }
        catch (Exception ex)
        {
            // Only the exception type and message are kept, and the first failing step ends the
            // run.
            log.Add("ERROR: " + ex.GetType().Name + ": " + ex.Message);
        }
        File.WriteAllLines(Path.Combine(outDir, "result.log"), log);
    }

    /// <summary>验证 Word 代码块：使用白底表格、保留缩进原文且保留语法高亮颜色。</summary>
    private static void VerifyWordCodeBlock(string docxPath)
    {
        // Opened read-only; the using declaration closes the package when the method returns.
        using var wordDocument = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(docxPath, false);
        // Despite its name, this holds the first table cell whose shading fill is exactly FFFFFF,
        // which is taken to be the code block.
        var table = wordDocument.MainDocumentPart?.Document?.Body?.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>()
            .FirstOrDefault(cell => cell.TableCellProperties?.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Shading>()?.Fill?.Value == "FFFFFF")
            ?? throw new InvalidDataException("Word 代码块缺少白色背景");
        var paragraphs = table.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
            .Select(p => string.Concat(p.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(t => t.Text)))
            .ToArray();
        // Each cell paragraph is flattened to its text, and both lines must match exactly,
        // including the four leading spaces, so trimmed indentation fails the check.
        if (!paragraphs.Contains("    # 注释") || !paragraphs.Contains("    $$ 原样保留"))
        {
            throw new InvalidDataException("Word 代码块缩进或原文丢失");
        }
        // Counts distinct explicit run colours in that cell; runs without a Color element are
        // ignored, so fewer than three colours counts as no highlighting.
        var colors = table.Descendants<DocumentFormat.OpenXml.Wordprocessing.Run>()
            .Select(r => r.RunProperties?.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Color>()?.Val?.Value)
            .Where(c => c != null)
            .Distinct()
            .ToArray();
        if (colors.Length < 3)
        {
            throw new InvalidDataException("Word 代码块没有语法高亮");
        }
    }

    /// <summary>验证 Word 表格中的公式已转换为 OMML，而不是保留 LaTeX 文本。</summary>
    private static void VerifyWordTableMath(string docxPath)
    {
        using var wordDocument = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(docxPath, false);
        // Only tables directly under the body are searched (Elements, not Descendants), and any
        // OfficeMath in any of their cells passes.
        var hasTableMath = wordDocument.MainDocumentPart?.Document?.Body?
            .Elements<DocumentFormat.OpenXml.Wordprocessing.Table>()
            .SelectMany(table => table.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>())
            .SelectMany(cell => cell.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>())
            .Any() == true;
        if (!hasTableMath)
        {
            throw new InvalidDataException("Word 表格内的公式未转换为可编辑公式");
        }
    }

    /// <summary>验证麦克斯韦方程组（cases 环境、\dfrac 分数与 \text 说明）能正确转换为 OMML。</summary>
    private static void VerifyMaxwellFormulaConversion()
    {
        // Two equations, each with one \dfrac, joined by a \\[6pt] row break, plus a \text note in
        // the first row.
        const string formula = "\\begin{cases}\n\\nabla\\cdot\\mathbf{E}=\\dfrac{\\rho}{\\varepsilon_0} & \\text{（高斯定律）} \\\\[6pt]\n\\nabla\\times\\mathbf{B}=\\mu_0\\mathbf{J}+\\mu_0\\varepsilon_0\\dfrac{\\partial\\mathbf{E}}{\\partial t}\n\\end{cases}";
        var xml = LatexToOmml.Convert(formula) ?? throw new InvalidDataException("麦克斯韦方程转换失败");
        var root = System.Xml.Linq.XElement.Parse(xml);
        System.Xml.Linq.XNamespace m = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        var text = string.Concat(root.Descendants(m + "t").Select(t => t.Value));
        // The cases environment must become a delimiter whose opening character is a left brace.
        var hasBrace = root.Descendants(m + "begChr").Any(e => (string?)e.Attribute(m + "val") == "{");
        // Expects exactly two fractions and two matrix rows, a real ε from \varepsilon, and no
        // leftover "dfrac" or "[6pt]" text; any difference fails the check.
        if (root.Descendants(m + "f").Count() != 2 ||
            root.Descendants(m + "mr").Count() != 2 ||
            !hasBrace ||
            !text.Contains('ε') || text.Contains("dfrac") || text.Contains("[6pt]"))
        {
            throw new InvalidDataException("麦克斯韦方程的分数、符号或方程组结构不正确");
        }
    }

    private void InitializeLayoutSettings()
    {
        // NaN or infinite stored values fall back to 15 and 680; others are rounded and then
        // clamped, so 31.6 becomes 32 and then 28.
        _bodyFontSize = double.IsFinite(_settings.BodyFontSize)
            ? Math.Clamp(Math.Round(_settings.BodyFontSize), 8d, 28d)
            : 15d;
        _pageWidth = double.IsFinite(_settings.PageWidth)
            ? Math.Clamp(Math.Round(_settings.PageWidth), 500d, 2000d)
            : 680d;
        // The sliders are set before the ValueChanged handlers are attached below, so loading
        // settings does not trigger UpdateLayoutSettings or a save.
        BodyFontSizeSlider.Value = _bodyFontSize;
        PageWidthSlider.Value = _pageWidth;
        // A box the user is typing in keeps its text; it is normalised when CommitLayoutValue
        // runs.
        if (!BodyFontSizeValue.IsKeyboardFocusWithin)
        {
            BodyFontSizeValue.Text = $"{_bodyFontSize:0} px";
        }
        if (!PageWidthValue.IsKeyboardFocusWithin)
        {
            PageWidthValue.Text = $"{_pageWidth:0} px";
        }
        // No zoom factor is applied here, unlike UpdateLayoutSettings, which multiplies by
        // _zoomFactor.
        SourcePageBackground.Width = _pageWidth;
        StartupPreview.MaxWidth = _pageWidth;
        BodyFontSizeSlider.ValueChanged += (_, _) => UpdateLayoutSettings();
        PageWidthSlider.ValueChanged += (_, _) => UpdateLayoutSettings();
    }

    private void OnLayoutValueLostFocus(object sender, RoutedEventArgs e)
    {
        CommitLayoutValue(sender as System.Windows.Controls.TextBox);
    }

    private void OnLayoutValueKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits the box's text, while Escape rewrites both boxes from the current fields,
        // discarding what was typed.
        if (e.Key == Key.Enter)
        {
            CommitLayoutValue(sender as System.Windows.Controls.TextBox);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            BodyFontSizeValue.Text = $"{_bodyFontSize:0} px";
            PageWidthValue.Text = $"{_pageWidth:0} px";
            e.Handled = true;
        }
    }

    private void CommitLayoutValue(System.Windows.Controls.TextBox? box)
    {
        if (box is null)
        {
            return;
        }
        // Accepts "720", "720px" or "720 PX"; the unit is removed before parsing.
        var text = box.Text.Replace("px", "", StringComparison.OrdinalIgnoreCase).Trim();
        // Tries the current culture first and then the invariant one, so "12.5" still parses where
        // the comma is the decimal separator.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ||
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            // The value goes to the slider rather than the field, so its ValueChanged handler does
            // the work; "2500" becomes 2000 and "5" for font size becomes 8.
            if (box == PageWidthValue)
            {
                PageWidthSlider.Value = Math.Clamp(Math.Round(value), 500d, 2000d);
            }
            else
            {
                BodyFontSizeSlider.Value = Math.Clamp(Math.Round(value), 8d, 28d);
            }
        }
        // Runs whether or not parsing worked, so unparsable text reverts to the current value and
        // valid text shows in the normalised "N px" form.
        BodyFontSizeValue.Text = $"{_bodyFontSize:0} px";
        PageWidthValue.Text = $"{_pageWidth:0} px";
    }

    private void UpdateLayoutSettings()
    {
        // Fields follow the sliders, since every layout change arrives through ValueChanged.
        _bodyFontSize = BodyFontSizeSlider.Value;
        _pageWidth = PageWidthSlider.Value;
        BodyFontSizeValue.Text = $"{_bodyFontSize:0} px";
        PageWidthValue.Text = $"{_pageWidth:0} px";
        // The source editor and page background are scaled by zoom, while the startup preview uses
        // the unscaled size and width.
        SourceEditor.FontSize = _bodyFontSize * _zoomFactor;
        StartupPreview.FontSize = _bodyFontSize;
        SourcePageBackground.Width = _pageWidth * _zoomFactor;
        StartupPreview.MaxWidth = _pageWidth;
        UpdateSourcePageLayout();
        UpdateRuler();
        ApplyEditorLayout();
        // Saves on every ValueChanged, so dragging a slider writes settings for each step.
        _settings.BodyFontSize = _bodyFontSize;
        _settings.PageWidth = _pageWidth;
        _settings.Save();
    }

    private void ApplyEditorLayout()
    {
        // Before the editor page is ready, layout is only held in the fields; this call does
        // nothing then.
        if (!_editorReady || WebView.CoreWebView2 is null)
        {
            return;
        }
        // Fire-and-forget script call; JsonSerializer writes the doubles with a '.' separator
        // whatever the UI culture.
        _ = WebView.CoreWebView2.ExecuteScriptAsync(
            $"window.editorApi.setLayout({JsonSerializer.Serialize(_bodyFontSize)}, {JsonSerializer.Serialize(_pageWidth)})");
    }

    private async void OnInsertTimestamp(object sender, RoutedEventArgs e)
    {
        if (!_documentOpen)
        {
            return;
        }
        // Invariant pattern of date digits, then hour and minute, separated by hyphens.
        var text = DateTime.Now.ToString("yyyyMMdd-HH-mm", CultureInfo.InvariantCulture);
        // Source mode inserts text directly; rich mode goes through the editor script, and only
        // once the editor is ready.
        if (_sourceMode)
        {
            await InsertAsync(text);
            return;
        }
        if (!_editorReady)
        {
            return;
        }
        // Serialising the text makes it a quoted JavaScript string literal; focus returns to the
        // WebView afterwards.
        await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.insertMarkdown(" + JsonSerializer.Serialize(text) + ")");
        WebView.Focus();
    }

    private async void OnInsertToc(object sender, RoutedEventArgs e)
    {
        if (!_documentOpen)
        {
            return;
        }
        if (_sourceMode)
        {
            await InsertAsync("\n[TOC]\n");
            return;
        }
        if (!_editorReady)
        {
            return;
        }
        await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.insertToc()");
        WebView.Focus();
    }

    private void OnToggleRuler(object sender, RoutedEventArgs e)
    {
        // The menu check state is persisted before the ruler is shown or hidden.
        _showRuler = MenuRuler.IsChecked == true;
        _settings.RulerVisible = _showRuler;
        _settings.Save();
        UpdateRulerVisibility();
        // In rich mode the ruler origin comes from _rulerScrollLeft and _rulerScrollTop, so the
        // editor script is asked to push its ruler scroll state.
        if (_showRuler && !_sourceMode && _editorReady)
        {
            _ = WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.pushRulerScroll()");
        }
    }

    private void UpdateRulerVisibility()
    {
            var visibility = _showRuler && _documentOpen ? Visibility.Visible : Visibility.Collapsed;
            // Returns early when nothing changes, which skips a redundant redraw.
            if (RulerHost.Visibility == visibility)
            {
                return;
            }
            RulerHost.Visibility = visibility;
            RulerCorner.Visibility = visibility;
            VerticalRulerHost.Visibility = visibility;
            // Redraws only on becoming visible; while collapsed the hosts are not measured, and
            // UpdateRuler exits when the width is zero.
            if (visibility == Visibility.Visible) UpdateRuler();
    }
    private void OnRulerSizeChanged(object sender, SizeChangedEventArgs e) => UpdateRuler();

    private void UpdateRuler()
    {
        // The canvas is cleared before the early return, so a hidden ruler or closed document
        // leaves it empty.
        RulerCanvas.Children.Clear();
        if (!_showRuler || !_documentOpen || RulerHost.ActualWidth <= 0) return;
        var hostWidth = RulerHost.ActualWidth;
        var scale = _zoomFactor;
        // Source mode fits the page into the host: page 680, zoom 1, host 600 gives min(680,
        // max(320, 552)) = 552, and the origin becomes (600 - 552) / 2 = 24. Rich mode uses the
        // width reported by the editor when positive.
        var pageWidth = _sourceMode
            ? Math.Min(_pageWidth * scale, Math.Max(320, hostWidth - 48 * scale))
            : (_rulerPageWidth > 0 ? _rulerPageWidth : _pageWidth * scale);
        var origin = _sourceMode ? (hostWidth - pageWidth) / 2 : _rulerScrollLeft;
        var pixelsPerCentimeter = RulerPixelsPerCentimeter * scale;
        // Counts tenths of a centimetre. It starts at the first tick that is not far left of the
        // host: with origin -23 and a 5 px step, floor(4.6) = 4 gives x = -3, which is skipped,
        // then tick 5 lands at 2.
        var centimeter = Math.Max(0, (int)Math.Floor(-origin / (pixelsPerCentimeter / 10)));
        for (; ; centimeter++)
        {
            var x = origin + centimeter * pixelsPerCentimeter / 10;
            // Stops at whichever comes first, the host's right edge or the page's right edge.
            if (x > hostWidth || x > origin + pageWidth) break;
            if (x < 0) continue;
            // Every tenth tick is a full centimetre with the tallest line and a number label,
            // every fifth is medium, and the others are short.
            var major = centimeter % 10 == 0;
            var semiMajor = centimeter % 10 == 5;
            var tick = new System.Windows.Shapes.Line { X1 = x, X2 = x, Y1 = major ? 12 : semiMajor ? 15 : 18, Y2 = 23,
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 232, 232)), StrokeThickness = 1 };
            RulerCanvas.Children.Add(tick);
            if (major)
            {
                var label = new System.Windows.Controls.TextBlock { Text = (centimeter / 10).ToString(CultureInfo.InvariantCulture), FontSize = 9,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 232, 232)) };
                System.Windows.Controls.Canvas.SetLeft(label, x + 2);
                System.Windows.Controls.Canvas.SetTop(label, 2);
                RulerCanvas.Children.Add(label);
            }
        }
        // The vertical ruler is redrawn only from here in this file, so it follows every
        // horizontal redraw.
        UpdateVerticalRuler();
    }

    private void UpdateVerticalRuler()
    {
        VerticalRulerCanvas.Children.Clear();
        if (!_showRuler || !_documentOpen || VerticalRulerHost.ActualHeight <= 0) return;
        var scale = _zoomFactor;
        var pixelsPerCentimeter = RulerPixelsPerCentimeter * scale;
        // Source mode pins the top at 12 px; rich mode follows the editor's scroll. Only the host
        // height bounds the loop, not a page length.
        var origin = _sourceMode ? 12 : _rulerScrollTop;
        var centimeter = Math.Max(0, (int)Math.Floor(-origin / (pixelsPerCentimeter / 10)));
        for (; ; centimeter++)
        {
            var y = origin + centimeter * pixelsPerCentimeter / 10;
            if (y > VerticalRulerHost.ActualHeight) break;
            if (y < 0) continue;
            var major = centimeter % 10 == 0;
            var semiMajor = centimeter % 10 == 5;
            VerticalRulerCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = major ? 12 : semiMajor ? 15 : 18, X2 = 23, Y1 = y, Y2 = y,
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 232, 232)), StrokeThickness = 1 });
            if (!major) continue;
            var label = new System.Windows.Controls.TextBlock { Text = (centimeter / 10).ToString(CultureInfo.InvariantCulture), FontSize = 9,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 232, 232)) };
            System.Windows.Controls.Canvas.SetLeft(label, 2);
            System.Windows.Controls.Canvas.SetTop(label, y + 2);
            VerticalRulerCanvas.Children.Add(label);
        }
    }

    private void OnSwitchWindows(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button) return;
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        // Used to tick the menu item for this window.
        var current = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var processName = Process.GetCurrentProcess().ProcessName;
        var windows = new List<(IntPtr Handle, string Title, uint ProcessId)>();
        // Collects visible, unowned top-level windows with a non-empty title that belong to any
        // process with this one's name, so other instances are listed as well.
        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window) || GetWindow(window, 4) != IntPtr.Zero) return true; // GW_OWNER
            GetWindowThreadProcessId(window, out var processId);
            // Process lookup can throw if the process has gone or cannot be opened; such windows
            // are skipped.
            try
            {
                using var process = Process.GetProcessById((int)processId);
                if (!process.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { return true; }
            var title = new StringBuilder(512);
            if (GetWindowText(window, title, title.Capacity) > 0)
            {
                windows.Add((window, title.ToString(), processId));
            }
            return true;
        }, 0);
        // Titles are compared without case, and any title shared by two or more windows is
        // remembered.
        var duplicateTitles = windows
            .GroupBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        foreach (var (target, title, processId) in windows.OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            // Shared titles get the process id appended so the entries can be told apart.
            var itemTitle = duplicateTitles.Contains(title) ? $"{title} ({processId})" : title;
            var item = new System.Windows.Controls.MenuItem { Header = itemTitle, IsCheckable = true, IsChecked = target == current };
            item.Click += (_, _) =>
            {
                // Restore first so a minimised window comes back before it is brought forward; a
                // maximised one stays maximised.
                if (IsIconic(target)) ShowWindowAsync(target, 9); // SW_RESTORE
                SetForegroundWindow(target);
            };
            menu.Items.Add(item);
        }
        // With nothing found, a disabled placeholder item is shown instead of an empty menu.
        if (menu.Items.Count == 0)
        {
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = L("No windows available"), IsEnabled = false });
        }
        // Attached to the button so its Bottom placement positions the menu, then opened
        // immediately.
        button.ContextMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// The dark menu item only switches between dark and light.
    /// </summary>
    private void OnToggleDark(object sender, RoutedEventArgs e)
        => SelectTheme(MenuDarkView.IsChecked == true ? "dark" : "light");

    private void OnThemeLight(object sender, RoutedEventArgs e) => SelectTheme("light");
    private void OnThemeWarm(object sender, RoutedEventArgs e) => SelectTheme("warm");
    private void OnThemeDark(object sender, RoutedEventArgs e) => SelectTheme("dark");
    private void OnThemeMidnight(object sender, RoutedEventArgs e) => SelectTheme("midnight");

    private void SelectTheme(string theme)
    {
        // A telemetry event is sent for every theme choice, including a repeat of the current
        // theme.
        Telemetry.ReportEvent(_settings, $"theme_{theme}");
        ApplyPageTheme(theme);
        // Saves _pageTheme and _dark as ApplyPageTheme left them, not the argument string.
        _settings.PageTheme = _pageTheme;
        _settings.Dark = _dark;
        _settings.Save();
    }
}
