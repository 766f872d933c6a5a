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
        ("Open this file with its default program?", "用默认程序打开此文件？"),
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
        ("Search", "搜索"),
        ("Switch windows", "切换窗口"),
        ("Minimize", "最小化"),
        ("Close", "关闭"),
        ("File", "文件"),
        ("Home", "开始"),
        ("Undo", "撤销"),
        ("Redo", "重做"),
        ("Cut", "剪切"),
        ("Copy", "复制"),
        ("Paste", "粘贴"),
        ("Select All", "全选"),
        ("Heading", "标题"),
        ("Heading 1", "标题 1"),
        ("Heading 2", "标题 2"),
        ("Heading 3", "标题 3"),
        ("Heading 4", "标题 4"),
        ("Heading 5", "标题 5"),
        ("Heading 6", "标题 6"),
        ("Bold", "加粗"),
        ("Italic", "斜体"),
        ("Strikethrough", "删除线"),
        ("Inline Code", "行内代码"),
        ("Bullet List", "无序列表"),
        ("Numbered List", "有序列表"),
        ("Quote", "引用"),
        ("Code Block", "代码块"),
        ("Horizontal Rule", "分隔线"),
        ("Insert", "插入"),
        ("Table of Contents", "目录"),
        ("Timestamp", "时间戳"),
        ("Inline Math", "行内公式"),
        ("Math Block", "公式块"),
        ("Fraction", "分数"),
        ("Square Root", "平方根"),
        ("Superscript", "上标"),
        ("Summation", "求和"),
        ("Cases", "方程组"),
        ("View", "视图"),
        ("Outline", "大纲"),
        ("Source View", "源码视图"),
        ("Theme", "主题"),
        ("Light", "浅色"),
        ("Warm", "暖色"),
        ("Dark", "深色"),
        ("Midnight", "午夜"),
        ("Dark Mode", "深色模式"),
        ("Source", "源码"),
        ("Word Wrap", "自动换行"),
        ("Zoom Out", "缩小"),
        ("Zoom In", "放大"),
        ("Settings", "设置"),
        ("Language", "语言"),
        ("Body Font Size", "正文字号"),
        ("Page Width", "页面宽度"),
        ("Help", "帮助"),
        ("Collapse the ribbon", "折叠功能区"),
        ("Pin the ribbon", "固定功能区"),
        ("Back", "返回"),
        ("New", "新建"),
        ("Open", "打开"),
        ("Save", "保存"),
        ("Save As", "另存为"),
        ("Export to Word", "导出为 Word"),
        ("Export to PDF", "导出为 PDF"),
        ("Export to HTML", "导出为 HTML"),
        ("Export to MediaWiki", "导出为 MediaWiki"),
        ("Print", "打印"),
        ("Recent", "最近使用"),
        ("Browse...", "浏览..."),
        ("All files", "所有文件"),
        ("Markdown files", "Markdown 文件"),
        ("Text files", "文本文件"),
        ("Word document", "Word 文档"),
        ("Embedding diagrams...", "正在嵌入图表..."),
        ("Rendering diagrams...", "正在渲染图表..."),
        ("Rendering document...", "正在渲染文档..."),
        ("Writing PDF...", "正在写入 PDF..."),
        ("Writing Word document...", "正在写入 Word 文档..."),
        ("Export HTML", "导出 HTML"),
        ("Export MediaWiki", "导出 MediaWiki"),
        ("Export PDF", "导出 PDF"),
        ("Export Word", "导出 Word"),
        ("Export failed", "导出失败"),
        ("Print preview failed.", "打印预览失败。"),
        ("Save changes to {0}?", "是否保存对 {0} 的更改？"),
        ("The file no longer exists and was removed from the recent list.", "文件已不存在，已从最近使用列表中移除。"),
        ("Unable to open the file.", "无法打开文件。"),
        ("Unable to save the file.", "无法保存文件。"),
        ("Unsaved changes", "未保存的更改"),
        ("Untitled", "未命名"),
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
