/*
 * Handles the custom window chrome, the collapsible ribbon, the recent-files backstage, and find
 * and replace for a Markdown editor that has two modes: a source text box and a WebView2-hosted
 * editor that is driven through `window.editorApi` scripts. Title bar handlers move, maximize and
 * restore the window. When the window is maximized, a drag restores it and keeps the pointer over
 * the same spot of the title bar. The ribbon is either docked, or collapsed with its selected tab
 * content shown in a flyout; `_ribbonCollapsed`, `_transientRibbonPinned` and
 * `_ribbonHoverCloseTimer` are shared across the handlers to decide when the flyout opens and
 * closes. The find and replace tool window is kept in `_replaceWindow`, its find text is mirrored
 * with the top search box, and it is hidden while another process has the foreground.
 */
using Json = System.Text.Json.JsonSerializer;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;

namespace MDEditor;

public partial class MainWindow
{
    /// <summary>
    /// Opens a recent document from the backstage list on double-click. The clicked element is
    /// mapped to its `ListBoxItem`, so clicks outside an item do nothing.
    /// </summary>
    private async void OnBackstageRecentDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(BackstageRecentList, source) is not ListBoxItem { Content: string path })
            return;
        // The backstage is left only if the path still exists after the open attempt, so a missing
        // file keeps the user on the list.
        await OpenRecentFileAsync(path);
        if (File.Exists(path))
            OnBackstageBack(sender, e);
    }

    /// <summary>
    /// Same as the double-click path but uses the list's current selection, and asks the user to
    /// pick an item when nothing is selected.
    /// </summary>
    private async void OnBackstageRecentOpen(object sender, RoutedEventArgs e)
    {
        if (BackstageRecentList.SelectedItem is not string path)
        {
            ShowLocalizedMessage(L("Notice"), L("Select a recent document first."), MessageBoxButton.OK, MessageBoxImage.Information, null);
            return;
        }
        await OpenRecentFileAsync(path);
        if (File.Exists(path))
            OnBackstageBack(sender, e);
    }

    /// <summary>
    /// Starts a title bar drag, ignoring presses that land on buttons, text boxes or the search
    /// area. A double-click toggles maximize instead of dragging.
    /// </summary>
    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (IsTitleBarInteractiveElement(e.OriginalSource as DependencyObject))
            return;
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            e.Handled = true;
            return;
        }
        if (e.LeftButton != MouseButtonState.Pressed)
            return;
        // A maximized window cannot be dragged directly, so the press is only recorded here. The
        // restore happens in `OnTitleBarMouseMove` once the pointer passes the system drag
        // threshold.
        if (WindowState == WindowState.Maximized)
        {
            _maximizedDragStart = PointToScreen(e.GetPosition(this));
            // The horizontal fraction is clamped to 0..1, and `Math.Max(1, …)` avoids dividing by
            // zero. Example: a click at x=960 in a 1920-wide window gives 0.5.
            _maximizedDragFraction = Math.Clamp(e.GetPosition(this).X / Math.Max(1, ActualWidth), 0, 1);
            // The vertical grab point is kept at least 6 px inside the title bar, so the restored
            // window lands with the pointer still on the bar.
            _maximizedDragTitleOffset = Math.Clamp(e.GetPosition(TitleBar).Y, 6, Math.Max(6, TitleBar.ActualHeight - 6));
            TitleBar.CaptureMouse();
            return;
        }
        // `DragMove` throws `InvalidOperationException` if the left button is no longer down by
        // the time it runs; that case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Finishes a drag that began while the window was maximized. It restores the window and
    /// positions it under the pointer, then hands off to `DragMove`.
    /// </summary>
    private void OnTitleBarMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_maximizedDragStart is not { } start)
            return;
        // If the button was released without a mouse-up reaching the title bar, the pending drag
        // is dropped and capture is released.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _maximizedDragStart = null;
            if (TitleBar.IsMouseCaptured)
                TitleBar.ReleaseMouseCapture();
            return;
        }
        var current = PointToScreen(e.GetPosition(this));
        // Movements smaller than the system drag distance on both axes are treated as a click, not
        // a drag.
        if (Math.Abs(current.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(current.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        _maximizedDragStart = null;
        // `RestoreBounds` is read before changing `WindowState`, because it describes the size the
        // window returns to.
        var restoredWidth = RestoreBounds.Width;
        WindowState = WindowState.Normal;
        // The pointer is re-expressed relative to the restored window. Continuing the example,
        // with a restored width of 800 and fraction 0.5, `Left` is shifted so the pointer sits 400
        // px from the new left edge.
        var pointer = PointFromScreen(current);
        var left = Left;
        var top = Top;
        Left = left + pointer.X - restoredWidth * _maximizedDragFraction;
        Top = top + pointer.Y - _maximizedDragTitleOffset;
        TitleBar.ReleaseMouseCapture();
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Clears any pending maximized drag that never crossed the threshold.
    /// </summary>
    private void OnTitleBarMouseUp(object sender, MouseButtonEventArgs e)
    {
        _maximizedDragStart = null;
        if (TitleBar.IsMouseCaptured)
            TitleBar.ReleaseMouseCapture();
    }

    /// <summary>
    /// Walks visual parents up to the title bar. It returns true when a button, a text box or the
    /// top search container is on the path, so those controls keep their own mouse handling.
    /// </summary>
    private bool IsTitleBarInteractiveElement(DependencyObject? element)
    {
        while (element is not null && !ReferenceEquals(element, TitleBar))
        {
            if (ReferenceEquals(element, TopSearchContainer) || element is ButtonBase or TextBoxBase)
                return true;
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximize(object sender, RoutedEventArgs e) => ToggleMaximize();

    /// <summary>
    /// Flips between maximized and normal, then updates the icon and localized tooltip to describe
    /// the action that the next click will perform.
    /// </summary>
    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        MaximizeIcon.Data = WindowState == WindowState.Maximized ? FluentIcons.SquareMultiple : FluentIcons.FullScreenMaximize;
        MaximizeButton.ToolTip = LocalizationManager.Text(WindowState == WindowState.Maximized ? "Restore" : "Maximize", _settings.Language);
    }

    private void OnWindowClose(object sender, RoutedEventArgs e) => Close();

    private void OnDockedRibbonCollapse(object sender, RoutedEventArgs e) => SetRibbonCollapsed(true);

    private void OnFlyoutRibbonPin(object sender, RoutedEventArgs e) => SetRibbonCollapsed(false);

    /// <summary>
    /// With the ribbon collapsed, a click on any tab except the first pins the flyout, so
    /// hover-leave no longer closes it. The flyout is opened directly only when the clicked tab is
    /// already selected.
    /// </summary>
    private void OnRibbonTabClick(object sender, MouseButtonEventArgs e)
    {
        if (!_ribbonCollapsed || e.OriginalSource is not DependencyObject source)
            return;
        var tab = FindTabItem(source);
        if (tab is null || RibbonTabs.ItemContainerGenerator.IndexFromContainer(tab) == 0)
            return;
        _transientRibbonPinned = true;
        _ribbonHoverCloseTimer.Stop();
        if (ReferenceEquals(tab, RibbonTabs.ItemContainerGenerator.ContainerFromIndex(RibbonTabs.SelectedIndex)))
            OpenTransientRibbon();
    }

    /// <summary>
    /// Hover preview for the collapsed ribbon, inactive while the flyout is pinned. Index 0 (or a
    /// tab not found) is skipped, matching `OpenTransientRibbon`, which never shows the first tab.
    /// </summary>
    private void OnRibbonTabHover(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_ribbonCollapsed || _transientRibbonPinned || e.OriginalSource is not DependencyObject source)
            return;
        var tab = FindTabItem(source);
        if (tab is null)
            return;
        var index = RibbonTabs.ItemContainerGenerator.IndexFromContainer(tab);
        if (index <= 0)
            return;
        _ribbonHoverCloseTimer.Stop();
        if (RibbonTabs.SelectedIndex != index)
        {
            // The flag is raised only around the selection assignment and is reset in `finally`
            // even if the assignment throws.
            _ribbonHoverChangingSelection = true;
            try { RibbonTabs.SelectedIndex = index; }
            finally { _ribbonHoverChangingSelection = false; }
        }
        else if (!RibbonFlyout.IsOpen)
        {
            OpenTransientRibbon();
        }
    }

    /// <summary>
    /// Climbs from the event source to the nearest `TabItem`, crossing into the logical tree for
    /// non-visual elements.
    /// </summary>
    private TabItem? FindTabItem(DependencyObject? source)
    {
        for (var element = source; element is not null; element = GetVisualOrLogicalParent(element))
            if (element is TabItem tab)
                return tab;
        return null;
    }

    private void OnRibbonSurfaceMouseEnter(object sender, System.Windows.Input.MouseEventArgs e) =>
        _ribbonHoverCloseTimer.Stop();

    /// <summary>
    /// Starts the delayed close only for an unpinned, open flyout in collapsed mode.
    /// `OnRibbonSurfaceMouseEnter` stops the timer again if the pointer comes back.
    /// </summary>
    private void OnRibbonSurfaceMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_ribbonCollapsed && !_transientRibbonPinned && RibbonFlyout.IsOpen)
            _ribbonHoverCloseTimer.Start();
    }

    /// <summary>
    /// Closes the open flyout on any press whose ancestor chain does not reach `RibbonTabs`. Tab
    /// clicks are left to the tab handlers.
    /// </summary>
    private void OnMainWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_ribbonCollapsed || !RibbonFlyout.IsOpen || e.OriginalSource is not DependencyObject source)
            return;
        for (var element = source; element is not null; element = GetVisualOrLogicalParent(element))
            if (ReferenceEquals(element, RibbonTabs))
                return;
        CloseTransientRibbon();
    }

    /// <summary>
    /// Double-clicking a tab header toggles between the docked and collapsed ribbon.
    /// </summary>
    private void OnRibbonTabDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source && IsWithinTabItem(source))
            SetRibbonCollapsed(!_ribbonCollapsed);
    }

    private static bool IsWithinTabItem(DependencyObject source)
    {
        for (var element = source; element is not null; element = GetVisualOrLogicalParent(element))
            if (element is TabItem)
                return true;
        return false;
    }

    /// <summary>
    /// `VisualTreeHelper.GetParent` accepts only `Visual` and `Visual3D`. Content elements such as
    /// text runs are therefore walked through their logical parent instead.
    /// </summary>
    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject node) =>
        node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(node)
            : System.Windows.LogicalTreeHelper.GetParent(node);

    /// <summary>
    /// Any flyout is closed first. Docked content is then cleared when collapsing or while the
    /// backstage covers the window, and shown otherwise.
    /// </summary>
    private void SetRibbonCollapsed(bool collapsed)
    {
        _ribbonCollapsed = collapsed;
        CloseTransientRibbon();
        if (collapsed || BackstagePanel.Visibility == Visibility.Visible)
        {
            DockedRibbonContent.Content = null;
            RibbonSpacer.Visibility = Visibility.Collapsed;
        }
        else
            ShowDockedRibbon();
    }

    /// <summary>
    /// Moves the selected tab's content into the docked host. The flyout is closed first so the
    /// same content is not placed in both hosts.
    /// </summary>
    private void ShowDockedRibbon()
    {
        CloseTransientRibbon();
        DockedRibbonContent.Content = RibbonTabs.SelectedContent;
        RibbonSpacer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Opens the flyout only in collapsed mode, outside the backstage, and not for the first tab.
    /// The docked host is emptied before the selected content is moved into the flyout.
    /// </summary>
    private void OpenTransientRibbon()
    {
        if (!_ribbonCollapsed || BackstagePanel.Visibility == Visibility.Visible || RibbonTabs.SelectedIndex == 0)
            return;
        _ribbonHoverCloseTimer.Stop();
        DockedRibbonContent.Content = null;
        FlyoutRibbonContent.Content = RibbonTabs.SelectedContent;
        // The flyout is 20 px narrower than the tab strip, floored at 0 before the tabs have been
        // measured.
        RibbonFlyoutSurface.Width = Math.Max(0, RibbonTabs.ActualWidth - 20);
        RibbonFlyout.IsOpen = true;
    }

    /// <summary>
    /// Also clears the pinned state, so the next hover works normally after any close.
    /// </summary>
    private void CloseTransientRibbon()
    {
        _ribbonHoverCloseTimer.Stop();
        _transientRibbonPinned = false;
        RibbonFlyout.IsOpen = false;
        FlyoutRibbonContent.Content = null;
    }

    private void OnWindowPositionChanged(object sender, EventArgs e) => CloseTransientRibbon();

    /// <summary>
    /// Used for both this window and the replace window. The flyout always closes; the replace
    /// window is hidden only when focus went to a different process.
    /// </summary>
    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        CloseTransientRibbon();
        // Deferred at background priority so the foreground window has changed by the time it is
        // queried.
        Dispatcher.BeginInvoke(() =>
        {
            if (_replaceWindow is null || !_replaceWindow.IsVisible)
                return;
            GetWindowThreadProcessId(GetForegroundWindow(), out var foregroundProcessId);
            // Focus moving between this app's own windows, such as main and replace, leaves the
            // tool window visible.
            if (foregroundProcessId == Environment.ProcessId)
                return;
            _restoreReplaceWindow = true;
            _replaceWindow.Hide();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Brings back a replace window that was hidden on deactivation, refreshing its find text from
    /// the search box first.
    /// </summary>
    private void OnWindowActivated(object? sender, EventArgs e)
    {
        if (!_restoreReplaceWindow || _replaceWindow is null)
            return;
        _restoreReplaceWindow = false;
        if (_replaceWindow.FindText != TopSearchBox.Text)
            _replaceWindow.FindText = TopSearchBox.Text;
        _replaceWindow.Show();
        _replaceWindow.Activate();
    }

    private void OnRibbonShortcut() => SetRibbonCollapsed(!_ribbonCollapsed);

    /// <summary>
    /// Each item's `Tag` holds a heading level as text. For example, "3" inserts "### ".
    /// </summary>
    void OnHeadingSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HeadingPicker?.SelectedItem is not ComboBoxItem { Tag: string raw } || !int.TryParse(raw, out var level))
            return;
        InsertAsync(new string('#', level) + " ");
        // Resetting to index 0 lets the same level be chosen again, since picking the already
        // selected item raises no selection change.
        HeadingPicker.SelectedIndex = 0;
    }

    void OnTopSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        if (TopSearchHint is not null)
            TopSearchHint.Visibility = string.IsNullOrEmpty(TopSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        // The inequality check, together with the one in the `FindChanged` handler, stops the two
        // text fields from updating each other in a loop.
        if (_replaceWindow is not null && _replaceWindow.IsVisible && _replaceWindow.FindText != TopSearchBox.Text)
            _replaceWindow.FindText = TopSearchBox.Text;
    }

    /// <summary>
    /// Reuses the existing replace window if there is one. Otherwise it creates one, wires its
    /// events to this window's find and replace methods, and remembers it in `_replaceWindow`.
    /// </summary>
    void OpenReplacePanel()
    {
        if (BackstagePanel.Visibility == Visibility.Visible)
            OnBackstageBack(this, new RoutedEventArgs());
        if (_replaceWindow is not null)
        {
            // An explicit open cancels any pending restore from `OnWindowActivated`.
            _restoreReplaceWindow = false;
            if (_replaceWindow.FindText != TopSearchBox.Text)
                _replaceWindow.FindText = TopSearchBox.Text;
            if (!_replaceWindow.IsVisible)
                _replaceWindow.Show();
            _replaceWindow.FocusFind();
            return;
        }
        var window = new ReplaceToolWindow(this, _settings.Language) { FindText = TopSearchBox.Text };
        _replaceWindow = window;
        window.FindChanged += value =>
        {
            if (TopSearchBox.Text != value)
                TopSearchBox.Text = value;
        };
        window.Deactivated += OnWindowDeactivated;
        window.FindNextRequested += () => FindInDocument(window.FindText);
        window.ReplaceRequested += ReplaceOne;
        window.ReplaceAllRequested += () => _ = ReplaceAllAsync();
        // The reference is cleared only if it still points at this instance, so a newer window is
        // not forgotten.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_replaceWindow, window))
                _replaceWindow = null;
            _restoreReplaceWindow = false;
        };
        window.Show();
        window.FocusFind();
    }

    void OnToggleReplacePanel(object sender, RoutedEventArgs e)
    {
        if (_replaceWindow is not null && _replaceWindow.IsVisible)
            _replaceWindow.Close();
        else
            OpenReplacePanel();
    }

    /// <summary>
    /// Replaces one match and then moves to the next one. In source mode, if the selection is not
    /// the query (compared case-insensitively), it first searches for a match. It stops if none is
    /// found.
    /// </summary>
    void ReplaceOne()
    {
        if (!_documentOpen || _replaceWindow is null || string.IsNullOrEmpty(_replaceWindow.FindText))
            return;
        var query = _replaceWindow.FindText;
        var replacement = _replaceWindow.ReplacementText;
        if (_sourceMode)
        {
            if (!SourceEditor.SelectedText.Equals(query, StringComparison.OrdinalIgnoreCase))
                FindInDocument(query);
            if (!SourceEditor.SelectedText.Equals(query, StringComparison.OrdinalIgnoreCase))
                return;
            SourceEditor.SelectedText = replacement;
            FindInDocument(query);
        }
        else if (_editorReady)
            WebView.CoreWebView2.ExecuteScriptAsync($"window.editorApi.replaceCurrent({Json.Serialize(query)}, {Json.Serialize(replacement)})");
    }

    /// <summary>
    /// Replaces all case-insensitive literal matches and reports the count. Example: query "a" in
    /// "Aa a" counts and replaces 3.
    /// </summary>
    async System.Threading.Tasks.Task ReplaceAllAsync()
    {
        if (!_documentOpen || _replaceWindow is null || string.IsNullOrEmpty(_replaceWindow.FindText))
            return;
        var query = _replaceWindow.FindText;
        var replacement = _replaceWindow.ReplacementText;
        var count = 0;
        if (_sourceMode)
        {
            // `Regex.Escape` makes the query literal, and the count is taken before the text is
            // replaced.
            count = Regex.Matches(SourceEditor.Text, Regex.Escape(query), RegexOptions.IgnoreCase).Count;
            // A match evaluator returns the replacement verbatim, so `$` sequences in it are not
            // read as group substitutions.
            SourceEditor.Text = Regex.Replace(
                SourceEditor.Text,
                Regex.Escape(query),
                _ => replacement,
                RegexOptions.IgnoreCase);
        }
        else if (_editorReady)
        {
            var result = await WebView.CoreWebView2.ExecuteScriptAsync($"window.editorApi.replaceAll({Json.Serialize(query)}, {Json.Serialize(replacement)})");
            // The script result arrives as JSON and is expected to be a number.
            count = Json.Deserialize<int>(result);
        }
        // The message is owned by the replace window while it is visible, so it appears over that
        // window.
        ShowLocalizedMessage(L("Replace all"), string.Format(L("Replaced {0} occurrence(s)."), count),
            MessageBoxButton.OK, MessageBoxImage.Information,
            _replaceWindow?.IsVisible == true ? _replaceWindow : this);
    }

    void OnTopSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
            return;
        e.Handled = true;
        FindInDocument(TopSearchBox.Text);
    }

    /// <summary>
    /// Finds the next case-insensitive match after the current selection and wraps to the start
    /// when none remains. Blank or whitespace-only queries are ignored.
    /// </summary>
    void FindInDocument(string query)
    {
        if (!_documentOpen || string.IsNullOrWhiteSpace(query))
            return;
        if (_sourceMode)
        {
            // Example: in "ab ab" with "ab" selected at 0, the search starts at 2 and finds 3. The
            // next search starts at 5, finds nothing, and wraps back to 0.
            var start = SourceEditor.SelectionStart + SourceEditor.SelectionLength;
            var index = SourceEditor.Text.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                index = SourceEditor.Text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                return;
            SourceEditor.Select(index, query.Length);
            SourceEditor.ScrollToLine(SourceEditor.GetLineIndexFromCharacterIndex(index));
        }
        else if (_editorReady)
            WebView.CoreWebView2.ExecuteScriptAsync($"window.editorApi.findNext({Json.Serialize(query)})");
    }

    /// <summary>
    /// Writes a diagnostic log and a screenshot to the temp folder. It records the incoming JSON,
    /// shows the outline, waits 800 ms, then logs editor layout measurements from the page and the
    /// WPF column widths.
    /// </summary>
    void HandleSelfTestMessage(string json)
    {
        var probeLog = Path.Combine(Path.GetTempPath(), "mdeditor_selftest.log");
        // `WriteAllText` overwrites the log, so each self-test starts a fresh file that the later
        // append extends.
        File.WriteAllText(probeLog, json + "\n");
        if (!_outlineVisible) ToggleOutline();
        System.Threading.Tasks.Task.Run(async () =>
        {
            await System.Threading.Tasks.Task.Delay(800);
            // WebView2 and WPF element access must run on the UI thread, so the delayed work is
            // marshalled back through the dispatcher.
            await Dispatcher.InvokeAsync(async () =>
            {
                var probe = await WebView.CoreWebView2.ExecuteScriptAsync(
                    "(function(){var ir=document.querySelector('.vditor-ir');var sc=document.querySelector('.vditor-ir .vditor-reset');" +
                    "var k=document.querySelector('.vditor-ir .katex-block')||document.querySelector('.vditor-ir [data-type=math-block]');" +
                    "var cs=getComputedStyle(sc);return JSON.stringify({iw:window.innerWidth,dpr:window.devicePixelRatio,vir:ir.getBoundingClientRect().toJSON()," +
                    "scRect:sc.getBoundingClientRect().toJSON(),ow:sc.offsetWidth,cw:sc.clientWidth,sw:sc.scrollWidth,sh:sc.scrollHeight,ch:sc.clientHeight," +
                    "pr:cs.paddingRight,pl:cs.paddingLeft,oy:cs.overflowY,katex:k?k.getBoundingClientRect().toJSON():null});})()");
                File.AppendAllText(probeLog, $"WPF: win={ActualWidth:F0} webview={WebView.ActualWidth:F0} outlineCol={OutlineColumn.ActualWidth:F0}\nPROBE: {probe}\n");
                var png = Path.Combine(Path.GetTempPath(), "mdeditor_preview.png");
                // The previous preview is removed first, and `File.Create` then writes the new PNG
                // from the capture stream.
                if (File.Exists(png))
                    File.Delete(png);
                using (var fs = File.Create(png))
                    await WebView.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, fs);
            });
        });
    }
}
