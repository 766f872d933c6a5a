/*
 * Sends ribbon editing commands to a JavaScript `window.editorApi` object inside the WebView2
 * control. Each command picks a source-mode function (prefixed "source") when `_sourceMode` is
 * set, or otherwise a rich-editor function, which is only called once `_editorReady` is true. Text
 * arguments become JavaScript string literals through `JsonSerializer.Serialize` and are
 * concatenated into the script. Copy and cut read the selection back from the page and put it on
 * the Windows clipboard, and cut then removes it. Most handlers report a telemetry event with
 * `_settings` before acting.
 */
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MDEditor;

// Keeps the WebView2 editor in sync with formatting commands from the ribbon.
public partial class MainWindow
{
    /// <summary>
    /// Nothing is inserted without an open document. `_sourceMode` is tested before `_editorReady`,
    /// so a source-mode insertion runs even when the rich editor is not ready. Focus goes back to
    /// the WebView only on the rich path.
    /// </summary>
    private async Task InsertAsync(string snippet)
    {
        if (!_documentOpen)
        {
            return;
        }

        if (_sourceMode)
        {
            await WebView.CoreWebView2.ExecuteScriptAsync(
                "window.editorApi.sourceReplaceSelection(" + JsonSerializer.Serialize(snippet) + ")");
            return;
        }

        if (!_editorReady)
        {
            return;
        }

        await WebView.CoreWebView2.ExecuteScriptAsync(
            "window.editorApi.insert(" + JsonSerializer.Serialize(snippet) + ")");
        WebView.Focus();
    }

    // Return focus to the rich editor.
    private async Task FocusEditorAsync()
    {
        if (!_documentOpen || !_editorReady || _sourceMode)
        {
            return;
        }

        // Focusing the WPF control first lets keyboard input reach the WebView before the page
        // editor is asked to take its own focus.
        WebView.Focus();
        await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.focus()");
    }

    /// <summary>
    /// Unlike `InsertAsync`, this method has no `_documentOpen` check. It passes the before marker,
    /// the after marker and the placeholder as three serialized arguments, in that order.
    /// </summary>
    private async Task WrapSelectionAsync(string before, string after, string placeholder)
    {
        if (_sourceMode)
        {
            await WebView.CoreWebView2.ExecuteScriptAsync(
                "window.editorApi.sourceWrapSelection(" + JsonSerializer.Serialize(before) + ", " +
                JsonSerializer.Serialize(after) + ", " + JsonSerializer.Serialize(placeholder) + ")");
            return;
        }

        if (!_editorReady)
        {
            return;
        }

        string script = "window.editorApi.wrapSelection(" + JsonSerializer.Serialize(before) + ", " +
                        JsonSerializer.Serialize(after) + ", " + JsonSerializer.Serialize(placeholder) + ")";
        await WebView.CoreWebView2.ExecuteScriptAsync(script);
        WebView.Focus();
    }

    private void OnUndo(object sender, RoutedEventArgs e)
    {
        // Telemetry is reported before the mode checks, so an undo is counted even when no script
        // is sent. The script call is not awaited, so the handler returns while it runs.
        Telemetry.ReportEvent(_settings, "command_undo");
        if (_sourceMode)
        {
            WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.sourceUndo()");
            return;
        }

        if (_editorReady)
        {
            WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.undo()");
        }
    }

    private void OnRedo(object sender, RoutedEventArgs e)
    {
        // Redo mirrors undo: it is counted first, then sent to the source or rich editor.
        Telemetry.ReportEvent(_settings, "command_redo");
        if (_sourceMode)
        {
            WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.sourceRedo()");
            return;
        }

        if (_editorReady)
        {
            WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.redo()");
        }
    }

    private async void OnCut(object sender, RoutedEventArgs e)
    {
        if (_sourceMode)
        {
            // In source mode the page returns an object whose "text" property holds the selection.
            // `ExecuteScriptAsync` delivers it as JSON text, which `JsonDocument` parses.
            string result = await WebView.CoreWebView2.ExecuteScriptAsync(
                "window.editorApi.sourceGetSelection()");
            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(result);
            string selection = document.RootElement.GetProperty("text").GetString() ?? string.Empty;
            if (selection.Length > 0)
            {
                Telemetry.ReportEvent(_settings, "command_cut");
                System.Windows.Clipboard.SetText(selection);
            }

            // The selection is replaced with an empty string whether or not any text was selected.
            await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.sourceReplaceSelection('')");
            return;
        }

        if (!_editorReady)
        {
            return;
        }

        // The rich editor's selection arrives as a JSON string. For example, the raw result
        // `"abc"` with its quotes deserializes to abc, and a JSON null becomes empty.
        string raw = await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.getSelection()");
        string selected = System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? string.Empty;
        if (string.IsNullOrEmpty(selected))
        {
            return;
        }

        Telemetry.ReportEvent(_settings, "command_cut");
        System.Windows.Clipboard.SetText(selected);
        // The clipboard is filled before `cutSelection` removes the text from the editor.
        await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.cutSelection()");
    }

