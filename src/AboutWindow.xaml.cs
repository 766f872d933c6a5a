/*
 * Shows the About dialog. It localizes the window for the given language, uses the largest app
 * icon for both the window and the header, and shows the app name with its current version. When
 * the language normalizes to Simplified Chinese, it replaces the tagline and makes two extra
 * tagline lines visible.
 */
using MDEditor;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace MDEditor;

public partial class AboutWindow : Window
{
    public AboutWindow(string language = "en")
    {
        InitializeComponent();
        // Localization runs after InitializeComponent, because the named controls set in this
        // constructor exist only once the XAML is loaded.
        LocalizationManager.Apply(this, language);
        var icon = AppIconLoader.Load();
        Icon = icon;
        AboutIcon.Source = icon;
        VersionText.Text = LocalizationManager.AppName(language) + "  " + UpdateChecker.CurrentVersionString();

        // The language is normalized before comparing, so any value that normalizes to zh-CN also
        // gets the Chinese taglines.
        if (LocalizationManager.Normalize(language) == "zh-CN")
        {
            TaglineText.Text = "专注于撰写与发布的 Markdown 编辑器。";
            TaglineSecondText.Text = "文渲助手，点滴迭代。";
            TaglineSecondText.Visibility = Visibility.Visible;
            TaglineThirdText.Text = "日拱一卒，功不唐捐。";
            TaglineThirdText.Visibility = Visibility.Visible;
        }
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging starts only on a single left click, because DragMove is valid only while the
        // left button is held down.
        if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 1)
        {
            DragMove();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnProductLinkClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the address in the default browser instead of
            // treating it as a program to run.
            Process.Start(new ProcessStartInfo("https://markdown-editor.example/")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // Opening the project website is a secondary action and should not close About.
        }
    }
}
