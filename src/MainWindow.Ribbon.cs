/*
 * Handles ribbon commands that insert text, and switches between ribbon tabs and the full-page
 * File backstage. In source mode, inserts go through InsertAsync; otherwise they go to the WebView
 * editor through window.editorApi scripts. Selecting tab 0 shows the backstage. Any other tab
 * hides it and shows the ribbon, docked or as a transient popup depending on _ribbonCollapsed.
 * Each backstage command first returns to the last ribbon tab through OnBackstageBack and only
 * then runs the matching window command, so the WebView is visible again before that command runs.
 */
using Microsoft.Web.WebView2.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Text.Json;
using Microsoft.Win32;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Math;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Color = System.Windows.Media.Color;
namespace MDEditor;

partial class MainWindow
{
    async void OnInsertTimestamp(object sender, RoutedEventArgs e)
    {
        if (!_documentOpen) return;
        // Local time, written as year, month and day, a dash, then 24-hour hour and minute. The
        // invariant culture keeps the digits and separators fixed for every locale.
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HH-mm", CultureInfo.InvariantCulture);
        // In source mode the text goes through InsertAsync. In the rich editor nothing happens
        // until it is ready; then the text is inserted as Markdown and focus goes back to the
        // WebView so typing continues there.
        if (_sourceMode) await InsertAsync(timestamp);
        else if (!_editorReady) return;
        else { await WebView.CoreWebView2.ExecuteScriptAsync($"window.editorApi.insertMarkdown({JsonSerializer.Serialize(timestamp)})"); WebView.Focus(); }
    }

    async void OnInsertToc(object sender, RoutedEventArgs e)
    {
        if (!_documentOpen) return;
        // Source mode gets a literal [TOC] marker on its own line, while the rich editor builds
        // the table of contents itself through insertToc.
        if (_sourceMode) await InsertAsync("\n[TOC]\n");
        else if (!_editorReady) return;
        else { await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.insertToc()"); WebView.Focus(); }
    }

    void OnRibbonSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as the heading ComboBox, so only
        // the tab control's own changes are handled. BackstagePanel is null while the XAML is
        // still loading.
        if (!ReferenceEquals(e.Source, RibbonTabs) || BackstagePanel is null)
            return;
        // An index outside 0–5 maps to an empty name, which the check below does not report.
        var ribbonAction = RibbonTabs.SelectedIndex switch
        {
            0 => "ribbon_file",
            1 => "ribbon_start",
            2 => "ribbon_insert",
            3 => "ribbon_view",
            4 => "ribbon_settings",
            5 => "ribbon_help",
            _ => ""
        };
        // The initial selection and hover-driven tab switches are not reported.
        if (IsLoaded && ribbonAction.Length > 0 && !_ribbonHoverChangingSelection)
            Telemetry.ReportEvent(_settings, ribbonAction);
        // Index 0 is the File tab. _lastRibbonTabIndex is left unchanged so Back returns to the
        // tab that was open before.
        if (RibbonTabs.SelectedIndex == 0)
        {
            ShowBackstage();
            return;
        }
        // Only tabs other than File are stored here and the field starts at 1, so Back from the
        // backstage never lands on the File tab again.
        _lastRibbonTabIndex = RibbonTabs.SelectedIndex;
        HideBackstage();
        if (_ribbonCollapsed)
            OpenTransientRibbon();
        else
            ShowDockedRibbon();
    }

    private void ShowBackstage()
    {
        // A leftover override cursor or mouse capture, such as the title bar's during a maximized
        // drag, would otherwise stay active over the backstage.
        Mouse.OverrideCursor = null;
        // Releases any element's mouse capture so clicks reach the backstage.
        Mouse.Capture(null);
        RefreshRecentMenu();
        // WebView2 draws in its own native window above WPF content, so it is hidden while the
        // backstage covers the page. Its prior visibility is restored on exit.
        _webViewBeforeBackstage = WebView.Visibility;
        WebView.Visibility = Visibility.Hidden;
        CloseTransientRibbon();
        // The docked ribbon content is removed. HideBackstage puts it back only when the ribbon is
        // not collapsed.
        DockedRibbonContent.Content = null;
        RibbonSpacer.Visibility = Visibility.Collapsed;
        RibbonTabs.Visibility = Visibility.Collapsed;
        BackstagePanel.Visibility = Visibility.Visible;
        StatusBar.Visibility = Visibility.Collapsed;
        // A darker title bar shows while the backstage is open; HideBackstage sets the normal
        // shade again.
        TitleBar.Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B));
        // The cursor is refreshed after the layout swap, once pending input is processed.
        Dispatcher.BeginInvoke(() => Mouse.UpdateCursor(), DispatcherPriority.Input);
    }

    private void HideBackstage()
    {
        // This makes repeated calls harmless. OnBackstageBack can reach it twice, once through the
        // selection change and once directly.
        if (BackstagePanel.Visibility == Visibility.Collapsed)
            return;
        RibbonTabs.Visibility = Visibility.Visible;
        BackstagePanel.Visibility = Visibility.Collapsed;
        StatusBar.Visibility = Visibility.Visible;
        TitleBar.Background = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50));
        // The visibility saved in ShowBackstage is restored, so a WebView that was already hidden
        // stays hidden.
        WebView.Visibility = _webViewBeforeBackstage;
        if (!_ribbonCollapsed)
            ShowDockedRibbon();
    }

    private void OnBackstageBack(object sender, RoutedEventArgs e)
    {
        // Changing the index raises OnRibbonSelectionChanged, which hides the backstage and shows
        // the ribbon for that tab.
        RibbonTabs.SelectedIndex = _lastRibbonTabIndex;
        HideBackstage();
    }

    private void OnBackstageOpen(object sender, RoutedEventArgs e) => RefreshRecentMenu();

    private async void OnBackstageCloseDocument(object sender, RoutedEventArgs e)
    {
        // The backstage is closed first so the page is visible again while the document is being
        // closed.
        OnBackstageBack(sender, e);
        await CloseCurrentDocumentAsync();
    }

    private void OnBackstageBrowse(object sender, RoutedEventArgs e)
    {
        OnBackstageBack(sender, e);
        OnOpen(sender, e);
    }

    private void OnBackstageNew(object sender, RoutedEventArgs e)
    {
        OnBackstageBack(sender, e);
        OnNew(sender, e);
    }

    private void OnBackstageSave(object sender, RoutedEventArgs e)
    {
        OnBackstageBack(sender, e);
        OnSave(sender, e);
    }

    private void OnBackstageSaveAs(object sender, RoutedEventArgs e)
    {
        OnBackstageBack(sender, e);
        OnSaveAs(sender, e);
    }

    private void OnBackstageExportWord(object sender, RoutedEventArgs e)
    {
        OnBackstageBack(sender, e);
        OnExportWord(sender, e);
    }

    private void OnBackstagePrint(object sender, RoutedEventArgs e)
    {
        OnBackstageBack(sender, e);
        OnPrint(sender, e);
    }

    private void OnBackstageExportPdf(object sender, RoutedEventArgs e)
    {
        OnBackstageBack(sender, e);
        OnExportPdf(sender, e);
    }

    private void OnBackstageExportHtml(object sender, RoutedEventArgs e)
    {
        OnBackstageBack(sender, e);
        OnExportHtml(sender, e);
    }

    private void OnBackstageExportMediaWiki(object sender, RoutedEventArgs e)
    {
        OnBackstageBack(sender, e);
        OnExportMediaWiki(sender, e);
    }
}
