/*
 * Sets up the main editor window at startup and switches its page themes. The constructor loads
 * settings before building the UI, picks a startup file from the command line and starts reading
 * it, restores the window's size and position, and wires up events and keyboard shortcuts. While
 * that file is read, a plain-text preview is shown in place of the WebView. OnLoaded creates the
 * WebView2 environment and navigates to the editor page. After each navigation the theme and image
 * base are sent to the page, and then either the startup file is loaded or the last document is
 * restored. Messages from the page go to HandleWebMessage, and any failure is written to a log
 * file in the temp folder.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using System.Windows.Threading;
using DxForegroundColorOption = DocumentFormat.OpenXml.Wordprocessing.ForegroundColorValues;

namespace MDEditor;

public partial class MainWindow : Window
{
    private bool _showRuler;

    private readonly List<int> _sourceLineStarts = new() { 0 };
    /// <summary>
    /// Starts at 1, which is the tab index that the Alt+H shortcut in InitializeShortcuts opens.
    /// </summary>
    private int _lastRibbonTabIndex = 1;
    /// <summary>
    /// Only the 180 ms interval is set here, and nothing in this file starts the timer.
    /// </summary>
    private readonly DispatcherTimer _ribbonHoverCloseTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(180)
    };
    private bool _documentOpen = true;
    /// <summary>
    /// Created with no result, and nothing in this file completes it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _editorReadySignal = new();
    /// <summary>
    /// After ApplyPageTheme it holds one of four names. The NavigationCompleted handler sends it to
    /// the page again after every navigation.
    /// </summary>
    private string _pageTheme = "light";
    /// <summary>
    /// Clamped to 0.5–2.0 in the constructor. It scales the source editor font, so 1.25 × 15 gives
    /// 18.75.
    /// </summary>
    private double _zoomFactor = 1.0;
    /// <summary>
    /// Sent with _pageWidth to editorApi.setLayout as numbers in invariant-culture form.
    /// </summary>
    private double _bodyFontSize = 15;
    private double _pageWidth = 680;

    /// <summary>
    /// Sets the WPF chrome brushes, the source page colours, the title bar and the web editor's
    /// theme from one theme name.
    /// </summary>
    private void ApplyPageTheme(string theme)
    {
        // Any unknown name falls back to light, so "sepia" becomes "light".
        if (theme is not ("light" or "warm" or "dark" or "midnight")) theme = "light";
        _pageTheme = theme;
        // Only dark and midnight count as dark for the chrome, the menu check and the title bar.
        // Warm keeps the light chrome.
        var dark = theme is "dark" or "midnight";
        _dark = dark;
        MenuDarkView.IsChecked = dark;
        MenuThemeLight.IsChecked = theme == "light";
        MenuThemeWarm.IsChecked = theme == "warm";
        MenuThemeDark.IsChecked = theme == "dark";
        MenuThemeMidnight.IsChecked = theme == "midnight";
        // New brushes are stored in the application resource dictionary, so they reach every
        // element that looks these keys up dynamically, not only this window.
        var resources = Application.Current.Resources;
        resources["ChromeBg"] = new SolidColorBrush(dark ? Color.FromRgb(0x32, 0x32, 0x32) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        resources["ChromeFg"] = new SolidColorBrush(dark ? Color.FromRgb(0xD0, 0xD5, 0xDD) : Color.FromRgb(0x22, 0x22, 0x22));
        resources["ChromeBorder"] = new SolidColorBrush(dark ? Color.FromRgb(0x28, 0x2C, 0x34) : Color.FromRgb(0xE0, 0xE0, 0xE0));
        resources["ChromeSubtle"] = new SolidColorBrush(dark ? Color.FromRgb(0x8A, 0x91, 0x9C) : Color.FromRgb(0x66, 0x66, 0x66));
        resources["MenuPopupBg"] = new SolidColorBrush(dark ? Color.FromRgb(0x21, 0x25, 0x2B) : Color.FromRgb(0xFF, 0xFF, 0xFF));
        resources["MenuHoverBg"] = new SolidColorBrush(dark ? Color.FromRgb(0x3A, 0x40, 0x4B) : Color.FromRgb(0xEF, 0xEF, 0xEF));
        resources["MenuFg"] = new SolidColorBrush(dark ? Color.FromRgb(0xD7, 0xDA, 0xE0) : Color.FromRgb(0x22, 0x22, 0x22));
        resources["MenuSubtleFg"] = new SolidColorBrush(dark ? Color.FromRgb(0x7A, 0x82, 0x8E) : Color.FromRgb(0x99, 0x99, 0x99));
        resources["MenuPopupBorder"] = new SolidColorBrush(dark ? Color.FromRgb(0x21, 0x25, 0x2B) : Color.FromRgb(0xE3, 0xE3, 0xE3));
        // Sets the paper and ink colours for the source view. Light, and any other value, uses
        // white paper with black ink.
        var (paper, ink) = theme switch
        {
            "warm" => (Color.FromRgb(246, 241, 231), Color.FromRgb(63, 57, 47)),
            "dark" => (Color.FromRgb(50, 50, 50), Color.FromRgb(208, 213, 221)),
            "midnight" => (Color.FromRgb(30, 39, 51), Color.FromRgb(223, 232, 242)),
            _ => (Colors.White, Colors.Black)
        };
        SourcePageBackground.Background = new SolidColorBrush(paper);
        // The editor is transparent so the paper colour of SourcePageBackground shows through
        // behind it.
        SourceEditor.Background = Brushes.Transparent;
        SourceEditor.Foreground = new SolidColorBrush(ink);
        // The caret uses the ink brush so that it stays visible on dark paper.
        SourceEditor.CaretBrush = SourceEditor.Foreground;
        // The startup preview shares these brushes so it looks the same as the source page.
        StartupPreview.Background = SourcePageBackground.Background;
        StartupPreview.Foreground = SourceEditor.Foreground;
        // The WebView's default background is a fixed grey that does not change with the theme.
        WebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(87, 87, 87);
        SetDarkTitleBar(dark);
        // This call is made only once the editor is ready, because before that the
        // NavigationCompleted handler sends _pageTheme. Serialize quotes the name, which produces
        // setTheme("dark").
        if (_editorReady) WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setTheme(" + JsonSerializer.Serialize(theme) + ")");
    }

    /// <summary>
    /// Asks the window manager for a dark or light caption. Errors are swallowed so that a theme
    /// change never fails because of it.
    /// </summary>
    private void SetDarkTitleBar(bool dark)
    {
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero until the Win32 window exists, and in that case the call is
            // skipped.
            if (hwnd == IntPtr.Zero) return;
            int value = dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
        }
        catch
        {
            // unsupported on old Windows
        }
    }

    private void OnCheckUpdate(object sender, RoutedEventArgs e) => UpdateChecker.CheckManualAsync(this, _settings);

    private void OnAbout(object sender, RoutedEventArgs e) => new AboutWindow(_settings.Language) { Owner = this }.ShowDialog();

    /// <summary>
    /// Looks up the UI string, keyed by its Chinese source text, in the current language.
    /// </summary>
    private string L(string text) => LocalizationManager.Text(text, _settings.Language);

    /// <summary>
    /// Shows a modal dialog that is owned by this window unless another owner is given, and returns
    /// the button the user chose.
    /// </summary>
    private MessageBoxResult ShowLocalizedMessage(string title, string message,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None, Window? owner = null)
    {
        var dialog = new LocalizedMessageWindow(owner ?? this, _settings.Language, title, message, buttons, image);
        dialog.ShowDialog();
        return dialog.Result;
    }

    /// <summary>
    /// Passes a null registry, so the constructor's final Listen call is skipped.
    /// </summary>
    public MainWindow() : this(null)
    {
    }

    internal MainWindow(DocumentWindowRegistry? startupRegistry)
    {
        _documentRegistry = startupRegistry;
        // 尽早读取设置，避免第一帧以默认白底显示后再切换暗色造成闪烁。
        _settings = AppSettings.Load();
        InitializeComponent();
        InitializeRibbonHoverBehavior();
        var appIcon = AppIconLoader.Load();
        Icon = appIcon;
        TitleAppIcon.Source = appIcon;
        StateChanged += (_, _) => UpdateEditorResizeStrip();
        UpdateEditorResizeStrip();

        // The language is normalized before SelectedValue is set. The handler is attached after
        // that, so the first selection does not run OnLanguageSelectionChanged.
        _settings.Language = LocalizationManager.Normalize(_settings.Language);
        LanguageSelector.SelectedValue = _settings.Language;
        LocalizationManager.Apply(this, _settings.Language);
        UpdateRibbonAccessHeaders();
        LanguageSelector.SelectionChanged += OnLanguageSelectionChanged;

        // The resize hit-test hook can be added only once the HWND source exists.
        SourceInitialized += (_, _) =>
        {
            if (PresentationSource.FromVisual(this) is HwndSource source)
            {
                source.AddHook(WindowResizeHitTest);
            }
        };
        // Takes the first argument that does not start with "-" and names an existing file.
        // Scanning stops at "--dropped-text", so `--window-width 900 notes.md` picks notes.md,
        // while nothing after "--dropped-text" is treated as a path.
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1).TakeWhile(arg => arg != "--dropped-text"))
            if (!arg.StartsWith("-") && File.Exists(arg))
            {
                _startupFile = arg;
                // The read starts at once, alongside window setup. The same task feeds the preview
                // and later LoadStartupFileAsync, so the file is read only once.
                _startupTextTask = File.ReadAllTextAsync(arg);
                // Not awaited. Read errors are swallowed inside the method and handled when the
                // file is loaded.
                _ = ShowStartupPreviewAsync(arg, _startupTextTask);
                break;
            }
        RestoreWindowPlacement();
        InitializeLayoutSettings();
        _showRuler = _settings.RulerVisible;
        MenuRuler.IsChecked = _showRuler;
        UpdateRulerVisibility();
        // A saved value of 3.0 becomes 2.0, and the slider then shows 200.
        _zoomFactor = Math.Clamp(_settings.ZoomFactor, 0.5, 2.0);
        _zoomReady = true;
        ZoomSlider.Value = _zoomFactor * 100;
        // For example, 1.234 is shown as "123%".
        ZoomPercent.Text = $"{Math.Round(_zoomFactor * 100)}%";
        SourceEditor.FontSize = _bodyFontSize * _zoomFactor;
        // The preview keeps the unscaled body size, while the source editor is multiplied by the
        // zoom.
        StartupPreview.FontSize = _bodyFontSize;
        SourceEditor.SizeChanged += OnSourceEditorSizeChanged;
        // ScrollChanged is a routed event that bubbles up from the editor's inner ScrollViewer, so
        // it is attached with AddHandler.
        SourceEditor.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnSourceEditorScrollChanged));
        Loaded += OnLoaded;
        // The ribbon is expanded again every time Loaded fires.
        Loaded += (_, _) => SetRibbonCollapsed(false);
        SourceInitialized += OnWindowSourceInitialized;
        StateChanged += OnWindowStateChanged;
        LocationChanged += OnWindowPositionChanged;
        SizeChanged += OnWindowPositionChanged;
        Deactivated += OnWindowDeactivated;
        Activated += OnWindowActivated;
        Closing += OnClosing;
        Closed += OnClosed;
        InitializeShortcuts();
        AllowDrop = true;
        WebView.AllowExternalDrop = true;
        DragOver += OnFileDragOver;
        Drop += OnFileDrop;
        // Registration happens last, after every handler is wired.
        _documentRegistry?.Listen(this);
    }

    /// <summary>
    /// Applies the saved size, then any valid size from the command line. A command-line position
    /// that fits wins and returns early. Otherwise the saved position is used if the window fits on
    /// the virtual screen.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        // Returns the number that follows the option when it parses as a finite invariant-culture
        // value. "--window-width 1024.5" gives 1024.5. A trailing flag with no value, or "NaN",
        // gives null.
        static double? ReadWindowOption(string[] commandLine, string option)
            => Array.IndexOf(commandLine, option) is var index and >= 0 && index + 1 < commandLine.Length
               && double.TryParse(commandLine[index + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
                ? value
                : null;
        // A saved size smaller than the window's minimum is ignored, and the size from XAML is
        // kept.
        if (_settings.WindowWidth >= MinWidth && _settings.WindowHeight >= MinHeight)
        {
            Width = _settings.WindowWidth;
            Height = _settings.WindowHeight;
        }

        var commandLine = Environment.GetCommandLineArgs();
        if (ReadWindowOption(commandLine, "--window-width") is { } commandWidth
            && ReadWindowOption(commandLine, "--window-height") is { } commandHeight
            && commandWidth >= MinWidth && commandHeight >= MinHeight)
        {
            // Capped to the virtual screen, so a width of 5000 on a desktop 3840 pixels wide
            // becomes 3840.
            Width = Math.Min(commandWidth, SystemParameters.VirtualScreenWidth);
            Height = Math.Min(commandHeight, SystemParameters.VirtualScreenHeight);
        }

        // Both flags must be present, and the window, at the size chosen above, must lie fully
        // inside the virtual screen. With left 1800 and width 300 on a 0–1920 screen, 2100 > 1920,
        // so the position is rejected.
        var x = Array.IndexOf(commandLine, "--window-left");
        var y = Array.IndexOf(commandLine, "--window-top");
        if (x >= 0 && y >= 0 && x + 1 < commandLine.Length && y + 1 < commandLine.Length
            && double.TryParse(commandLine[x + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var left)
            && double.TryParse(commandLine[y + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var top)
            && left >= SystemParameters.VirtualScreenLeft && top >= SystemParameters.VirtualScreenTop
            && left + Width <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && top + Height <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
        {
            // Manual makes WPF use the given Left and Top as the start position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
            // Returning here keeps the saved position from overriding the command-line one.
            return;
        }

        // NaN in either coordinate means no position was saved.
        if (double.IsNaN(_settings.WindowLeft) || double.IsNaN(_settings.WindowTop)) return;
        var restoredLeft = _settings.WindowLeft;
        var restoredTop = _settings.WindowTop;
        // Uses the same fit-on-screen check as the command-line position.
        if (restoredLeft >= SystemParameters.VirtualScreenLeft
            && restoredTop >= SystemParameters.VirtualScreenTop
            && restoredLeft + Width <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && restoredTop + Height <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = restoredLeft;
            Top = restoredTop;
        }
    }

    /// <summary>
    /// An async void event handler. Any setup failure is caught and shown as a localized error
    /// rather than escaping.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: UserDataDirectory());
            await WebView.EnsureCoreWebView2Async(environment);
            WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            WebView.CoreWebView2.WebMessageReceived += OnWebMessage;
            // Serves the app folder under the host mdeditor.local. Deny stops pages from other
            // origins from loading these files.
            WebView.CoreWebView2.SetVirtualHostNameToFolderMapping("mdeditor.local", AppDir(), CoreWebView2HostResourceAccessKind.Deny);
            // Runs after every navigation, not only the first. Once the startup fields are
            // cleared, later navigations restore the last document.
            WebView.CoreWebView2.NavigationCompleted += async (_, _) =>
            {
                WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setTheme(" + JsonSerializer.Serialize(_pageTheme) + ")");
                UpdateImageBase();
                if (_startupFile != null && _startupTextTask != null)
                {
                    // The fields are cleared after loading so that a reload does not open the file
                    // again. The return skips the restore step, the dropped-text paste and the
                    // zoom/layout push.
                    await LoadStartupFileAsync(_startupFile, _startupTextTask);
                    _startupTextTask = null;
                    _startupFile = null;
                    return;
                }
                RestoreLastDocument();
                // When "--dropped-text" is given, a paste runs at ApplicationIdle, after the
                // restored document, and any exception from it is ignored.
                if (Environment.GetCommandLineArgs().Contains("--dropped-text"))
                    _ = Dispatcher.InvokeAsync(async () => { try { MenuPasteMarkdown_Click(this, new RoutedEventArgs()); } catch { } }, DispatcherPriority.ApplicationIdle);
                // Invariant culture keeps the decimal point a dot, giving
                // setZoom(1.25);setLayout(15,680). A comma-decimal locale would otherwise break
                // the script's argument list.
                if (_zoomReady) WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setZoom(" + _zoomFactor.ToString(System.Globalization.CultureInfo.InvariantCulture) + ");window.editorApi.setLayout(" + _bodyFontSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + _pageWidth.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
            };
            WebView.CoreWebView2.Navigate(editorUrl());
        }
        catch (Exception ex)
        {
            // The raw exception message is shown under a localized title.
            ShowLocalizedMessage(L("初始化失败"), ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows the preview once the read finishes, but only if this path is still the pending startup
    /// file and the editor is not ready yet.
    /// </summary>
    private async Task ShowStartupPreviewAsync(string path, Task<string> textTask)
    {
        try
        {
            var text = await textTask;
            // If the full load has already cleared _startupFile or made the editor ready, a late
            // read does not cover it.
            if (_startupFile != path || _editorReady)
                return;
            ShowReadOnlyPreview(text);
        }
        catch
        {
            // Normal loading below owns file-read error handling.
        }
    }

    /// <summary>
    /// Shows at most 65,536 characters followed by a loading notice. A 100,000-character file
    /// therefore shows its first 65,536 characters and then the notice.
    /// </summary>
    private void ShowReadOnlyPreview(string text)
    {
        const int maxPreviewCharacters = 64 * 1024;
        var preview = text.Length <= maxPreviewCharacters ? text : text[..maxPreviewCharacters] + "\n\n……正在载入全文……";
        // An identical string is not assigned again.
        if (StartupPreview.Text != preview)
            StartupPreview.Text = preview;
        StartupPreview.Visibility = Visibility.Visible;
        // Hidden, unlike Collapsed, keeps the WebView's layout space.
        WebView.Visibility = Visibility.Hidden;
    }

    private void UpdateImageBase()
    {
        if (WebView.CoreWebView2 == null || !_editorReady)
            return;
        WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setImageBase(" + JsonSerializer.Serialize(_currentFile == null ? "" : "https://mdimg/") + ")");
    }

    /// <summary>
    /// Alt plus F, H, I, V, S or L opens ribbon tabs 0 to 5. The Ctrl bindings call the matching
    /// menu handlers, and async ones are not awaited.
    /// </summary>
    private void InitializeShortcuts()
    {
        foreach (var (key, tabIndex) in new[]{(Key.F,0),(Key.H,1),(Key.I,2),(Key.V,3),(Key.S,4),(Key.L,5)})
        {
            var targetTab = tabIndex;
            InputBindings.Add(new KeyBinding(new RelayCommand(_=>ActivateRibbonTab(targetTab)),key,ModifierKeys.Alt));
        }
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => _ = OnControlNewAsync()), Key.N, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => _ = CloseCurrentDocumentAsync()), Key.W, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => _ = CloseCurrentDocumentAsync()), Key.F4, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnOpen(this, new RoutedEventArgs())), Key.O, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnSave(this, new RoutedEventArgs())), Key.S, ModifierKeys.Control));
        // Gestures match modifiers exactly, so this Ctrl+Shift+S binding and Ctrl+S above do not
        // collide.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnSaveAs(this, new RoutedEventArgs())), Key.S, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnPrint(this, new RoutedEventArgs())), Key.P, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnInsertTimestamp(this, new RoutedEventArgs())), Key.T, ModifierKeys.Control));
        // Oem2 is the "/" key on US layouts, so Ctrl+/ toggles source mode.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => ToggleSourceMode()), Key.Oem2, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnBold(this, new RoutedEventArgs())), Key.B, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnItalic(this, new RoutedEventArgs())), Key.I, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OnRibbonShortcut()), Key.F1, ModifierKeys.Control));
        // Ctrl+H opens the replace panel, while Alt+H switches ribbon tabs.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => OpenReplacePanel()), Key.H, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => TopSearchBox.Focus()), Key.F, ModifierKeys.Control));
    }

    /// <summary>
    /// Passes the raw JSON to HandleWebMessage. A failure adds a timestamped line to
    /// mdeditor_js.log in the temp folder, and errors while logging are ignored, so nothing is
    /// thrown back into WebView2.
    /// </summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            HandleWebMessage(e.WebMessageAsJson);
        }
        catch (Exception ex)
        {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "mdeditor_js.log"), $"[{DateTime.Now:HH:mm:ss}] bridge error: {ex.Message}\n"); } catch { }
        }
    }
}
