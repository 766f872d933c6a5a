/*
 * Handles the custom title bar, the ribbon, the backstage recent list, and find and replace. A
 * title-bar press toggles maximize, starts a drag, or on a maximized window records a drag that
 * OnTitleBarMouseMove turns into restore-then-drag. A collapsed ribbon shows the selected tab in a
 * flyout that hover, clicks, a timer and outside presses open, pin and close. One content object
 * moves between the docked and flyout hosts. Find and replace go to the source box or the rich
 * editor through window.editorApi, with the top search box and replace window kept in sync.
 */
namespace MDEditor {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Web.WebView2.Wpf;
    
    
    public partial class MainWindow {
        
        /// <summary>
        /// ContainerFromElement finds the list item under the double-click, so double-clicking
        /// empty list space does nothing.
        /// </summary>
        private async void OnBackstageRecentDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if ((e.OriginalSource is System.Windows.DependencyObject source)) {
                System.Windows.Controls.ListBoxItem item = System.Windows.Controls.ItemsControl.ContainerFromElement(BackstageRecentList, source) as System.Windows.Controls.ListBoxItem;
                if ((item != null)) {
                    if ((item.Content is string path)) {
                        await this.OpenRecentFileAsync(path);
                        // The backstage closes only if the file exists. For a vanished file it
                        // stays open and shows the list without that entry.
                        if (System.IO.File.Exists(path)) {
                            this.OnBackstageBack(sender, e);
                        }
                        return;
                    }
                }
            }
        }
        
        private async void OnBackstageRecentOpen(object sender, System.Windows.RoutedEventArgs e) {
            // With no entry selected, the user is asked to pick one first.
            if ((!(BackstageRecentList.SelectedItem is string path))) {
                this.ShowLocalizedMessage(L("Notice"), L("Select a recent document first."), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // Same rule as the double-click: the backstage closes only when the file still exists.
            await this.OpenRecentFileAsync(path);
            if (System.IO.File.Exists(path)) {
                this.OnBackstageBack(sender, e);
            }
        }
        
        private void OnTitleBarMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // Buttons, text boxes and the search container keep their own presses.
            if (this.IsTitleBarInteractiveElement(e.OriginalSource as System.Windows.DependencyObject)) {
                return;
            }
            if ((e.ClickCount == 2)) {
                this.ToggleMaximize();
                e.Handled = true;
                return;
            }
            if ((e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)) {
                return;
            }
            // A maximized window cannot be dragged directly, so only the press is recorded. A
            // click at X=960 on a 1920-wide window stores a fraction of 0.5. The title-bar offset
            // is kept at least 6 px from either edge. Capturing the mouse keeps move events
            // arriving.
            if ((this.WindowState == System.Windows.WindowState.Maximized)) {
                this._maximizedDragStart = this.PointToScreen(e.GetPosition(this));
                this._maximizedDragFraction = System.Math.Clamp((e.GetPosition(this).X / System.Math.Max(1, this.ActualWidth)), 0, 1);
                this._maximizedDragTitleOffset = System.Math.Clamp(e.GetPosition(this.TitleBar).Y, 6, System.Math.Max(6, (this.TitleBar.ActualHeight - 6)));
                this.TitleBar.CaptureMouse();
                return;
            }
            try {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down; that case is ignored.
                this.DragMove();
            }
            catch (InvalidOperationException) {
            }
        }
        
        private void OnTitleBarMouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            if ((this._maximizedDragStart is not System.Windows.Point start)) {
                return;
            }
            // Releasing the button before moving far enough cancels the pending drag.
            if ((e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)) {
                this._maximizedDragStart = null;
                if (this.TitleBar.IsMouseCaptured) {
                    this.TitleBar.ReleaseMouseCapture();
                }
                return;
            }
            System.Windows.Point current = this.PointToScreen(e.GetPosition(this));
            // Movement under the system drag threshold in both directions does not count as a drag
            // yet.
            if (((System.Math.Abs((current.X - start.X)) < System.Windows.SystemParameters.MinimumHorizontalDragDistance) 
                        && (System.Math.Abs((current.Y - start.Y)) < System.Windows.SystemParameters.MinimumVerticalDragDistance))) {
                return;
            }
            this._maximizedDragStart = null;
            // Read before the state changes, while RestoreBounds still describes the normal-size
            // window.
            double restoredWidth = this.RestoreBounds.Width;
            this.WindowState = System.Windows.WindowState.Normal;
            System.Windows.Point pointer = this.PointFromScreen(current);
            double left = this.Left;
            double top = this.Top;
            // Keeps the pointer at the same fraction of the restored width. With width 1000,
            // fraction 0.5 and the pointer at 700 in the restored window, Left moves by 200 so the
            // pointer sits at 500. Top uses the stored title offset the same way.
            this.Left = (left + (pointer.X - (restoredWidth * this._maximizedDragFraction)));
            this.Top = (top + (pointer.Y - this._maximizedDragTitleOffset));
            // Capture is released so DragMove can take over the drag.
            this.TitleBar.ReleaseMouseCapture();
            try {
                this.DragMove();
            }
            catch (InvalidOperationException) {
            }
        }
        
