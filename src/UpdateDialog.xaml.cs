/*
 * Shows a found update with its notes in the chosen language and offers three choices. The user
 * can open the homepage and close, store the version as ignored and close, or just close. The
 * ignored version is saved to the settings that the automatic update check reads.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MDEditor;

public partial class UpdateDialog : Window
{
    private const string SoftwareHomepageUrl = "https://updates.example/md-editor/";
    private readonly AppSettings _settings;
    private readonly string _version;

    public UpdateDialog(AppSettings settings, string version, string notes)
    {
        InitializeComponent();
        _settings = settings;
        _version = version;
        LocalizationManager.Apply(this, settings.Language);
        DownloadInstruction.Text = LocalizationManager.Text("请前往软件主页下载安装包，关闭软件后运行安装程序。", settings.Language);
        DownloadButton.Content = LocalizationManager.Text("前往软件主页下载", settings.Language);
        IgnoreButton.Content = LocalizationManager.Text("忽略此版本", settings.Language);
        LaterButton.Content = LocalizationManager.Text("下次再说", settings.Language);
        TitleText.Text = LocalizationManager.Text("发现新版本", settings.Language) + " V" + version;
        NotesText.Text = string.IsNullOrWhiteSpace(notes)
            ? LocalizationManager.Text("（暂无更新说明）", settings.Language) : notes;
    }

    private void OnDownload(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the address in the default browser; without it,
            // starting a URL fails on .NET.
            Process.Start(new ProcessStartInfo(SoftwareHomepageUrl) { UseShellExecute = true });
            Close();
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open, and the message shows the address so it can be
            // visited by hand.
            var err = new LocalizedMessageWindow(
                this, _settings.Language,
                LocalizationManager.Text("Error", _settings.Language),
                $"{LocalizationManager.Text("Unable to open the software homepage. Visit this address manually:", _settings.Language)}\n{SoftwareHomepageUrl}\n\n{ex.Message}",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            err.ShowDialog();
        }
    }

    private void OnIgnore(object sender, RoutedEventArgs e)
    {
        // Stores the exact version string that the automatic check compares against.
        _settings.IgnoredUpdateVersion = _version;
        _settings.Save();
        Close();
    }

    private void OnLater(object sender, RoutedEventArgs e) => Close();

    private void OnTitleMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
