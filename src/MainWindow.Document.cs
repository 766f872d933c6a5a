/*
 * Runs a document's life in the main window: open, new, save and close, plus drops, source view,
 * outline, print and exports. Every path that replaces the text first asks ConfirmSaveChangesAsync
 * and then loads through SetMarkdownAsync. After that it resets _currentFile, _droppedName and
 * _modified and refreshes the file claim, image base and title. Print and export requests go to
 * the editor page through window.editorApi. Each waits, with a timeout, on a TaskCompletionSource
 * field that the page's reply completes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using MDEditor.Export;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace MDEditor;

// 文档生命周期：打开、新建、保存、关闭，源码视图、大纲、拖放与导出
public partial class MainWindow
{
    /// <summary>
    /// True while the page shows the plain source box; find, replace and ToggleSourceMode branch on
    /// it.
    /// </summary>
    bool _sourceMode;
    /// <summary>
    /// Set by source edits and by dropped text, and cleared by loading or a successful write. It
    /// adds the title's asterisk and triggers the unsaved-changes prompt.
    /// </summary>
    bool _modified;
    /// <summary>
    /// Once true, OnClosing lets the window close without asking again, and the replace window's
    /// Closed handler stops reactivating this window.
    /// </summary>
    bool _closeConfirmed;
    bool _outlineVisible;
    ReplaceToolWindow? _replaceWindow;
    /// <summary>
    /// Set when the replace window was hidden because another process took the foreground;
    /// OnWindowActivated shows the window again and resets the flag.
    /// </summary>
    bool _restoreReplaceWindow;
    bool _ribbonCollapsed;
    /// <summary>
    /// Set by clicking a tab of the collapsed ribbon. While it is true, hover no longer switches
    /// tabs and leaving the flyout does not start the close timer.
    /// </summary>
    bool _transientRibbonPinned;
    /// <summary>
    /// True only while a hover-driven change of the selected tab is in progress.
    /// </summary>
    bool _ribbonHoverChangingSelection;
    /// <summary>
    /// Screen point where a press began on the maximized window's title bar; a non-null value means
    /// a restore-and-drag is pending.
    /// </summary>
    Point? _maximizedDragStart;
    /// <summary>
    /// Where that press fell: its X as a fraction 0..1 of the window width, and its clamped Y
    /// offset inside the title bar. Both are used to place the restored window under the pointer.
    /// </summary>
    double _maximizedDragFraction;
    double _maximizedDragTitleOffset;
    /// <summary>
    /// Editor visibility to apply when the File backstage closes; SetEditorVisibility writes here
    /// while the backstage covers the editor.
    /// </summary>
    Visibility _webViewBeforeBackstage = Visibility.Visible;
    CoreWebView2Environment? _webViewEnv;
    Task? _startupOpenTask;
    /// <summary>
    /// Text and name stored by QueueDroppedText and held until OpenDroppedTextAsync consumes them.
    /// </summary>
    string? _pendingDroppedText;
    string? _pendingDroppedName;
    // 拖入的文本没有路径，标题与另存为默认名使用它的文件名
    string? _droppedName;
    /// <summary>
    /// When non-null, WriteDocumentAsync and the switch into source view use this instead of the
    /// editor's content. Entering source view and closing the document clear it.
    /// </summary>
    string? _shadowFallbackMarkdown;
    /// <summary>
    /// Each request stores its own completion source here. A newer request replaces an older one,
    /// and the older one then simply times out.
    /// </summary>
    TaskCompletionSource<string>? _exportHtmlTcs;
    TaskCompletionSource<WordDiagramExport>? _wordDiagramsTcs;
    /// <summary>
    /// Incremented for every diagram request and passed to the page with it, so each request
    /// carries a distinct id.
    /// </summary>
    int _activeWordDiagramsRequestId;

    /// <summary>
    /// Win32 imports. OnWindowDeactivated pairs GetForegroundWindow with GetWindowThreadProcessId
    /// to learn whether the new foreground window belongs to this process.
    /// </summary>
    delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] static extern nint GetWindow(nint hWnd, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindowAsync(nint hWnd, int command);
    [DllImport("user32.dll")] static extern bool IsIconic(nint hWnd);

    /// <summary>
    /// Matches a Mermaid fence at the start of any line: up to three spaces of indent, three or
    /// more backticks or tildes, then the word mermaid in any case. "   ~~~Mermaid" matches; four
    /// spaces of indent or "```mermaidx" do not.
    /// </summary>
    static readonly Regex MermaidFenceRegex = new(@"^ {0,3}(`{3,}|~{3,})\s*mermaid\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    /// <summary>
    /// Each CJK ideograph counts as one word, and each run of other non-space characters counts as
    /// one. "Hello 世界!" gives Hello, 世, 界 and !, a count of 4.
    /// </summary>
    static readonly Regex WordRegex = new(@"\p{IsCJKUnifiedIdeographs}|[^\s\p{IsCJKUnifiedIdeographs}]+");

    /// <summary>
    /// Uses the saved path first, then the dropped file's name, then the localized Untitled.
    /// </summary>
    string DocumentName() => _currentFile != null ? Path.GetFileName(_currentFile) : _droppedName ?? L("Untitled");
    /// <summary>
    /// Null for a document without a path. Print and PDF export receive this as the folder for the
    /// document's images.
    /// </summary>
    string? ImageFolder() => _currentFile != null ? Path.GetDirectoryName(Path.GetFullPath(_currentFile)) : null;
    string MarkdownFilter() => $"{L("Markdown files")} (*.md;*.markdown)|*.md;*.markdown|{L("Text files")} (*.txt)|*.txt|{L("All files")} (*.*)|*.*";

    void UpdateTitle()
    {
        // With a modified document open the title reads "notes.md * - " followed by the app name.
        // With no document open it is only the localized app name.
        Title = (_documentOpen ? DocumentName() + (_modified ? " *" : "") + " - " : "") + LocalizationManager.AppName(_settings.Language);
    }

    /// <summary>
    /// ToList hands the list box a new list, so later changes show only when this is called again.
    /// </summary>
    void RefreshRecentMenu() => BackstageRecentList.ItemsSource = _settings.RecentFiles.ToList();

    /// <summary>
    /// OnRibbonSurfaceMouseLeave starts the timer, and its tick closes the collapsed ribbon's
    /// flyout.
    /// </summary>
    void InitializeRibbonHoverBehavior() => _ribbonHoverCloseTimer.Tick += (_, _) => CloseTransientRibbon();

    void ActivateRibbonTab(int index) => RibbonTabs.SelectedIndex = index;

    // 选项卡标题带 Alt 访问键：译文含该字母时加下划线，否则在末尾补 (_X)
    void UpdateRibbonAccessHeaders()
    {
        string[] names = ["File", "Home", "Insert", "View", "Settings", "Help"];
        // One access letter per entry of names, matched by index; the loop also stops at the
        // number of tabs present.
        const string keys = "FHIVSL";
        for (var i = 0; i < names.Length && i < RibbonTabs.Items.Count; i++)
        {
            if (RibbonTabs.Items[i] is not TabItem tab) continue;
            var text = L(names[i]);
            var at = text.IndexOf(keys[i].ToString(), StringComparison.OrdinalIgnoreCase);
            // A translation "File" contains F and becomes "_File"; "Help" has no L and becomes
            // "Help (_L)". The search ignores case, so the underscore goes before the first
            // matching letter of either case.
            tab.Header = at < 0 ? $"{text} (_{keys[i]})" : text.Insert(at, "_");
        }
    }

    void OnWindowSourceInitialized(object? sender, EventArgs e) => SetDarkTitleBar(_dark);

    /// <summary>
    /// Keeps the caption button's icon and tooltip in step with the window state, however that
    /// state changed.
    /// </summary>
    void OnWindowStateChanged(object? sender, EventArgs e)
    {
        MaximizeIcon.Data = WindowState == WindowState.Maximized ? FluentIcons.SquareMultiple : FluentIcons.FullScreenMaximize;
        MaximizeButton.ToolTip = L(WindowState == WindowState.Maximized ? "Restore" : "Maximize");
    }

    // ---------------------------------------------------------------- open, new, save, close

    async void OnOpen(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = MarkdownFilter() };
        if (dialog.ShowDialog(this) == true) await OpenPathAsync(dialog.FileName);
    }

    /// <summary>
    /// A recent entry whose file has vanished is removed from the saved list, and the backstage
    /// list is rebuilt. A file that exists but fails to read is reported by OpenPathAsync and stays
    /// listed.
    /// </summary>
    async Task OpenRecentFileAsync(string path)
    {
        if (File.Exists(path))
        {
            await OpenPathAsync(path);
            return;
        }
        ShowLocalizedMessage(L("Notice"), L("The file no longer exists and was removed from the recent list.") + "\n" + path, MessageBoxButton.OK, MessageBoxImage.Information);
        _settings.RecentFiles.Remove(path);
        _settings.Save();
        RefreshRecentMenu();
    }

    // 文件已在其他窗口打开时交给那个窗口；否则在本窗口载入并接管该文件
    async Task OpenPathAsync(string path)
    {
        var fullPath = Path.GetFullPath(path);
        // The registry check comes first, so a file open in another window just activates that
        // window without a save prompt here. A cancelled prompt also stops the open.
        if (DocumentWindowRegistry.TryActivateExisting(fullPath) || !await ConfirmSaveChangesAsync()) return;
        string text;
        // The file is read before anything changes, so a failed read leaves the current document
        // as it was.
        try { text = await File.ReadAllTextAsync(fullPath); }
        catch (Exception ex)
        {
            ShowLocalizedMessage(L("Error"), L("Unable to open the file.") + "\n" + ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        ShowDocument();
        await SetMarkdownAsync(text);
        _droppedName = null;
        // Reset only after the new text is in place; AdoptPath then records the path and retitles
        // the window.
        _modified = false;
        AdoptPath(fullPath);
    }

    // 记入最近文件，并把本窗口对文件的占用移到新路径
    void AdoptPath(string fullPath)
    {
        _currentFile = fullPath;
        _settings.AddRecentFile(fullPath);
        _settings.Save();
        // UpdateImageBase and UpdateTitle run after _currentFile is set because both are derived
        // from it.
        ClaimDocument(fullPath);
        UpdateImageBase();
        UpdateTitle();
    }

    void ClaimDocument(string? path)
    {
        // The previous claim is always released first. A null path leaves the window with no
        // claim, as for new or closed documents.
        _documentRegistry?.Dispose();
        _documentRegistry = path == null ? null : DocumentWindowRegistry.ClaimOrActivate(path);
        _documentRegistry?.Listen(this);
    }

    void ShowDocument()
    {
        // Marks a document as open and swaps the startup preview for the editor.
        _documentOpen = true;
        StartupPreview.Visibility = Visibility.Collapsed;
        SetEditorVisibility(Visibility.Visible);
    }

    // 后台页（File）显示时编辑器被隐藏，返回时恢复记下的可见性，所以这时只改记下的值
    void SetEditorVisibility(Visibility visibility)
    {
        if (BackstagePanel.Visibility == Visibility.Visible) _webViewBeforeBackstage = visibility;
        else WebView.Visibility = visibility;
    }

    // 未保存提示：是=先保存（另存为被取消则整体取消），否=放弃修改，取消=中止
    async Task<bool> ConfirmSaveChangesAsync()
    {
        // With nothing open or nothing changed, the caller may proceed without a prompt.
        if (!_documentOpen || !_modified) return true;
        var answer = ShowLocalizedMessage(L("Unsaved changes"), string.Format(L("Save changes to {0}?"), DocumentName()), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (answer == MessageBoxResult.Cancel) return false;
        // No proceeds without saving. Yes proceeds only if SaveAsync returns true, so a cancelled
        // Save As or a failed write cancels the whole operation.
        return answer == MessageBoxResult.No || await SaveAsync();
    }

    async void OnSave(object sender, RoutedEventArgs e) => await SaveAsync();

    async void OnSaveAs(object sender, RoutedEventArgs e) => await SaveAsAsync();

    async Task<bool> SaveAsync()
    {
        // With no document open there is nothing to save, and that counts as success.
        if (!_documentOpen) return true;
        // Untitled and dropped documents have no path, so they go through Save As.
        return _currentFile == null ? await SaveAsAsync() : await WriteDocumentAsync(_currentFile);
    }

    async Task<bool> SaveAsAsync()
    {
        if (!_documentOpen) return true;
        // The suggested name is the current file's name, else the dropped name, else Untitled.md.
        var dialog = new SaveFileDialog { Filter = MarkdownFilter(), DefaultExt = ".md", FileName = _currentFile != null ? Path.GetFileName(_currentFile) : _droppedName ?? "Untitled.md" };
        if (_currentFile != null) dialog.InitialDirectory = Path.GetDirectoryName(_currentFile);
        if (dialog.ShowDialog(this) != true) return false;
        var fullPath = Path.GetFullPath(dialog.FileName);
        // AdoptPath runs only after a successful write, so a failed Save As keeps the old path and
        // claim.
        if (!await WriteDocumentAsync(fullPath)) return false;
        _droppedName = null;
        AdoptPath(fullPath);
        return true;
    }

    // 保存的是修复 Mermaid 之前载入的原文（首次编辑前），否则取编辑器当前内容
    async Task<bool> WriteDocumentAsync(string path)
    {
        try
        {
            // Written as UTF-8 without a byte-order mark. On failure the error is shown and
            // _modified stays set.
            await File.WriteAllTextAsync(path, _shadowFallbackMarkdown ?? await GetMarkdownAsync(), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            ShowLocalizedMessage(L("Error"), L("Unable to save the file.") + "\n" + ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        _modified = false;
        UpdateTitle();
        return true;
    }

    async void OnNew(object sender, RoutedEventArgs e)
    {
        // Resets to an empty untitled document; ClaimDocument(null) releases the claim on the
        // previous file.
        if (!await ConfirmSaveChangesAsync()) return;
        ShowDocument();
        await SetMarkdownAsync("");
        _currentFile = null;
        _droppedName = null;
        _modified = false;
        ClaimDocument(null);
        UpdateImageBase();
        UpdateTitle();
        await FocusEditorAsync();
    }

    // Ctrl+N：新窗口即新的程序实例，不带参数
    Task OnControlNewAsync()
    {
        // Starts the same executable directly, without the shell; a failure to start is only
        // reported.
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false }); }
        catch (Exception ex) { ShowLocalizedMessage(L("Error"), ex.Message, MessageBoxButton.OK, MessageBoxImage.Error); }
        return Task.CompletedTask;
    }

    async Task CloseCurrentDocumentAsync()
    {
        // The window stays open. Text, path, dropped name and fallback text are cleared, the
        // editor is hidden and the file claim is released.
        if (!_documentOpen || !await ConfirmSaveChangesAsync()) return;
        await SetMarkdownAsync("");
        _documentOpen = false;
        _modified = false;
        _currentFile = null;
        _droppedName = null;
        _shadowFallbackMarkdown = null;
        SetEditorVisibility(Visibility.Hidden);
        StartupPreview.Visibility = Visibility.Collapsed;
        ClaimDocument(null);
        WordCount.Text = "";
        UpdateTitle();
    }

    async void OnClosing(object? sender, CancelEventArgs e)
    {
        // Only the first close attempt with unsaved changes prompts. e.Cancel has to be set before
        // the first await, because the event has already returned by then.
        if (!_closeConfirmed && _documentOpen && _modified)
        {
            // 保存可能是异步的：先取消这次关闭，确认后再关一次
            e.Cancel = true;
            // Cancel keeps the window open with _closeConfirmed still false, so the next close
            // prompts again.
            if (!await ConfirmSaveChangesAsync()) return;
            _closeConfirmed = true;
            // 回答“否”时上面不会让出：再次关闭须等 Closing 事件返回之后
            Dispatcher.InvokeAsync(Close);
            return;
        }
        // Set before the replace window is closed below, so that window's Closed handler does not
        // reactivate this closing window.
        _closeConfirmed = true;
        // When the window is maximized or minimized, its normal-state bounds are saved instead, so
        // the next start opens at normal size.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        _settings.WindowWidth = bounds.Width;
        _settings.WindowHeight = bounds.Height;
        _settings.WindowLeft = bounds.Left;
        _settings.WindowTop = bounds.Top;
        _settings.OutlineVisible = _outlineVisible;
        _settings.Save();
        _replaceWindow?.Close();
    }

    void OnClosed(object? sender, EventArgs e)
    {
        _documentRegistry?.Dispose();
        // Session length is passed in whole seconds, truncated.
        Telemetry.FinishSessionAfterWindowClosed(_settings, (int)(DateTimeOffset.UtcNow - _sessionStartedAt).TotalSeconds);
    }

    // 编辑器就绪后载入启动文件；读取失败时提示并给出空文档
    async Task OpenStartupFileAsync()
    {
        try
        {
            // Awaits the read that was started before the editor was ready. A read failure
            // surfaces here and ends in the catch with an empty document.
            var text = await _startupTextTask!;
            await SetMarkdownAsync(text);
            _currentFile = Path.GetFullPath(_startupFile!);
            _settings.AddRecentFile(_currentFile);
            _settings.Save();
        }
        catch (Exception ex)
        {
            ShowLocalizedMessage(L("Error"), L("Unable to open the file.") + "\n" + ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
            await SetMarkdownAsync("");
        }
        _modified = false;
        StartupPreview.Visibility = Visibility.Collapsed;
        SetEditorVisibility(Visibility.Visible);
        UpdateImageBase();
        UpdateTitle();
        // Cleared so the startup file loads only once.
        _startupFile = null;
        _startupTextTask = null;
    }

    // ---------------------------------------------------------------- drops

    internal void QueueDroppedText(string name, string text)
    {
        // A second call before the first is consumed overwrites it.
        _pendingDroppedName = name;
        _pendingDroppedText = text;
    }

    // 拖入的文本作为未命名、已修改的文档载入，名字沿用拖入的文件名
    async Task OpenDroppedTextAsync()
    {
        // The pending fields are cleared before the first await, so a repeated call during loading
        // finds nothing to open.
        if (_pendingDroppedText is not { } text) return;
        _droppedName = _pendingDroppedName;
        _pendingDroppedText = null;
        _pendingDroppedName = null;
        ShowDocument();
        await SetMarkdownAsync(text);
        _currentFile = null;
        // Marked modified because the text exists in no file yet, so closing or replacing it
        // prompts to save.
        _modified = true;
        UpdateImageBase();
        UpdateTitle();
    }

    // 本窗口是未命名、未修改的空文档时就地载入，否则交给一个新实例
    async void HandleBrowserFileDrop(string name, string text)
    {
        // Only an open, untitled, unmodified document whose text is empty is replaced in place.
        if (_documentOpen && _currentFile == null && !_modified && (await GetMarkdownAsync()).Length == 0)
        {
            QueueDroppedText(name, text);
            await OpenDroppedTextAsync();
            return;
        }
        try
        {
            // An N-format GUID (32 hex digits) keeps the temporary name unique. The new instance
            // gets the file's path and the original name after --dropped-text.
            var temp = Path.Combine(Path.GetTempPath(), "mdeditor_drop_" + Guid.NewGuid().ToString("N") + ".md");
            await File.WriteAllTextAsync(temp, text);
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { ArgumentList = { "--dropped-text", temp, name } });
        }
        catch (Exception ex)
        {
            ShowLocalizedMessage(L("Error"), ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void OnFileDragOver(object sender, DragEventArgs e)
    {
        // File lists and Unicode text are accepted as copies; anything else shows as not
        // droppable.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.UnicodeText) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    async void OnFileDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // Only the first of several dropped files is opened. Dropped text is normalized and
        // inserted, not loaded as a new document.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
            await OpenPathAsync(files[0]);
        else if (e.Data.GetData(DataFormats.UnicodeText) is string text)
            await InsertAsync(MarkdownImportNormalizer.Normalize(text));
    }

    // ---------------------------------------------------------------- source view and outline

    void OnToggleSourceMode(object sender, RoutedEventArgs e) => ToggleSourceMode();

    // 源码视图在编辑器页面内：进入时把当前文本（载入原文优先）交给源码框，返回时重新载入富文本
    async void ToggleSourceMode()
    {
        // Ignored while no document is open or before the editor page is ready.
        if (!_documentOpen || !_editorReady) return;
        if (!_sourceMode)
        {
            // The fallback text takes precedence over the editor content. It is dropped once
            // handed to the source box, because source edits supersede it.
            var text = _shadowFallbackMarkdown ?? await GetMarkdownAsync();
            _sourceMode = true;
            _shadowFallbackMarkdown = null;
            await SetSourceTextAsync(text);
            await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setSourceMode(true)");
            await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setSourceWrap(" + (_settings.SourceWordWrap ? "true" : "false") + ")");
        }
        else
        {
            // The source text is read before source mode is switched off and then reloaded into
            // the rich editor, so edits made in source view survive the switch.
            var text = await GetSourceTextAsync();
            await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setSourceMode(false)");
            _sourceMode = false;
            await SetMarkdownAsync(text);
        }
    }

    void OnSourceTextChanged(string text)
    {
        // Every source edit refreshes the cached text, word count, modified flag and title
        // together. ReplaceAllAsync also calls this after a source-mode replacement.
        _sourceText = text;
        WordCount.Text = LocalizationManager.WordCount(WordRegex.Matches(text).Count, _settings.Language);
        _modified = true;
        UpdateTitle();
    }

    void OnToggleOutline(object sender, RoutedEventArgs e) => ToggleOutline();

    void ToggleOutline()
    {
        _outlineVisible = !_outlineVisible;
        // The width comes from settings, and zero hides the column. The new state is saved at
        // once.
        OutlineColumn.Width = new GridLength(_outlineVisible ? _settings.OutlineWidth : 0);
        OutlinePanel.Visibility = _outlineVisible ? Visibility.Visible : Visibility.Collapsed;
        _settings.OutlineVisible = _outlineVisible;
        _settings.Save();
        // Asks the page for its headings again, so a reopened outline is not stale.
        if (_outlineVisible && _editorReady) WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.pushHeadings()");
    }

    void UpdateOutline(List<OutlineEntry> entries)
    {
        OutlineList.Items.Clear();
        // Each item is indented 8 px plus 14 per level above 1. Level 3 gives 36, and level 0 or
        // less stays at 8.
        foreach (var entry in entries)
        {
            // 内容是条目本身（显示其 Text）而不是字符串：标题是文档的文字，切换语言时不翻译
            var item = new ListBoxItem { Content = entry, Padding = new Thickness(8 + 14 * Math.Max(0, entry.Level - 1), 3, 8, 3) };
            // Each item captures its entry and scrolls the editor to that heading's index. The
            // null check skips clicks once the WebView core is gone.
            item.PreviewMouseLeftButtonUp += (_, _) => WebView.CoreWebView2?.ExecuteScriptAsync($"window.editorApi.scrollToHeading({entry.Idx})");
            OutlineList.Items.Add(item);
        }
    }

    // ---------------------------------------------------------------- print and export

    // 页面渲染导出用 HTML（KaTeX、高亮代码、Mermaid SVG），最多等 30 秒
    async Task<string> GetExportHtmlAsync(bool forPrint)
    {
        // Waits at most 30 seconds for the editor; WaitAsync throws TimeoutException if it never
        // becomes ready.
        if (!_editorReady) await _editorReadySignal.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // RunContinuationsAsynchronously stops the code that completes this source from running
        // the rest of this method inline.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _exportHtmlTcs = completion;
        try
        {
            await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.requestExportHtml(" + (forPrint ? "true" : "false") + ")");
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            // Cleared only if no newer request has replaced it, so a timeout here cannot wipe a
            // later request's completion source.
            if (_exportHtmlTcs == completion) _exportHtmlTcs = null;
        }
    }

    async Task<WordDiagramExport?> RenderWordDiagramsAsync()
    {
        var completion = new TaskCompletionSource<WordDiagramExport>(TaskCreationOptions.RunContinuationsAsynchronously);
        _wordDiagramsTcs = completion;
        var requestId = ++_activeWordDiagramsRequestId;
        try
        {
            await WebView.CoreWebView2.ExecuteScriptAsync($"window.editorApi.renderWordDiagrams({requestId})");
            // Diagrams get 60 seconds; a timeout or a script failure returns null.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        catch
        {
            // 图未渲染出来时 Mermaid 块按代码导出
            return null;
        }
        finally
        {
            if (_wordDiagramsTcs == completion) _wordDiagramsTcs = null;
        }
    }

    async void OnPrint(object sender, RoutedEventArgs e)
    {
        // Print needs an open document and the shared WebView2 environment that the preview window
        // uses.
        if (!_documentOpen || _webViewEnv == null) return;
        var title = Path.GetFileNameWithoutExtension(DocumentName());
        try
        {
            var html = await GetExportHtmlAsync(true);
            await new PrintPreviewWindow(this, title, L("Print")).OpenAsync(html, title, _webViewEnv, ImageFolder());
        }
        catch (Exception ex)
        {
            // The exception message also goes through L, so known messages can appear translated.
            ShowLocalizedMessage(L("Print"), L("Print preview failed.") + "\n" + L(ex.Message), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    string? AskExportPath(string filter, string extension)
    {
        if (!_documentOpen) return null;
        // Suggests the document name with its extension swapped: notes.md becomes notes.docx, and
        // an untitled document uses the localized Untitled.
        var dialog = new SaveFileDialog { Filter = filter, DefaultExt = extension, FileName = Path.GetFileNameWithoutExtension(DocumentName()) + extension };
        if (_currentFile != null) dialog.InitialDirectory = Path.GetDirectoryName(_currentFile);
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Exceptions never escape. The progress window is completed on both paths, before any error
    /// message appears.
    /// </summary>
    async Task RunExportAsync(string title, Func<ExportProgressWindow, Task> export)
    {
        var progress = new ExportProgressWindow(this, title);
        progress.Show();
        try
        {
            await export(progress);
            progress.Complete();
        }
        catch (Exception ex)
        {
            progress.Complete();
            ShowLocalizedMessage(L("Export failed"), L(ex.Message), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    async void OnExportWord(object sender, RoutedEventArgs e)
    {
        if (AskExportPath(L("Word document") + " (*.docx)|*.docx", ".docx") is not { } path) return;
        await RunExportAsync(L("Export Word"), async progress =>
        {
            var markdown = await GetMarkdownAsync();
            WordDiagramExport? diagrams = null;
            // Diagrams are rendered only when the Markdown contains a Mermaid fence; otherwise
            // WordExporter receives null for the images.
            if (MermaidFenceRegex.IsMatch(markdown))
            {
                progress.SetStage(L("Rendering diagrams..."));
                diagrams = await RenderWordDiagramsAsync();
            }
            progress.SetStage(L("Writing Word document..."));
            // Runs on a pool thread, off the UI thread, while the document is written.
            await Task.Run(() => WordExporter.Export(markdown, path, diagrams?.Images));
            // Embedding is attempted only when at least one SVG has content.
            if (diagrams != null && diagrams.Svgs.Any(svg => !string.IsNullOrWhiteSpace(svg)))
            {
                // Visio 不可用或嵌入失败时保留图片
                progress.SetStage(L("Embedding diagrams..."));
                await VisioObjectEmbedder.TryEmbedAsync(path, diagrams.Svgs);
            }
        });
    }

    async void OnExportPdf(object sender, RoutedEventArgs e)
    {
        // The WebView2 environment is checked before the path dialog, so no dialog appears when
        // PDF export cannot run.
        if (_webViewEnv is not { } environment || AskExportPath("PDF (*.pdf)|*.pdf", ".pdf") is not { } path) return;
        await RunExportAsync(L("Export PDF"), async progress =>
        {
            progress.SetStage(L("Rendering document..."));
            var html = await GetExportHtmlAsync(true);
            progress.SetStage(L("Writing PDF..."));
            await PdfExporter.ExportAsync(html, Path.GetFileNameWithoutExtension(path), path, environment, ImageFolder());
        });
    }

    async void OnExportHtml(object sender, RoutedEventArgs e)
    {
        if (AskExportPath("HTML (*.html)|*.html", ".html") is not { } path) return;
        await RunExportAsync(L("Export HTML"), async progress =>
        {
            progress.SetStage(L("Rendering document..."));
            // Rendered without print rules; the file name without its extension becomes the page
            // title.
            var html = await GetExportHtmlAsync(false);
            await Task.Run(() => HtmlExporter.WriteHtml(html, Path.GetFileNameWithoutExtension(path), path));
        });
    }

    async void OnExportMediaWiki(object sender, RoutedEventArgs e)
    {
        if (AskExportPath("MediaWiki (*.wiki)|*.wiki", ".wiki") is not { } path) return;
        await RunExportAsync(L("Export MediaWiki"), async _ =>
        {
            // Converts the raw Markdown without rendering it in the page, and writes UTF-8 without
            // a byte-order mark.
            var markdown = await GetMarkdownAsync();
            await File.WriteAllTextAsync(path, MediaWikiExporter.Convert(markdown), new UTF8Encoding(false));
        });
    }
}