        private void OnTitleBarMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this._maximizedDragStart = null;
            if (this.TitleBar.IsMouseCaptured) {
                this.TitleBar.ReleaseMouseCapture();
            }
        }
        
        /// <summary>
        /// Walks up the visual tree from the pressed element and stops at the title bar. A null
        /// source counts as not interactive.
        /// </summary>
        private bool IsTitleBarInteractiveElement(System.Windows.DependencyObject element) {
            for (
            ; ((element != null) 
                        && (element != this.TitleBar)); element = System.Windows.Media.VisualTreeHelper.GetParent(element)) {
                if (((element == this.TopSearchContainer) 
                            || ((element is System.Windows.Controls.Primitives.ButtonBase) 
                            || (element is System.Windows.Controls.Primitives.TextBoxBase)))) {
                    return true;
                }
            }
            return false;
        }
        
        private void OnMinimize(object sender, System.Windows.RoutedEventArgs e) {
            this.WindowState = System.Windows.WindowState.Minimized;
        }
        
        private void OnMaximize(object sender, System.Windows.RoutedEventArgs e) {
            this.ToggleMaximize();
        }
        
        /// <summary>
        /// Updates the icon and tooltip directly as well, without waiting for OnWindowStateChanged.
        /// </summary>
        private void ToggleMaximize() {
            this.WindowState = ((this.WindowState == System.Windows.WindowState.Maximized) ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized);
            this.MaximizeIcon.Data = ((this.WindowState == System.Windows.WindowState.Maximized) ? FluentIcons.SquareMultiple : FluentIcons.FullScreenMaximize);
            this.MaximizeButton.ToolTip = LocalizationManager.Text(((this.WindowState == System.Windows.WindowState.Maximized) ? "Restore" : "Maximize"), this._settings.Language);
        }
        
        private void OnWindowClose(object sender, System.Windows.RoutedEventArgs e) {
            this.Close();
        }
        
        private void OnDockedRibbonCollapse(object sender, System.Windows.RoutedEventArgs e) {
            this.SetRibbonCollapsed(true);
        }
        
        private void OnFlyoutRibbonPin(object sender, System.Windows.RoutedEventArgs e) {
            this.SetRibbonCollapsed(false);
        }
        
        /// <summary>
        /// Acts only while the ribbon is collapsed, and never for index 0, the File tab, which
        /// OpenTransientRibbon also refuses.
        /// </summary>
        private void OnRibbonTabClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if ((!this._ribbonCollapsed 
                        || (!(e.OriginalSource is System.Windows.DependencyObject source)))) {
                return;
            }
            System.Windows.Controls.TabItem target = this.FindTabItem(source);
            if (((target == null) 
                        || (this.RibbonTabs.ItemContainerGenerator.IndexFromContainer(target) == 0))) {
                return;
            }
            // A click pins the flyout so it stays open when the pointer leaves. The flyout opens
            // here only when the clicked tab is already the selected one.
            this._transientRibbonPinned = true;
            this._ribbonHoverCloseTimer.Stop();
            if ((target == this.RibbonTabs.ItemContainerGenerator.ContainerFromIndex(this.RibbonTabs.SelectedIndex))) {
                this.OpenTransientRibbon();
            }
        }
        
        /// <summary>
        /// Hover works only on a collapsed, unpinned ribbon, and not on the File tab.
        /// </summary>
        private void OnRibbonTabHover(object sender, System.Windows.Input.MouseEventArgs e) {
            if ((!this._ribbonCollapsed 
                        || (this._transientRibbonPinned || !(e.OriginalSource is System.Windows.DependencyObject source)))) {
                return;
            }
            System.Windows.Controls.TabItem target = this.FindTabItem(source);
            if ((target == null)) {
                return;
            }
            int index = this.RibbonTabs.ItemContainerGenerator.IndexFromContainer(target);
            if ((index <= 0)) {
                return;
            }
            this._ribbonHoverCloseTimer.Stop();
            // Hovering over another tab only selects it, with _ribbonHoverChangingSelection raised
            // around the change. Hovering over the selected tab opens the flyout if it is closed.
            if ((this.RibbonTabs.SelectedIndex != index)) {
                this._ribbonHoverChangingSelection = true;
                try {
                    this.RibbonTabs.SelectedIndex = index;
                }
                finally {
                    this._ribbonHoverChangingSelection = false;
                }
                return;
            }
            if ((this.RibbonFlyout.IsOpen == false)) {
                this.OpenTransientRibbon();
            }
        }
        
        /// <summary>
        /// Climbs mixed visual and logical parents up to a TabItem; returns null when the source is
        /// outside every tab.
        /// </summary>
        private System.Windows.Controls.TabItem FindTabItem(System.Windows.DependencyObject source) {
            for (
            ; (source != null); source = GetVisualOrLogicalParent(source)) {
                if ((source is System.Windows.Controls.TabItem item)) {
                    return item;
                }
            }
            return null;
        }
        
        private void OnRibbonSurfaceMouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            this._ribbonHoverCloseTimer.Stop();
        }
        
        /// <summary>
        /// Leaving the tabs or the flyout starts the close timer, but only for an open, unpinned
        /// flyout. Entering either one stops the timer.
        /// </summary>
        private void OnRibbonSurfaceMouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            if ((this._ribbonCollapsed 
                        && ((this._transientRibbonPinned == false) 
                        && this.RibbonFlyout.IsOpen))) {
                this._ribbonHoverCloseTimer.Start();
            }
        }
        
        /// <summary>
        /// A press anywhere outside the tab strip and the flyout surface closes an open flyout.
        /// </summary>
        private void OnMainWindowPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if ((!this._ribbonCollapsed 
                        || (!this.RibbonFlyout.IsOpen || !(e.OriginalSource is System.Windows.DependencyObject source)))) {
                return;
            }
            for (System.Windows.DependencyObject node = source; (node != null); node = GetVisualOrLogicalParent(node)) {
                if ((node == this.RibbonTabs) || (node == this.RibbonFlyoutSurface)) {
                    return;
                }
            }
            this.CloseTransientRibbon();
        }
        
        /// <summary>
        /// Double-clicking inside any tab toggles the ribbon between docked and collapsed.
        /// </summary>
        private void OnRibbonTabDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            System.Windows.DependencyObject source = e.OriginalSource as System.Windows.DependencyObject;
            if (((source != null) 
                        && IsWithinTabItem(source))) {
                this.SetRibbonCollapsed((this._ribbonCollapsed == false));
            }
        }
        
        private static bool IsWithinTabItem(System.Windows.DependencyObject source) {
            for (
            ; (source != null); source = GetVisualOrLogicalParent(source)) {
                if ((source is System.Windows.Controls.TabItem)) {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Content elements such as Run are not Visuals and VisualTreeHelper.GetParent rejects
        /// them, so their logical parent is used instead.
        /// </summary>
        private static System.Windows.DependencyObject GetVisualOrLogicalParent(System.Windows.DependencyObject node) {
            if (((node is System.Windows.Media.Visual) 
                        || (node is System.Windows.Media.Media3D.Visual3D))) {
                return VisualTreeHelper.GetParent(node);
            }
            else {
                return System.Windows.LogicalTreeHelper.GetParent(node);
            }
        }
        
        /// <summary>
        /// The flyout always closes first. While the ribbon is collapsed or the backstage is
        /// showing, the docked host is emptied and the spacer removed; otherwise the docked host
        /// shows the selected tab.
        /// </summary>
        private void SetRibbonCollapsed(bool collapsed) {
            this._ribbonCollapsed = collapsed;
            this.CloseTransientRibbon();
            if ((collapsed 
                        || (this.BackstagePanel.Visibility == System.Windows.Visibility.Visible))) {
                this.DockedRibbonContent.Content = null;
                this.RibbonSpacer.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            this.ShowDockedRibbon();
        }
        
        private void ShowDockedRibbon() {
            // The flyout host is emptied before the docked host takes the content, because a WPF
            // element can have only one logical parent at a time.
            this.CloseTransientRibbon();
            this.DockedRibbonContent.Content = this.RibbonTabs.SelectedContent;
            this.RibbonSpacer.Visibility = System.Windows.Visibility.Visible;
        }
        
        private void OpenTransientRibbon() {
            // Refused when the ribbon is docked, when the backstage is showing, or for the File
            // tab.
            if ((!this._ribbonCollapsed 
                        || ((this.BackstagePanel.Visibility == System.Windows.Visibility.Visible) 
                        || this.RibbonTabs.SelectedIndex == 0))) {
                return;
            }
            this._ribbonHoverCloseTimer.Stop();
            // The docked host is cleared before the flyout host takes the same content, to respect
            // the single-parent rule. The flyout is 20 px narrower than the tab strip and never
            // below zero: 1200 gives 1180.
            this.DockedRibbonContent.Content = null;
            this.FlyoutRibbonContent.Content = this.RibbonTabs.SelectedContent;
            this.RibbonFlyoutSurface.Width = System.Math.Max(0, (this.RibbonTabs.ActualWidth - 20));
            this.RibbonFlyout.IsOpen = true;
        }
        
        private void CloseTransientRibbon() {
            this._ribbonHoverCloseTimer.Stop();
            // Closing always unpins, stops the timer and releases the content, so the next open
            // starts clean.
            this._transientRibbonPinned = false;
            this.RibbonFlyout.IsOpen = false;
            this.FlyoutRibbonContent.Content = null;
        }
        
        private void OnWindowPositionChanged(object sender, System.EventArgs e) {
            // Any move of the window closes the flyout.
            this.CloseTransientRibbon();
        }
        
        private void OnWindowDeactivated(object sender, System.EventArgs e) {
            this.CloseTransientRibbon();
            // Runs at Background priority, after activation has settled, when the foreground
            // window is already the new one. If that window belongs to this process, such as the
            // replace window, nothing changes. If it belongs to another program, the replace
            // window is hidden and marked for restoring. The replace window's own Deactivated
            // event also runs this handler.
            this.Dispatcher.BeginInvoke(new Action(() => {
                if (((this._replaceWindow == null) 
                            || (this._replaceWindow.IsVisible == false))) {
                    return;
                }
                GetWindowThreadProcessId(GetForegroundWindow(), out uint processId);
                if ((processId == System.Environment.ProcessId)) {
                    return;
                }
                this._restoreReplaceWindow = true;
                this._replaceWindow.Hide();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        
        private void OnWindowActivated(object sender, System.EventArgs e) {
            if (((this._restoreReplaceWindow == false) 
                        || (this._replaceWindow == null))) {
                return;
            }
            this._restoreReplaceWindow = false;
            // The top search box may have changed while the replace window was hidden, so its text
            // is copied over before the window is shown.
            if ((this._replaceWindow.FindText != this.TopSearchBox.Text)) {
                this._replaceWindow.FindText = this.TopSearchBox.Text;
            }
            this._replaceWindow.Show();
            this._replaceWindow.Activate();
        }
        
        private void OnRibbonShortcut() {
            this.SetRibbonCollapsed((this._ribbonCollapsed == false));
        }
        
        /// <summary>
        /// Each item's Tag holds a heading level; a tag of 3 inserts "### " at the cursor.
        /// </summary>
        private void OnHeadingSelectionChanged(object sender, SelectionChangedEventArgs e) {
            ComboBoxItem item = HeadingPicker?.SelectedItem as ComboBoxItem;
            string tag;
            if ((item != null) 
                        && ((tag = (item.Tag as string)) != null)) {
                if (int.TryParse(tag, out int level)) {
                    _ = this.InsertAsync((new string('#', level) + " "));
                    // Resetting to index 0 raises this handler again, which inserts nothing unless
                    // that item's Tag also parses as a number.
                    this.HeadingPicker.SelectedIndex = 0;
                }
            }
        }
        
        private void OnTopSearchTextChanged(object sender, TextChangedEventArgs e) {
            if ((this.TopSearchHint != null)) {
                // The hint shows only while the box is empty.
                this.TopSearchHint.Visibility = (string.IsNullOrEmpty(this.TopSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed);
            }
            // Mirrors the text to a visible replace window. The inequality checks here and in
            // FindChanged stop the two boxes from echoing each other endlessly.
            if (((this._replaceWindow != null) 
                        && (this._replaceWindow.IsVisible && (this._replaceWindow.FindText != this.TopSearchBox.Text)))) {
                this._replaceWindow.FindText = this.TopSearchBox.Text;
            }
        }
        
        private void OpenReplacePanel() {
            // Leaves the backstage first, so the editor is visible during find and replace.
            if ((this.BackstagePanel.Visibility == System.Windows.Visibility.Visible)) {
                this.OnBackstageBack(this, new System.Windows.RoutedEventArgs());
            }
            // An existing window is reused: any pending restore is cancelled, the find text
            // synced, the window shown if hidden and its find box focused.
            if ((this._replaceWindow != null)) {
                this._restoreReplaceWindow = false;
                if ((this._replaceWindow.FindText != this.TopSearchBox.Text)) {
                    this._replaceWindow.FindText = this.TopSearchBox.Text;
                }
                if ((this._replaceWindow.IsVisible == false)) {
                    this._replaceWindow.Show();
                }
                this._replaceWindow.FocusFind();
                return;
            }
            ReplaceToolWindow window = new ReplaceToolWindow(this, this._settings.Language);
            this._replaceWindow = window;
            window.FindText = this.TopSearchBox.Text;
            window.FindChanged += (string value) => { if (TopSearchBox.Text != value) TopSearchBox.Text = value; };
            window.Deactivated += OnWindowDeactivated;
            window.FindNextRequested += () => FindInDocument(window.FindText);
            window.ReplaceRequested += ReplaceOne;
            window.ReplaceAllRequested += () => _ = ReplaceAllAsync();
            // The field is cleared only if it still refers to this window. Unless the main window
            // is closing, it is reactivated at Background priority after the close, and
            // un-minimized if needed.
            window.Closed += (_, _) => { if (_replaceWindow == window) _replaceWindow = null; _restoreReplaceWindow = false; if (IsVisible && !_closeConfirmed) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { if (IsVisible) { if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate(); } })); };
            window.Show();
            window.FocusFind();
        }
        
        private void OnToggleReplacePanel(object sender, RoutedEventArgs e) {
            // The same command closes a visible window and opens or reshows a hidden or absent
            // one.
            if (((this._replaceWindow != null) 
                        && this._replaceWindow.IsVisible)) {
                this._replaceWindow.Close();
            }
            else {
                this.OpenReplacePanel();
            }
        }
        
        private void ReplaceOne() {
            // Does nothing with empty find text or no open document. In rich mode the editor must
            // also be ready.
            if (((this._documentOpen == false) 
                        || ((this._replaceWindow == null) 
                        || string.IsNullOrEmpty(this._replaceWindow.FindText)))) {
                return;
            }
            string query = this._replaceWindow.FindText;
            string replacement = this._replaceWindow.ReplacementText;
            if (this._sourceMode) {
                // JsonSerializer turns each value into a JavaScript string literal with quotes and
                // escapes, so the text a"b becomes "a\"b".
                _ = this.WebView.CoreWebView2.ExecuteScriptAsync(string.Format("window.editorApi.sourceReplaceCurrent({0}, {1})", System.Text.Json.JsonSerializer.Serialize<string>(query), System.Text.Json.JsonSerializer.Serialize<string>(replacement)));
            }
            else {
                if (this._editorReady) {
                    _ = this.WebView.CoreWebView2.ExecuteScriptAsync(string.Format("window.editorApi.replaceCurrent({0}, {1})", System.Text.Json.JsonSerializer.Serialize<string>(query), System.Text.Json.JsonSerializer.Serialize<string>(replacement)));
                }
            }
        }
        
        private async System.Threading.Tasks.Task ReplaceAllAsync() {
            if (((this._documentOpen == false) 
                        || ((this._replaceWindow == null) 
                        || string.IsNullOrEmpty(this._replaceWindow.FindText)))) {
                return;
            }
            string query = this._replaceWindow.FindText;
            string replacement = this._replaceWindow.ReplacementText;
            int count = 0;
            if (this._sourceMode) {
                string original = await this.GetSourceTextAsync();
                // Source mode replaces in C#. The escaped query matches literally and ignores
                // case, so a.b matches only a.b. The count is taken before replacing.
                count = System.Text.RegularExpressions.Regex.Matches(original, System.Text.RegularExpressions.Regex.Escape(query), System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
                // A MatchEvaluator inserts the replacement verbatim, so $1 or $$ in it are not
                // treated as substitution patterns.
                string replaced = System.Text.RegularExpressions.Regex.Replace(original, System.Text.RegularExpressions.Regex.Escape(query), (System.Text.RegularExpressions.Match _) => replacement, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                await this.SetSourceTextAsync(replaced);
                // Only an actual replacement marks the document modified and updates the word
                // count.
                if ((count > 0)) {
                    this.OnSourceTextChanged(replaced);
                }
            }
            else {
                if (this._editorReady) {
                    string jsonResult = await this.WebView.CoreWebView2.ExecuteScriptAsync(string.Format("window.editorApi.replaceAll({0}, {1})", System.Text.Json.JsonSerializer.Serialize<string>(query), System.Text.Json.JsonSerializer.Serialize<string>(replacement)));
                    // The page returns the number of replacements as a JSON number.
                    count = System.Text.Json.JsonSerializer.Deserialize<int>(jsonResult);
                }
            }
            // The result box belongs to the replace window while it is visible, and to the main
            // window otherwise.
            this.ShowLocalizedMessage(this.L("Replace all"), string.Format(this.L("Replaced {0} occurrence(s)."), count),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information,
                this._replaceWindow?.IsVisible == true ? this._replaceWindow : this);
        }
        
        private void OnTopSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if ((e.Key != System.Windows.Input.Key.Return)) {
                return;
            }
            // Enter is consumed here and starts a find for the box's text.
            e.Handled = true;
            this.FindInDocument(this.TopSearchBox.Text);
        }
        
        private void FindInDocument(string query) {
            // Whitespace-only queries are ignored. In source view the find runs without checking
            // editor readiness.
            if (((this._documentOpen == false) 
                        || string.IsNullOrWhiteSpace(query))) {
                return;
            }
            if (this._sourceMode) {
                _ = this.WebView.CoreWebView2.ExecuteScriptAsync(("window.editorApi.sourceFind(" + (System.Text.Json.JsonSerializer.Serialize<string>(query) + ")")));
            }
            else {
                if (this._editorReady) {
                    _ = this.WebView.CoreWebView2.ExecuteScriptAsync(("window.editorApi.findNext(" + (System.Text.Json.JsonSerializer.Serialize<string>(query) + ")")));
                }
            }
        }
        
        private void HandleSelfTestMessage(string json) {
            // Overwrites a temp log with the received message and shows the outline. After 800 ms,
            // back on the dispatcher, a script measures the editor's layout. WPF widths and those
            // measurements are appended to the log, and a PNG capture of the WebView replaces any
            // earlier one.
            var logPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mdeditor_selftest.log");
            System.IO.File.WriteAllText(logPath, json + "\n");
            if (!_outlineVisible) ToggleOutline();
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(800);
                await Dispatcher.InvokeAsync(async () =>
                {
                    var metrics = await WebView.CoreWebView2.ExecuteScriptAsync(
                        "(function(){var ir=document.querySelector('.vditor-ir');var sc=document.querySelector('.vditor-ir .vditor-reset');" +
                        "var k=document.querySelector('.vditor-ir .katex-block')||document.querySelector('.vditor-ir [data-type=math-block]');" +
                        "var cs=getComputedStyle(sc);return JSON.stringify({iw:window.innerWidth,dpr:window.devicePixelRatio,vir:ir.getBoundingClientRect().toJSON()," +
                        "scRect:sc.getBoundingClientRect().toJSON(),ow:sc.offsetWidth,cw:sc.clientWidth,sw:sc.scrollWidth,sh:sc.scrollHeight,ch:sc.clientHeight," +
                        "pr:cs.paddingRight,pl:cs.paddingLeft,oy:cs.overflowY,katex:k?k.getBoundingClientRect().toJSON():null});})()");
                    File.AppendAllText(logPath, $"WPF: win={ActualWidth:F0} webview={WebView.ActualWidth:F0} outlineCol={OutlineColumn.ActualWidth:F0}\nPROBE: {metrics}\n");
                    var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mdeditor_preview.png");
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    using var fs = System.IO.File.Create(path);
                    await WebView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                });
            });
        }
        
        /// <summary>
        /// Loads a fixed sample with formatting, inline and block math, a code block, a table
        /// holding math, lists, a rule and a link. It then writes and checks Word, MediaWiki and
        /// HTML output in a temp folder, plus PDF when a WebView2 environment exists.
        /// </summary>
        private async System.Threading.Tasks.Task RunExportSelfTestAsync() {
            var log = new List<string>();
            var outDir = Path.Combine(Path.GetTempPath(), "mdeditor_export_test");
            Directory.CreateDirectory(outDir);
            try {
                await SetMarkdownAsync("# 导出测试\n\n这是一段 **粗体** 和 *斜体* 以及 `行内代码` 的测试 text。\n\n行内公式 $E=mc^2$ 测试。\n\n$$\n\\frac{a}{b} + \\sqrt{x_1^2}\n$$\n\n> 引用块测试\n\n```python\ndef greet():\n    # 注释\n    print('hello')\n    $$ 原样保留\n```\n\n| 名称 | 值 |\n|---|---|\n| A | $E=mc^2$ |\n\n- 列表项一\n- 列表项二\n\n1. 有序一\n2. 有序二\n\n---\n\n[链接](https://example.com)\n");
                // Gives the editor one second to render before its Markdown and HTML are read.
                await System.Threading.Tasks.Task.Delay(1000);
                var docx = Path.Combine(outDir, "test.docx");
                var markdown = await GetMarkdownAsync();
                await System.Threading.Tasks.Task.Run(() => MDEditor.Export.WordExporter.Export(markdown, docx));
                VerifyWordCodeBlock(docx);
                VerifyWordTableMath(docx);
                VerifyMaxwellFormulaConversion();
                log.Add($"word: OK {new FileInfo(docx).Length} bytes");
                var wiki = Path.Combine(outDir, "test.wiki");
                await File.WriteAllTextAsync(wiki, MDEditor.Export.MediaWikiExporter.Convert(markdown));
                log.Add($"mediawiki: OK {new FileInfo(wiki).Length} bytes");
                var html = Path.Combine(outDir, "test.html");
                var rendered = await GetExportHtmlAsync(false);
                // Records whether the rendered HTML mentions katex, which shows that math was
                // rendered.
                log.Add($"exportHtml: {(rendered.Contains("katex") ? "katex-rendered" : "NO-KATEX")}, {rendered.Length} chars");
                MDEditor.Export.HtmlExporter.WriteHtml(rendered, "导出测试", html);
                log.Add($"html: OK {new FileInfo(html).Length} bytes, assets={Directory.Exists(Path.Combine(outDir, "test.assets"))}");
                if (_webViewEnv != null) {
                    var pdf = Path.Combine(outDir, "test.pdf");
                    await MDEditor.Export.PdfExporter.ExportAsync(rendered, "导出测试", pdf, _webViewEnv);
                    log.Add($"pdf: OK {new FileInfo(pdf).Length} bytes");
                }
            } catch (Exception ex) {
                // The first failure stops the remaining steps, but result.log is written either
                // way.
                log.Add("ERROR: " + ex.GetType().Name + ": " + ex.Message);
            }
            File.WriteAllLines(Path.Combine(outDir, "result.log"), log);
        }
        
        private static void VerifyWordCodeBlock(string docx) {
            using var archive = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(docx, false);
            // The code block is taken to be the first table cell with shading fill FFFFFF.
            var codeCell = archive.MainDocumentPart?.Document?.Body?.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>()
                .FirstOrDefault(cell => cell.TableCellProperties?.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Shading>()?.Fill?.Value == "FFFFFF");
            if (codeCell == null) throw new InvalidDataException("Word 代码块缺少白色背景");
            var lines = codeCell.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => string.Concat(p.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(t => t.Text))).ToArray();
            // Each code line must survive as its own paragraph, with leading spaces intact and the
            // $$ line kept as literal text.
            if (!lines.Contains("    # 注释") || !lines.Contains("    $$ 原样保留")) throw new InvalidDataException("Word 代码块缩进或原文丢失");
            // The block counts as highlighted only if it has at least three distinct run colours
            // besides the two excluded values.
            var colors = codeCell.Descendants<DocumentFormat.OpenXml.Wordprocessing.Run>()
                .Select(r => r.RunProperties?.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Color>()?.Val?.Value)
                .Where(c => c != null && c != "161B22" && c != "E6EDF3").Distinct().ToArray();
            if (colors.Length < 3) throw new InvalidDataException("Word 代码块没有语法高亮");
        }
    }
}
