using Microsoft.Web.WebView2.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Text.Json;
using Microsoft.Win32;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Math;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
namespace MDEditor;

partial class MainWindow
{
    async void OnInsertTimestamp(object sender, RoutedEventArgs e)
    {
        if (!_documentOpen) return;
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HH-mm", CultureInfo.InvariantCulture);
        if (_sourceMode) await InsertAsync(timestamp);
        else if (!_editorReady) return;
        else { await WebView.CoreWebView2.ExecuteScriptAsync($"window.editorApi.insertMarkdown({JsonSerializer.Serialize(timestamp)})"); WebView.Focus(); }
    }

    async void OnInsertToc(object sender, RoutedEventArgs e)
    {
        if (!_documentOpen) return;
        if (_sourceMode) await InsertAsync("\n[TOC]\n");
        else if (!_editorReady) return;
        else { await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.insertToc()"); WebView.Focus(); }
    }
}
