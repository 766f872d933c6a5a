using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace MDEditor;

/// <summary>
/// UI texts in English ("en") and Chinese ("zh-CN"). Code and XAML write a text in either language;
/// <see cref="Text"/> turns it into the other one through a single table of pairs.
/// </summary>
public static class LocalizationManager
{
    /// <summary>Every UI text as an (English, Chinese) pair.</summary>
    private static readonly (string En, string Zh)[] Pairs =
    [
        ("Yes", "是"),
        ("No", "否"),
        ("Cancel", "取消"),
        ("OK", "确定"),
        ("Restore", "还原"),
        ("Maximize", "最大化"),
        ("Error", "错误"),
        ("Notice", "提示"),
        ("About", "关于"),
        ("A Markdown editor for writing and publishing.", "专注于撰写与发布的 Markdown 编辑器。"),
        ("Website", "官方网站"),
        ("Find", "查找"),
        ("Find Next", "查找下一个"),
        ("Replace", "替换"),
        ("Replace with", "替换为"),
        ("Replace All", "全部替换"),
        ("Replace all", "全部替换"),
        ("Replaced {0} occurrence(s).", "已替换 {0} 处。"),
        ("Select a recent document first.", "请先选择一个最近使用的文档。"),
        ("No windows available", "没有可用的窗口"),
        ("WebView2 Runtime Missing", "缺少 WebView2 运行时"),
        ("WebView2 runtime was not found. The editor cannot start.", "未找到 WebView2 运行时，编辑器无法启动。"),
        ("Choose Yes to open the Microsoft download page, install the runtime, and try again.", "选择“是”打开 Microsoft 下载页面，安装运行时后重试。"),
        ("Editor startup failed", "编辑器启动失败"),
        ("Initialization failed", "初始化失败"),
        ("Print preview could not load.", "打印预览无法加载。"),
        ("The print page timed out while loading. Please try again.", "打印页面加载超时，请重试"),
        ("The browser print engine failed to create the PDF.", "浏览器打印引擎未能生成 PDF"),
        ("Check for Updates", "检查更新"),
        ("Unable to reach the update server. Check your network and try again later.", "无法连接更新服务器，请检查网络后稍后再试。"),
        ("You are using the latest version", "当前已是最新版本"),
        ("New Version Available", "发现新版本"),
        ("Download the installer from the software homepage, close the program, then run the installer.", "请前往软件主页下载安装包，关闭软件后运行安装程序。"),
        ("Go to Homepage to Download", "前往软件主页下载"),
        ("Skip This Version", "忽略此版本"),
        ("Remind Me Later", "下次再说"),
        ("(No release notes)", "（暂无更新说明）"),
        ("Unable to open the software homepage. Visit this address manually:", "无法打开软件主页，请手动访问以下地址："),
    ];

    private static readonly Dictionary<string, string> ToZh = new();
    private static readonly Dictionary<string, string> ToEn = new();

    /// <summary>The key each element's property was translated from, with the text it was given.</summary>
    private static readonly ConditionalWeakTable<object, Dictionary<string, (string Key, string Shown)>> Keys = new();

    static LocalizationManager()
    {
        foreach (var (en, zh) in Pairs)
        {
            ToZh.TryAdd(en, zh);
            ToEn.TryAdd(zh, en);
        }
    }

    /// <summary>Any "zh…" language gives "zh-CN"; everything else "en".</summary>
    public static string Normalize(string? lang) =>
        lang != null && lang.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en";

    /// <summary>The key (English or Chinese) in the target language, or the key itself when the table lacks it.</summary>
    public static string Text(string key, string? lang) =>
        (Normalize(lang) == "zh-CN" ? ToZh : ToEn).GetValueOrDefault(key, key);

    public static string AppName(string? lang) => "MD Editor";

    /// <summary>A word-count label that starts with the number, e.g. "12 words" or "12 字".</summary>
    public static string WordCount(int n, string? lang) =>
        Normalize(lang) == "zh-CN" ? $"{n} 字" : n == 1 ? "1 word" : $"{n} words";

    /// <summary>
    /// Translates a window's texts: its Title, and in its logical tree (which holds the content of
    /// unselected tabs and the items of closed menus) TextBlock.Text and string Content, Header and
    /// ToolTip values. Each property keeps the key it was first translated from, so switching back
    /// and forth is exact; a text that code has since replaced becomes the new key.
    /// </summary>
    public static void Apply(DependencyObject root, string lang)
    {
        void Translate(DependencyObject element, DependencyProperty property)
        {
            if (element.GetValue(property) is not string current || current.Length == 0) return;
            var remembered = Keys.GetOrCreateValue(element);
            string key = remembered.TryGetValue(property.Name, out var entry) && entry.Shown == current ? entry.Key : current;
            string shown = Text(key, lang);
            remembered[property.Name] = (key, shown);
            if (shown != current) element.SetValue(property, shown);
        }

        void Walk(DependencyObject element)
        {
            if (element is Window) Translate(element, Window.TitleProperty);
            if (element is TextBlock) Translate(element, TextBlock.TextProperty);
            if (element is ContentControl) Translate(element, ContentControl.ContentProperty);
            if (element is HeaderedContentControl) Translate(element, HeaderedContentControl.HeaderProperty);
            if (element is HeaderedItemsControl) Translate(element, HeaderedItemsControl.HeaderProperty);
            if (element is FrameworkElement) Translate(element, FrameworkElement.ToolTipProperty);
            foreach (object child in LogicalTreeHelper.GetChildren(element))
                if (child is DependencyObject dependencyChild)
                    Walk(dependencyChild);
        }

        Walk(root);
    }
}
