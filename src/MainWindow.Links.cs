/*
 * Opens a link clicked in the editor with the operating system's handler, but only once it
 * resolves to an http, https, mailto or file address.
 */
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO;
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

public partial class MainWindow
{
    // 链接由操作系统打开，仅放行常见安全协议，避免文档内容直接执行任意协议处理器。
    void OpenEditorLink(string href)
    {
        try
        {
            Uri target = null;
            if (Uri.TryCreate(href, UriKind.Absolute, out var absolute)) target = absolute;
            else if (_currentFile != null && Uri.TryCreate(new Uri(Path.GetFullPath(_currentFile)), href, out var relative)) target = relative;
            // Any other scheme, and any link that cannot be resolved, is silently ignored.
            if (target == null || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeMailto && target.Scheme != Uri.UriSchemeFile)) return;
            // A local file may be a program, so it opens only once the user agrees.
            if (target.IsFile && ShowLocalizedMessage(L("Open"), L("Open this file with its default program?") + "\n" + target.LocalPath, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
        catch { /* 操作系统无法识别链接时保留文档不变。 */ }
    }
}
