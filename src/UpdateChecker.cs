/*
 * Asks a server for the latest release and shows the update dialog or a message on the main
 * window's UI thread. The automatic check runs at most once per local day, skips an ignored
 * version and swallows every error. The manual check reports a failure or an up-to-date version
 * instead. Both compare the fetched version with the running assembly's version.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace MDEditor;

public static class UpdateChecker
{
    private static readonly string CheckUrl =
        (Environment.GetEnvironmentVariable("MDEDITOR_UPDATE_SERVER") ?? "https://updates.example") + "/software/MD-Editor";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static async Task CheckAsync(MainWindow owner, AppSettings settings)
    {
        try
        {
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            if (settings.LastUpdateCheckDate == today) return;
            // The date is saved before fetching, so a failed or slow check is not retried until
            // the next day.
            settings.LastUpdateCheckDate = today;
            settings.Save();

            var info = await FetchAsync();
            if (info?.Version is not { } versionStr) return;
            if (!Version.TryParse(versionStr, out var latest)) return;
            // Compared as Version objects, so "1.10" ranks above "1.9".
            if (latest <= CurrentVersion()) return;
            // This compares raw strings, so the ignored value must match the server's text
            // exactly.
            if (versionStr == settings.IgnoredUpdateVersion) return;

            // The code after the await may not run on the UI thread, so windows are created
            // through the owner's dispatcher.
            await owner.Dispatcher.InvokeAsync(() =>
            {
                if (!owner.IsLoaded) return;
                var dlg = new UpdateDialog(settings, versionStr, info.Notes) { Owner = owner };
                dlg.Show();
            });
        }
        catch { }
    }

    public static async Task CheckManualAsync(MainWindow owner, AppSettings settings)
    {
        UpdateInfo? info = null;
        bool failed = false;
        try
        {
            info = await FetchAsync();
        }
        catch { failed = true; }

        await owner.Dispatcher.InvokeAsync(() =>
        {
            if (!owner.IsLoaded) return;
            if (failed)
            {
                var err = new LocalizedMessageWindow(
                    owner, settings.Language,
                    LocalizationManager.Text("检查更新", settings.Language),
                    LocalizationManager.Text("无法连接更新服务器，请检查网络后稍后再试。", settings.Language),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information) { Owner = owner };
                err.ShowDialog();
                return;
            }

            var versionStr = info?.Version;
            if (versionStr is not null && Version.TryParse(versionStr, out var latest)
                && latest > CurrentVersion())
            {
                var dlg = new UpdateDialog(settings, versionStr, info!.Notes) { Owner = owner };
                dlg.Show();
            }
            else
            {
                var msg = LocalizationManager.Text("当前已是最新版本", settings.Language)
                    + " (V" + CurrentVersionString() + ").";
                var msgWindow = new LocalizedMessageWindow(
                    owner, settings.Language,
                    LocalizationManager.Text("检查更新", settings.Language),
                    msg,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information) { Owner = owner };
                msgWindow.ShowDialog();
            }
        });
    }

    private record UpdateInfo(string? Version, string? Notes);

    private static async Task<UpdateInfo?> FetchAsync()
    {
        // Throws on network, HTTP-error or timeout failures, and JsonDocument.Parse throws on
        // invalid JSON; each caller catches these.
        var json = await Http.GetStringAsync(CheckUrl);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var version = root.TryGetProperty("version", out var versionValue) ? versionValue.GetString() : null;
        var notes = root.TryGetProperty("releaseNotes", out var notesValue) ? notesValue.GetString() : "";
        return new UpdateInfo(version, notes ?? "");
    }

    public static string CurrentVersionString()
    {
        var asm = Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(info))
        {
            // Strip any suffix after '+' or '-' (e.g. "1.13.0+48f40583ab...").
            var suffixStart = info.IndexOfAny(['+', '-']);
            // Only a positive index cuts, e.g. "2.0.1-beta" becomes "2.0.1"; an index of 0 would
            // leave nothing.
            return suffixStart > 0 ? info[..suffixStart] : info;
        }
        return asm.GetName().Version?.ToString() ?? "1.0.0.0";
    }

    private static Version CurrentVersion()
    {
        return Version.TryParse(CurrentVersionString(), out var v) ? v : new Version(1, 0, 0, 0);
    }
}