    private async void OnCopy(object sender, RoutedEventArgs e)
    {
        if (_sourceMode)
        {
            string result = await WebView.CoreWebView2.ExecuteScriptAsync(
                "window.editorApi.sourceGetSelection()");
            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(result);
            // A selection that is null or empty leaves the clipboard untouched and reports no
            // telemetry.
            string selection = document.RootElement.GetProperty("text").GetString() ?? string.Empty;
            if (selection.Length > 0)
            {
                Telemetry.ReportEvent(_settings, "command_copy");
                System.Windows.Clipboard.SetText(selection);
            }
            return;
        }

        if (!_editorReady)
        {
            return;
        }

        string raw = await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.getSelection()");
        string selected = System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? string.Empty;
        if (!string.IsNullOrEmpty(selected))
        {
            Telemetry.ReportEvent(_settings, "command_copy");
            System.Windows.Clipboard.SetText(selected);
        }
    }

    private void OnPaste(object sender, RoutedEventArgs e)
    {
        if (_sourceMode)
        {
            // Source mode inserts the raw clipboard text, with no normalization or repair.
            if (System.Windows.Clipboard.ContainsText())
            {
                Telemetry.ReportEvent(_settings, "command_paste");
                WebView.CoreWebView2.ExecuteScriptAsync(
                    "window.editorApi.sourceReplaceSelection(" +
                    JsonSerializer.Serialize(System.Windows.Clipboard.GetText()) + ")");
            }

            return;
        }

        if (_editorReady && System.Windows.Clipboard.ContainsText())
        {
            Telemetry.ReportEvent(_settings, "command_paste");
            // Normalize the pasted text and repair Mermaid blocks before inserting it.
            string paste = MarkdownMermaidRepairer.Repair(
                MarkdownImportNormalizer.Normalize(System.Windows.Clipboard.GetText()));
            // The cleaned text goes to `pasteText`, not to `insert`, and the script call is not
            // awaited.
            WebView.CoreWebView2.ExecuteScriptAsync(
                "window.editorApi.pasteText(" + JsonSerializer.Serialize(paste) + ")");
        }
    }

    private void OnSelectAll(object sender, RoutedEventArgs e)
    {
        // Select-all is counted before checking whether the rich editor is ready.
        Telemetry.ReportEvent(_settings, "command_select_all");
        if (_sourceMode)
        {
            WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.sourceSelectAll()");
            return;
        }

        if (_editorReady)
        {
            WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.selectAll()");
        }
    }

    private void OnHeading(object sender, RoutedEventArgs e)
    {
        // The heading level comes from the sender's Tag. For example, Tag "3" gives the prefix
        // "### ". A missing or non-numeric Tag does nothing and reports nothing.
        if (sender is FrameworkElement item && item.Tag is string text &&
            int.TryParse(text, out int level))
        {
            Telemetry.ReportEvent(_settings, "command_heading_" + level);
            // `new string('#', level)` repeats the hash sign; a level of 0 inserts just a space.
            InsertAsync(new string('#', level) + " ");
        }
    }

    private void OnBlockquote(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_blockquote"); InsertAsync("> "); }

    private void OnBulletList(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_bullet_list"); InsertAsync("- "); }

    private void OnOrderedList(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_ordered_list"); InsertAsync("1. "); }

    /// <summary>
    /// The code-block snippet is an opening fence, an empty line, a closing fence and a trailing
    /// newline.
    /// </summary>
    private void OnCodeBlock(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_code_block"); InsertAsync("```\n\n```\n"); }

    private void OnHorizontalRule(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_horizontal_rule"); InsertAsync("\n---\n"); }

    /// <summary>
    /// Each inline command wraps the selection in its marker pair and supplies placeholder text as
    /// the third argument.
    /// </summary>
    private void OnBold(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_bold"); WrapSelectionAsync("**", "**", "加粗"); }

    private void OnItalic(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_italic"); WrapSelectionAsync("*", "*", "斜体"); }

    private void OnStrikethrough(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_strikethrough"); WrapSelectionAsync("~~", "~~", "删除线"); }

    private void OnInlineCode(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_inline_code"); WrapSelectionAsync("`", "`", "代码"); }

    private void OnInlineMath(object sender, RoutedEventArgs e) { Telemetry.ReportEvent(_settings, "command_inline_math"); WrapSelectionAsync("$", "$", "E=mc^2"); }

    private void OnBlockMath(object sender, RoutedEventArgs e)
    {
        Telemetry.ReportEvent(_settings, "command_block_math");
        // In source mode a literal `$$` block with a sample formula is inserted, framed by blank
        // lines; the rich editor builds its own math block instead.
        if (_sourceMode)
        {
            InsertAsync("\n$$\nE=mc^2\n$$\n\n");
            return;
        }

        if (_editorReady)
        {
            InsertMathBlockAndFocusAsync();
        }
    }

    /// <summary>
    /// The math block is awaited before focus returns to the WebView.
    /// </summary>
    private async Task InsertMathBlockAndFocusAsync()
    {
        await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.insertMathBlock()");
        WebView.Focus();
    }

    // Math template buttons carry their snippet in Tag; one click inserts it.
    private void OnMathTemplate(object sender, RoutedEventArgs e)
    {
        // Buttons whose Tag is not a string are ignored, and this command reports no telemetry.
        if (sender is FrameworkElement item && item.Tag is string snippet)
        {
            InsertAsync(snippet);
        }
    }
}
