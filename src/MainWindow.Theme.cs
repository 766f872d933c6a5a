/*
 * Offers a menu for switching among visible top-level windows of processes with the same name as
 * this one. It also applies the page theme to application resources, the startup preview, the
 * native title bar and the editor. SelectTheme is the entry point for user choices: it reports
 * telemetry, calls ApplyPageTheme, and then saves the normalized theme and dark flag that
 * ApplyPageTheme worked out. Brushes are replaced in Application.Current.Resources, so elements
 * that use those keys as dynamic resources update at once. Small helpers for localized text and
 * message dialogs close the file.
 */
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Text.Json;
using Microsoft.Win32;
namespace MDEditor;

public partial class MainWindow
{
    /// <summary>
    /// GetWindow relation that returns a window's owner; SW_RESTORE brings a minimized window back
    /// to its normal size.
    /// </summary>
    const uint GW_OWNER = 4;
    const int SW_RESTORE = 9;

    void OnSwitchWindows(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var currentHandle = new WindowInteropHelper(this).Handle;
        // Windows are matched by process name, so other running instances of the same program are
        // listed, not just this process.
        var processName = Process.GetCurrentProcess().ProcessName;
        var windows = new List<(nint Handle, string Title, uint Pid)>();
        EnumWindows((handle, _) =>
        {
            // Hidden windows and owned windows such as dialogs are skipped. Returning true keeps
            // EnumWindows going.
            if (!IsWindowVisible(handle) || GetWindow(handle, GW_OWNER) != nint.Zero) return true;
            GetWindowThreadProcessId(handle, out var pid);
            // A process that has exited, or cannot be opened, makes GetProcessById throw, and that
            // window is skipped. The Process object is disposed after the name check.
            try { using var process = Process.GetProcessById((int)pid); if (!process.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)) return true; }
            catch { return true; }
            var text = new StringBuilder(512);
            // Windows with an empty title are left out, and titles longer than the buffer are cut
            // short.
            if (GetWindowText(handle, text, text.Capacity) > 0) windows.Add((handle, text.ToString(), pid));
            return true;
        }, nint.Zero);
        // Titles shared by more than one window, ignoring case, get the process id added. Two
        // windows titled "notes.md" become "notes.md (1234)" and "notes.md (5678)".
        var duplicateTitles = windows.GroupBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        foreach (var windowInfo in windows.OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var target = windowInfo.Handle;
            var display = duplicateTitles.Contains(windowInfo.Title) ? $"{windowInfo.Title} ({windowInfo.Pid})" : windowInfo.Title;
            // The entry for this window is shown checked.
            var item = new MenuItem { Header = display, IsCheckable = true, IsChecked = target == currentHandle };
            // A minimized target is restored before it is brought to the foreground.
            item.Click += (_, _) => { if (IsIconic(target)) ShowWindowAsync(target, SW_RESTORE); SetForegroundWindow(target); };
            menu.Items.Add(item);
        }
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = L("No windows available"), IsEnabled = false });
        // A new menu replaces the button's previous one each time.
        button.ContextMenu = menu;
        menu.IsOpen = true;
    }
    
    /// <summary>
    /// The dark toggle only chooses between dark and light, so turning it off from midnight or warm
    /// ends on light.
    /// </summary>
    void OnToggleDark(object sender, RoutedEventArgs e) => SelectTheme(MenuDarkView.IsChecked == true ? "dark" : "light");
    void OnThemeLight(object sender, RoutedEventArgs e) => SelectTheme("light");
    void OnThemeWarm(object sender, RoutedEventArgs e) => SelectTheme("warm");
    void OnThemeDark(object sender, RoutedEventArgs e) => SelectTheme("dark");
    void OnThemeMidnight(object sender, RoutedEventArgs e) => SelectTheme("midnight");
    /// <summary>
    /// The fields set by ApplyPageTheme are saved, not the argument, so an unknown theme name is
    /// stored as light.
    /// </summary>
    void SelectTheme(string theme) { Telemetry.ReportEvent(_settings, $"theme_{theme}"); ApplyPageTheme(theme); _settings.PageTheme = _pageTheme; _settings.Dark = _dark; _settings.Save(); }
    // 应用页面主题：同步菜单勾选、界面资源色、启动预览与编辑器主题
    void ApplyPageTheme(string theme)
    {
        // Any other value, including null, falls back to light.
        if (theme is not ("light" or "warm" or "dark" or "midnight")) theme = "light";
        _pageTheme = theme;
        // Both dark and midnight count as dark for the interface chrome and the title bar.
        _dark = theme == "dark" || theme == "midnight";
        MenuDarkView.IsChecked = _dark;
        MenuThemeLight.IsChecked = theme == "light";
        MenuThemeWarm.IsChecked = theme == "warm";
        MenuThemeDark.IsChecked = theme == "dark";
        MenuThemeMidnight.IsChecked = theme == "midnight";
        // 主题变量：界面外壳、弹出菜单与页面背景都从同一组中性色派生
        var r = Application.Current.Resources;
        r["ChromeBg"] = new SolidColorBrush(_dark ? Color.FromRgb(0x32, 0x32, 0x32) : Color.FromRgb(0xfa, 0xfa, 0xfa));
        r["ChromeFg"] = new SolidColorBrush(_dark ? Color.FromRgb(0xd0, 0xd5, 0xdd) : Color.FromRgb(0x22, 0x22, 0x22));
        r["ChromeBorder"] = new SolidColorBrush(_dark ? Color.FromRgb(0x28, 0x2c, 0x34) : Color.FromRgb(0xe0, 0xe0, 0xe0));
        r["ChromeSubtle"] = new SolidColorBrush(_dark ? Color.FromRgb(0x8a, 0x91, 0x9c) : Color.FromRgb(0x66, 0x66, 0x66));
        r["MenuPopupBg"] = new SolidColorBrush(_dark ? Color.FromRgb(0x21, 0x25, 0x2b) : Color.FromRgb(0xff, 0xff, 0xff));
        r["MenuHoverBg"] = new SolidColorBrush(_dark ? Color.FromRgb(0x3a, 0x40, 0x4b) : Color.FromRgb(0xef, 0xef, 0xef));
        r["MenuFg"] = new SolidColorBrush(_dark ? Color.FromRgb(0xd7, 0xda, 0xe0) : Color.FromRgb(0x22, 0x22, 0x22));
        r["MenuSubtleFg"] = new SolidColorBrush(_dark ? Color.FromRgb(0x7a, 0x82, 0x8e) : Color.FromRgb(0x99, 0x99, 0x99));
        r["MenuPopupBorder"] = new SolidColorBrush(_dark ? Color.FromRgb(0x21, 0x25, 0x2b) : Color.FromRgb(0xe3, 0xe3, 0xe3));
        var (page, text) = theme switch
        {
            "warm" => (Color.FromRgb(0xf6, 0xf1, 0xe7), Color.FromRgb(0x3f, 0x39, 0x2f)),
            "dark" => (Color.FromRgb(0x32, 0x32, 0x32), Color.FromRgb(0xd0, 0xd5, 0xdd)),
            "midnight" => (Color.FromRgb(0x1e, 0x27, 0x33), Color.FromRgb(0xdf, 0xe8, 0xf2)),
            _ => (Colors.White, Colors.Black)
        };
        StartupPreview.Background = new SolidColorBrush(page);
        StartupPreview.Foreground = new SolidColorBrush(text);
        // The WebView's own background is the same gray for every theme.
        WebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(87, 87, 87);
        SetDarkTitleBar(_dark);
        // The script call is not awaited. Before the editor is ready the theme is only applied to
        // the WPF side.
        if (_editorReady) WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setTheme(" + JsonSerializer.Serialize(theme) + ")");
    }

    // 让 Windows 自带的标题栏按钮（关闭 / 最小化 / 最大化）也随明暗皮肤改变；
    // 不支持该 DWM 属性时保持原样
    void SetDarkTitleBar(bool dark)
    {
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Before the window has a native handle, nothing happens, so a call made before
            // SourceInitialized leaves the title bar unchanged.
            if (hwnd == nint.Zero) return;
            int value = dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
        }
        catch { /* 不支持该属性的 Windows 版本保持原状 */ }
    }
    void OnCheckUpdate(object sender, RoutedEventArgs e) => UpdateChecker.CheckManualAsync(this, _settings);
    void OnAbout(object sender, RoutedEventArgs e) => new AboutWindow(_settings.Language) { Owner = this }.ShowDialog();
    string L(string text) => LocalizationManager.Text(text, _settings.Language);
    MessageBoxResult ShowLocalizedMessage(string title, string message, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None, Window owner = null)
    {
        // The dialog is owned by the given window, or by this one when none is passed.
        var dialog = new LocalizedMessageWindow(owner ?? this, _settings.Language, title, message, buttons, image);
        dialog.ShowDialog();
        return dialog.Result;
    }
}
