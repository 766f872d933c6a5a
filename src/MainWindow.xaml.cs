/*
 * Holds the main window's shared state and a constructor that wires it up in order. The
 * constructor loads settings, builds the XAML, applies the language, and starts reading an
 * optional file from the command line. It then restores window placement, page layout and zoom,
 * and attaches window events, shortcuts and drag and drop. The language selector gets its value
 * before its handler is attached, so startup does not count as a language change. A registry
 * passed in at startup is told to listen to this window last, once all handlers are in place.
 */
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Math;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
namespace MDEditor
{
    // 主窗口：统一管理文件、编辑器、界面设置与窗口行为
    public partial class MainWindow : Window
    {
        string _sourceText = string.Empty;
        int _lastRibbonTabIndex = 1;
        /// <summary>
        /// The ribbon hover close timer fires after 180 ms.
        /// </summary>
        readonly DispatcherTimer _ribbonHoverCloseTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
        /// <summary>
        /// Starts true so a new window opens straight into the editing view.
        /// </summary>
        bool _documentOpen = true; // 新建时直接进入编辑视图，而不是停在启动图片
        readonly TaskCompletionSource<bool> _editorReadySignal = new();
        string _pageTheme = "light";
        double _zoomFactor = 1.0;
        double _bodyFontSize = 15;
        double _pageWidth = 680;
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        private string? _currentFile;
        private string? _startupFile;
        /// <summary>
        /// Reading starts in the constructor, so the file load overlaps with window setup. The same
        /// task is handed to the startup preview.
        /// </summary>
        private Task<string>? _startupTextTask;
        private DocumentWindowRegistry? _documentRegistry;
        private bool _editorReady;
        private bool _dark;
        private bool _zoomReady;
        private readonly AppSettings _settings;
        private readonly DateTimeOffset _sessionStartedAt = DateTimeOffset.UtcNow;

        // 构造函数：初始化界面与窗口事件
        public MainWindow() : this(null)
        {
        }

        internal MainWindow(DocumentWindowRegistry startupRegistry)
        {
            _documentRegistry = startupRegistry;
            _settings = AppSettings.Load();
            InitializeComponent();
            MenuSourceWordWrap.IsChecked = _settings.SourceWordWrap; // 启动时恢复源码换行偏好
            InitializeRibbonHoverBehavior();            var runtimeIcon = AppIconLoader.Load();
            Icon = runtimeIcon;
            TitleAppIcon.Source = runtimeIcon;
            StateChanged += (_, _) => UpdateEditorResizeStrip();
            UpdateEditorResizeStrip();
            // 界面语言取自设置，并立即本地化展示文本
            _settings.Language = LocalizationManager.Normalize(_settings.Language);
            LanguageSelector.SelectedValue = _settings.Language;
            LocalizationManager.Apply(this, _settings.Language);
            UpdateRibbonAccessHeaders();
            LanguageSelector.SelectionChanged += OnLanguageSelectionChanged;
            // 应用自定义边缘命中测试（无边框窗口）
            SourceInitialized += (_, _) =>
            {
                if (PresentationSource.FromVisual(this) is HwndSource s) s.AddHook(WindowResizeHitTest);
            };
            // 命令行第一个非开关参数为目标文件；遇到拖放分隔参数即停止扫描
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1).TakeWhile(arg => arg != "--dropped-text"))
            {
                // Only the first argument that does not start with "-" and names an existing file
                // is used. Later arguments are ignored, and a path beginning with "-" is always
                // treated as a switch.
                if (!arg.StartsWith("-") && File.Exists(arg)) { _startupFile = arg; _startupTextTask = File.ReadAllTextAsync(arg); ShowStartupPreviewAsync(arg, _startupTextTask); break; }
            }
            RestoreWindowPlacement();
            InitializeLayoutSettings();
            // The stored zoom is clamped to 0.5–2.0 and shown in percent, so 1.25 becomes a slider
            // value of 125 and the text "125%".
            _zoomFactor = Math.Clamp(_settings.ZoomFactor, 0.5, 2.0);
            _zoomReady = true;
            ZoomSlider.Value = _zoomFactor * 100;
            ZoomPercent.Text = $"{Math.Round(_zoomFactor * 100)}%";
            StartupPreview.FontSize = _bodyFontSize;
            Loaded += OnLoaded;
            Loaded += (_, _) => SetRibbonCollapsed(false);
            SourceInitialized += OnWindowSourceInitialized;
            StateChanged += OnWindowStateChanged;
            LocationChanged += OnWindowPositionChanged;
            SizeChanged += OnWindowPositionChanged;
            Deactivated += OnWindowDeactivated;
            Activated += OnWindowActivated;
            Closing += OnClosing;
            Closed += OnClosed;
            // 快捷键在窗口事件注册之后初始化
            InitializeShortcuts();
            // 拖拽：窗口接收源码文本与文件，WebView 子控件需显式允许外部拖放
            AllowDrop = true;
            WebView.AllowExternalDrop = true;
            DragOver += OnFileDragOver;
            Drop += OnFileDrop;
            // The registry starts listening only after every window handler above has been
            // attached.
            _documentRegistry?.Listen(this);
        }

        // 源码换行切换：写入偏好并即时下达编辑器换行标志
        void OnToggleSourceWordWrap(object sender, RoutedEventArgs e)
        {
            // The preference is saved even when the editor is not ready, but it is only sent to
            // the editor once it is.
            _settings.SourceWordWrap = MenuSourceWordWrap.IsChecked == true;
            _settings.Save();
            if (_editorReady && WebView.CoreWebView2 != null)
                WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setSourceWrap(" + (_settings.SourceWordWrap ? "true" : "false") + ")");
        }
    }
}
