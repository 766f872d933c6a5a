/*
 * Routes the JSON messages that the WebView2-hosted Markdown editor posts to the window, and
 * implements the window side of the editing, zoom and clipboard commands. Nearly every command
 * branches on _sourceMode. In source mode it works on the SourceEditor text box directly.
 * Otherwise it calls functions on window.editorApi in the page through ExecuteScriptAsync, and
 * JsonSerializer.Serialize turns each argument into a JS literal. Page calls are skipped until the
 * "ready" message sets _editorReady, while GetMarkdownAsync waits on _editorReadySignal and any
 * startup open instead. Every zoom change here goes through SetZoom, which clamps the factor,
 * syncs the slider, applies it and saves it.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace MDEditor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Dispatches on the required "type" string, and unknown types fall through with no effect.
    /// Properties read with GetProperty are required, so a message that lacks one throws.
    /// Properties read with TryGetProperty are optional.
    /// </summary>
    private void HandleWebMessage(string json)
    {
        // The JsonDocument is disposed when the method returns, so no JsonElement taken from root
        // may be kept beyond this call.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var type = root.GetProperty("type").GetString();
        switch (type)
        {
            // Theme and layout are pushed before anything is opened, so the first document renders
            // with them. The three branches that follow are exclusive: a startup file wins over
            // dropped text, and focusing applies only to a document that is already open.
            case "ready":
                _editorReady = true;
                WebView.CoreWebView2.ExecuteScriptAsync($"window.editorApi.setTheme({JsonSerializer.Serialize(_pageTheme)})");
                ApplyEditorLayout();
                if (_outlineVisible) WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.pushHeadings()");
                if (_startupFile != null)
                {
                    // The task is stored so GetMarkdownAsync can await the startup open before it
                    // reads the page.
                    _startupOpenTask = OpenStartupFileAsync();
                }
                else if (_pendingDroppedText != null)
                {
                    OpenDroppedTextAsync();
                }
                else if (_documentOpen)
                {
                    Dispatcher.BeginInvoke(() => FocusEditorAsync(), DispatcherPriority.Input);
                }
                // The check is a substring test on the whole command line, so the flag triggers
                // the self-test wherever it appears.
                if (Environment.CommandLine.Contains("--exporttest")) RunExportSelfTestAsync();
                // The signal is set last, so anything waiting on it resumes only after the startup
                // open or dropped-text handling has been started.
                _editorReadySignal.TrySetResult(true);
                break;

            // Changes are ignored while no document is open, and a missing "words" counts as 0.
            // Silent changes still refresh the word count but do not mark the document modified.
            case "changed":
                if (!_documentOpen) break;
                int words = root.TryGetProperty("words", out var w) ? w.GetInt32() : 0;
                WordCount.Text = LocalizationManager.WordCount(words, _settings.Language);
                if (root.TryGetProperty("silent", out var silent) && silent.GetBoolean()) break;
                _modified = true;
                UpdateTitle();
                break;
            case "ctrlWheelZoom":
                // Wheel zoom reported by the page applies only in rich mode, and OnCtrlWheelZoom
                // handles source mode. Example: delta 240 gives 2 steps, so the factor is
                // multiplied by 1.21. Delta -60 gives Max(1, 0) = 1 step, so the factor is divided
                // by 1.1. Delta 0 has sign 0, so the factor does not change.
                if (_sourceMode || !root.TryGetProperty("delta", out var cwd)) break;
                int deltaValue = cwd.GetInt32();
                int cwSteps = Math.Max(1, Math.Abs(deltaValue) / 120);
                SetZoom(_zoomFactor * Math.Pow(1.1, cwSteps * Math.Sign(deltaValue)));
                break;

            // Each item must carry level, text and idx. A null text becomes an empty string.
            case "headings":
                var list = new List<OutlineEntry>();
                foreach (var item in root.GetProperty("items").EnumerateArray())
                    list.Add(new OutlineEntry { Level = item.GetProperty("level").GetInt32(), Text = item.GetProperty("text").GetString() ?? "", Idx = item.GetProperty("idx").GetInt32() });
                UpdateOutline(list);
                break;

            case "toggleSource":
                // Dispatcher.Invoke runs the toggle synchronously on the UI thread before the next
                // message is handled.
                Dispatcher.Invoke(ToggleSourceMode);
                break;

            case "newWindow":
                OnControlNewAsync();
                break;

            case "closeDocument":
                CloseCurrentDocumentAsync();
                break;

            case "print":
                OnPrint(this, new RoutedEventArgs());
                break;

            case "insertTimestamp":
                OnInsertTimestamp(this, new RoutedEventArgs());
                break;

            // The ruler ignores scroll reports in source mode or while it is hidden. The page's
            // values are multiplied by _zoomFactor to match the zoomed rendering, so at zoom 1.5 a
            // top of 200 becomes 300.
            case "rulerScroll":
                if (_sourceMode || !_showRuler) break;
                _rulerScrollTop  = root.GetProperty("top").GetDouble()   * _zoomFactor;
                _rulerScrollLeft = root.GetProperty("left").GetDouble()  * _zoomFactor;
                _rulerPageWidth  = root.GetProperty("width").GetDouble() * _zoomFactor;
                UpdateRuler();
                break;

            case "activateTab":
                if (!root.TryGetProperty("index", out var tabIndex)) break;
                ActivateRibbonTab(tabIndex.GetInt32());
                break;

            case "openReplace":
                OpenReplacePanel();
                break;

            case "focusSearch":
                TopSearchBox.Focus();
                break;

            case "pasteMarkdown":
                // Pasted text is import-normalised before it is inserted, and InsertAsync does
                // nothing when no document is open.
                if (!root.TryGetProperty("text", out var pasteTextEl)) break;
                var pasteText = pasteTextEl.GetString();
                if (pasteText is not null)
                    InsertAsync(MarkdownImportNormalizer.Normalize(pasteText));
                break;

            case "droppedFile":
                // Both name and text must be present. Null values fall back to "Untitled.md" and
                // empty text.
                if (!root.TryGetProperty("name", out var dropName) ||
                    !root.TryGetProperty("text", out var dropText)) break;
                HandleBrowserFileDrop(dropName.GetString() ?? "Untitled.md",
                                      dropText.GetString() ?? "");
                break;

            case "exportHtml":
                // Completes whatever HTML export is pending, if any. A string "error" faults the
                // task with InvalidOperationException. Because TrySet* is used, a second reply for
                // the same task is ignored.
                if (root.TryGetProperty("error", out var exportError) &&
                    exportError.ValueKind == JsonValueKind.String)
                {
                    _exportHtmlTcs?.TrySetException(new InvalidOperationException(exportError.GetString()));
                }
                else
                {
                    _exportHtmlTcs?.TrySetResult(root.GetProperty("html").GetString() ?? "");
                }
                break;

            case "wordDiagrams":
                // A reply is dropped when no request is pending or when its requestId differs from
                // _activeWordDiagramsRequestId. This keeps a late answer to an earlier request
                // from completing the current one.
                if (_wordDiagramsTcs is null ||
                    !root.TryGetProperty("requestId", out var diagramRequestId) ||
                    diagramRequestId.GetInt32() != _activeWordDiagramsRequestId)
                    break;
                if (root.TryGetProperty("error", out var diagramError) &&
                    diagramError.ValueKind == JsonValueKind.String)
                {
                    _wordDiagramsTcs.TrySetException(
                        new InvalidOperationException(diagramError.GetString()));
                    break;
                }
                // One entry is added per array item, with null for a non-string value or invalid
                // base64. This keeps image indices aligned with the page's diagram order.
                var images = new List<byte[]?>();
                foreach (var image in root.GetProperty("images").EnumerateArray())
                {
                    try
                    {
                        images.Add(image.ValueKind == JsonValueKind.String
                            ? Convert.FromBase64String(image.GetString()!)
                            : null);
                    }
                    catch
                    {
                        images.Add(null);
                    }
                }
                // SVGs follow the same one-entry-per-item rule, and a missing "svgs" yields an
                // empty list.
                var svgs = root.TryGetProperty("svgs", out var diagramSvgs)
                    ? diagramSvgs.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String
                        ? item.GetString()
                        : null).ToList()
                    : new List<string?>();
                _wordDiagramsTcs.TrySetResult(new WordDiagramExport(images, svgs));
                break;

            case "jserror":
                // Page errors are appended to a log file in the temp folder with the time,
                // message, source and line. A missing src or line is logged as "" and 0.
                var jsMsg = root.GetProperty("msg").GetString();
                var jsSrc = root.TryGetProperty("src", out var jsSrcEl) ? jsSrcEl.GetString() : "";
                var jsLine = root.TryGetProperty("line", out var jsLineEl) ? jsLineEl.GetInt32() : 0;
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "mdeditor_js.log"),
                    $"[{DateTime.Now:HH:mm:ss}] {jsMsg} @ {jsSrc}:{jsLine}\n");
                break;

            case "selftest":
                // The raw JSON is passed on unparsed, so the self-test handler reads its own
                // fields.
                HandleSelfTestMessage(json);
                break;
        }
    }

    private void OnCtrlWheelZoom(object sender, MouseWheelEventArgs e)
    {
        // Zooms only in source mode, and only when Control is the sole modifier, so
        // Ctrl+Shift+wheel does not zoom. Marking the event handled stops the text box from also
        // scrolling.
        if (!_sourceMode || Keyboard.Modifiers != ModifierKeys.Control) return;
        e.Handled = true;
        int steps = Math.Max(1, Math.Abs(e.Delta) / 120);  // ~one notch regardless of delta size
        SetZoom(_zoomFactor * Math.Pow(1.1, steps * Math.Sign(e.Delta)));
    }

    /// <summary>
    /// Window message hook that gives the window resizable edges. For message 0x0084 it converts
    /// the screen point in lParam to window coordinates and returns an edge or corner code when the
    /// point lies within 8 units of a border.
    /// </summary>
    private IntPtr WindowResizeHitTest(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != 0x0084 || WindowState == WindowState.Maximized) return IntPtr.Zero;
        // The low and high 16-bit words are cast to short so that negative screen coordinates stay
        // negative.
        Point p = PointFromScreen(new Point((short)(lParam.ToInt64() & 0xFFFF), (short)((lParam.ToInt64() >> 16) & 0xFFFF)));
        const double band = 8;
        bool left = p.X >= 0 && p.X < band, right = p.X <= ActualWidth && p.X > ActualWidth - band;
        bool top = p.Y >= 0 && p.Y < band, bottom = p.Y <= ActualHeight && p.Y > ActualHeight - band;
        // Corners are tested before single edges. Example: with ActualWidth 1000, a point at X
        // 995, Y 3 is both right and top, so the result is 14. An interior point yields 1, and
        // returning zero with handled left false lets default processing continue.
        int hit = left && top ? 13 : right && top ? 14 : left && bottom ? 16 : right && bottom ? 17 :
                  left ? 10 : right ? 11 : top ? 12 : bottom ? 15 : 1; // HTCLIENT
        if (hit == 1) return IntPtr.Zero;
        handled = true;
        return new IntPtr(hit);
    }

    private void OnZoomSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider is in percent. _zoomReady keeps slider events raised during start-up from
        // changing the zoom.
        if (_zoomReady) SetZoom(e.NewValue / 100.0);
    }

    private void UpdateEditorResizeStrip()
    {
        if (EditorViewport is null) return;
        // The 8-unit right margin equals the band used in WindowResizeHitTest, so the viewport
        // does not cover that strip. The margin is removed when the window is maximized, which is
        // also when the hit test is switched off.
        EditorViewport.Margin = new Thickness(0, 0, WindowState == WindowState.Maximized ? 0 : 8, 0);
    }

    private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageSelector.SelectedValue is not string language) return;

        // The count is recovered from the leading digits of the localised text, because only that
        // text holds it. Text that does not start with digits parses to 0.
        var digits = new string(WordCount.Text.TakeWhile(char.IsDigit).ToArray());
        int.TryParse(digits, out var wordTotal);
        _settings.Language = LocalizationManager.Normalize(language);
        _settings.Save();
        LocalizationManager.Apply(this, _settings.Language);
        if (_replaceWindow is not null) LocalizationManager.Apply(_replaceWindow, _settings.Language);
        UpdateRibbonAccessHeaders();
        MaximizeButton.ToolTip = L(WindowState == WindowState.Maximized ? "Restore" : "Maximize");
        WordCount.Text = LocalizationManager.WordCount(wordTotal, _settings.Language);
        UpdateTitle();
    }

    private void OnZoomOut(object sender, RoutedEventArgs e) => SetZoom(_zoomFactor - 0.1);
    private void OnZoomIn(object sender, RoutedEventArgs e) => SetZoom(_zoomFactor + 0.1);

    private void SetZoom(double factor)
    {
        // The factor is rounded to two decimals, then clamped to 0.5–2.0. Example: 1.0 × 1.1³ =
        // 1.331 becomes 1.33, and 2.2 becomes 2.0. Zoom in and out step by an added 0.1, whereas
        // the wheel multiplies.
        _zoomFactor = Math.Clamp(Math.Round(factor, 2), 0.5, 2.0);
        // The slider is written only when it differs by more than 0.1 percent. When the slider's
        // own change calls SetZoom, the values already match, so no loop forms.
        if (_zoomReady && Math.Abs(ZoomSlider.Value - _zoomFactor * 100) > 0.1)
            ZoomSlider.Value = _zoomFactor * 100;               // triggers OnZoomSliderChanged (guarded by _zoomReady)
        ZoomPercent.Text = $"{Math.Round(_zoomFactor * 100)}%";

        SourceEditor.FontSize = _bodyFontSize * _zoomFactor;
        if (_editorReady && WebView.CoreWebView2 != null)
        {
            WebView.ZoomFactor = _zoomFactor;
            // Zoom changes the layout of everything; ask for fresh position data once it settles
            if (!_sourceMode && _showRuler)
                Dispatcher.BeginInvoke(() => WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.pushRulerScroll()"),
                                       DispatcherPriority.Background);
        }
        // Layout and the saved setting are updated even before the editor is ready, so the zoom is
        // kept across sessions.
        UpdateSourcePageLayout();
        _settings.ZoomFactor = _zoomFactor;
        _settings.Save();
    }

    // ---------------------------------------------------------------- doc helpers

    private async Task<string> GetMarkdownAsync()
    {
        // With no document the result is empty, and in source mode it is the text box content.
        // Otherwise the method waits up to 30 seconds for the ready signal; WaitAsync throws
        // TimeoutException if that passes. It then awaits any startup open so the page is not read
        // before the startup file's content is in. The page returns a JSON string literal, which
        // is deserialized.
        if (!_documentOpen) return string.Empty;
        if (_sourceMode) return SourceEditor.Text;
        if (!_editorReady)
            await _editorReadySignal.Task.WaitAsync(TimeSpan.FromSeconds(30));
        if (_startupOpenTask is not null) await _startupOpenTask;
        var json = await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.getMarkdown()");
        return JsonSerializer.Deserialize<string>(json) ?? string.Empty;
    }

    private async Task SetMarkdownAsync(string text)
    {
        // Source mode stores the text unchanged. In rich mode the call returns without effect
        // until the editor is ready.
        if (_sourceMode) { SourceEditor.Text = text; return; }
        if (!_editorReady) return;
        // Imported text and its math delimiters are normalised before the editor parses them.
        var json = "window.editorApi.setMarkdown(" + JsonSerializer.Serialize(MarkdownMathNormalizer.Normalize(MarkdownImportNormalizer.Normalize(text))) + ")";
        await WebView.CoreWebView2.ExecuteScriptAsync(json);
    }

    private async Task InsertAsync(string snippet)
    {
        if (!_documentOpen) return;
        // In source mode the snippet replaces the current selection, or is inserted at the caret
        // when nothing is selected.
        if (_sourceMode) { SourceEditor.SelectedText = snippet; SourceEditor.Focus(); return; }
        if (!_editorReady) return;
        await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.insert(" + JsonSerializer.Serialize(snippet) + ")");
        WebView.Focus();
    }

    private async Task FocusEditorAsync()
    {
        if (!_documentOpen || !_editorReady || _sourceMode) return;
        // WPF focus moves keyboard focus to the WebView host first, and then the page focuses its
        // own editor.
        WebView.Focus();
        await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.focus()");
    }

    private async Task WrapSelectionAsync(string before, string after, string placeholder)
    {
        if (_sourceMode)
        {
            // An empty selection is replaced by the placeholder, and the inner text is then
            // reselected. Example: selecting "abc" at 10 with "**" gives "**abc**", selected from
            // 12 with length 3.
            var selected = SourceEditor.SelectedText.Length > 0 ? SourceEditor.SelectedText : placeholder;
            var start = SourceEditor.SelectionStart;
            SourceEditor.SelectedText = before + selected + after;
            SourceEditor.SelectionStart = start + before.Length;
            SourceEditor.SelectionLength = selected.Length;
            SourceEditor.Focus();
            return;
        }
        if (!_editorReady) return;
        var json = $"window.editorApi.wrapSelection({JsonSerializer.Serialize(before)}, {JsonSerializer.Serialize(after)}, {JsonSerializer.Serialize(placeholder)})";
        await WebView.CoreWebView2.ExecuteScriptAsync(json);
        WebView.Focus();
    }

    // ---------------------------------------------------------------- ribbon commands

    private void OnUndo(object sender, RoutedEventArgs e)
    {
        // The event is reported before the mode check, so it is counted even when the editor is
        // not ready.
        Telemetry.ReportEvent(_settings, "command_undo");
        if (_sourceMode) { SourceEditor.Undo(); return; }
        if (_editorReady) WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.undo()");
    }
    private void OnRedo(object sender, RoutedEventArgs e)
    {
        Telemetry.ReportEvent(_settings, "command_redo");
        if (_sourceMode) { SourceEditor.Redo(); return; }
        if (_editorReady) WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.redo()");
    }

    private async void OnCut(object sender, RoutedEventArgs e)
    {
        // In source mode the cut is counted only when text is selected, but Cut runs either way.
        if (_sourceMode) { if (SourceEditor.SelectionLength > 0) Telemetry.ReportEvent(_settings, "command_cut"); SourceEditor.Cut(); return; }
        if (!_editorReady) return;
        // The page returns the selection as a JSON string. An empty selection stops the command
        // before the clipboard or telemetry is touched, and the page deletes the text only after
        // it has been copied.
        var json = await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.getSelection()");
        var sel = JsonSerializer.Deserialize<string>(json);
        if (string.IsNullOrEmpty(sel)) return;
        Telemetry.ReportEvent(_settings, "command_cut");
        Clipboard.SetText(sel);
        await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.cutSelection()");
    }

    private async void OnCopy(object sender, RoutedEventArgs e)
    {
        if (_sourceMode) { if (SourceEditor.SelectionLength > 0) Telemetry.ReportEvent(_settings, "command_copy"); SourceEditor.Copy(); return; }
        if (!_editorReady) return;
        // Copy reads the page selection the same way as cut, but leaves it in place.
        var json = await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.getSelection()");
        var sel = JsonSerializer.Deserialize<string>(json);
        if (!string.IsNullOrEmpty(sel)) { Telemetry.ReportEvent(_settings, "command_copy"); Clipboard.SetText(sel); }
    }

    private void OnPaste(object sender, RoutedEventArgs e)
    {
        // Source mode uses the text box's own paste without normalisation. Rich mode
        // import-normalises the clipboard text before the page inserts it.
        if (_sourceMode) { if (Clipboard.ContainsText()) Telemetry.ReportEvent(_settings, "command_paste"); SourceEditor.Paste(); return; }
        if (!_editorReady || !Clipboard.ContainsText()) return;
        Telemetry.ReportEvent(_settings, "command_paste");
        WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.pasteText(" +
            JsonSerializer.Serialize(MarkdownImportNormalizer.Normalize(Clipboard.GetText())) + ")");
    }

    private void OnSelectAll(object sender, RoutedEventArgs e)
    {
        Telemetry.ReportEvent(_settings, "command_select_all");
        if (_sourceMode) { SourceEditor.SelectAll(); return; }
        // Select all is counted before the mode check, like undo and redo.
        if (_editorReady) WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.selectAll()");
    }

    private void OnHeading(object sender, RoutedEventArgs e)
    {
        // The heading level comes from the sender's Tag string, so a Tag of "3" inserts "### ". A
        // non-numeric Tag does nothing.
        if (sender is FrameworkElement fe && fe.Tag is string s && int.TryParse(s, out var level))
        {
            Telemetry.ReportEvent(_settings, "command_heading_" + level);
            InsertAsync(new string('#', level) + " ");
        }
    }

    private void OnBlockquote(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_blockquote"); InsertAsync("> "); }
    private void OnBulletList(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_bullet_list"); InsertAsync("- "); }
    private void OnOrderedList(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_ordered_list"); InsertAsync("1. "); }
    /// <summary>
    /// Block commands insert Markdown prefixes at the caret. The code block is a fence pair with an
    /// empty line between.
    /// </summary>
    private void OnCodeBlock(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_code_block"); InsertAsync("```\n\n```\n"); }
    private void OnHorizontalRule(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_horizontal_rule"); InsertAsync("\n---\n"); }

    /// <summary>
    /// Inline styles pass their Markdown delimiters and a placeholder that is inserted, selected,
    /// when no text is selected.
    /// </summary>
    private void OnBold(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_bold"); WrapSelectionAsync("**", "**", "加粗"); }
    private void OnItalic(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_italic"); WrapSelectionAsync("*", "*", "斜体"); }
    private void OnStrikethrough(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_strikethrough"); WrapSelectionAsync("~~", "~~", "删除线"); }
    private void OnInlineCode(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_inline_code"); WrapSelectionAsync("`", "`", "代码"); }

    private void OnInlineMath(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_inline_math"); WrapSelectionAsync("$", "$", "E=mc^2"); }

    private void OnBlockMath(object sender, RoutedEventArgs e)
    {
        Telemetry.ReportEvent(_settings, "command_block_math");
        // Source mode inserts a literal $$ block with sample content. Rich mode lets the page
        // build the math block, and nothing happens until the editor is ready.
        if (_sourceMode) { InsertAsync("\n$$\nE=mc^2\n$$\n\n"); return; }
        if (_editorReady) InsertMathBlockAndFocusAsync();
    }

    /// <summary>
    /// Inserts a math block and moves keyboard focus back into the editor.
    /// </summary>
    private async Task InsertMathBlockAndFocusAsync()
    {
        // Focus is moved only after the page call has completed.
        await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.insertMathBlock()");
        WebView.Focus();
    }

    private void OnMathTemplate(object sender, RoutedEventArgs e)
    {
        // The Tag string is inserted verbatim, and senders without a string Tag are ignored.
        if (sender is FrameworkElement fe && fe.Tag is string snippet)
            InsertAsync(snippet);
    }
}
