/*
 * Keeps the body font size and page width the same across saved settings, two sliders, their
 * editable text boxes, the startup preview and the WebView editor. The sliders hold the values:
 * typed text is parsed and written to a slider, and the slider's ValueChanged handler
 * (UpdateLayoutSettings) copies it into the fields, rewrites both boxes, pushes it to the preview
 * and editor, and saves settings. InitializeLayoutSettings sets the first slider values before it
 * attaches those handlers.
 */
using Microsoft.Web.WebView2.Core;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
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
    // 页面宽度与正文大小为全局偏好；编辑区和启动预览共用滑块与可编辑数值
    void InitializeLayoutSettings()
    {
        // Non-finite stored values such as NaN fall back to the defaults. Other values are rounded
        // and then clamped, so a saved 30.4 becomes 28 and a saved 300 width becomes 500.
        _bodyFontSize = double.IsFinite(_settings.BodyFontSize) ? Math.Clamp(Math.Round(_settings.BodyFontSize), 8, 28) : 15;
        _pageWidth = double.IsFinite(_settings.PageWidth) ? Math.Clamp(Math.Round(_settings.PageWidth), 500, 2000) : 680;
        BodyFontSizeSlider.Value = _bodyFontSize;
        PageWidthSlider.Value = _pageWidth;
        if (!BodyFontSizeValue.IsKeyboardFocusWithin) BodyFontSizeValue.Text = $"{_bodyFontSize:0} px";
        if (!PageWidthValue.IsKeyboardFocusWithin) PageWidthValue.Text = $"{_pageWidth:0} px";
        StartupPreview.MaxWidth = _pageWidth;
        // The handlers are attached only after the sliders get their starting values, so loading
        // does not run UpdateLayoutSettings or write settings back.
        BodyFontSizeSlider.ValueChanged += (_, _) => UpdateLayoutSettings();
        PageWidthSlider.ValueChanged += (_, _) => UpdateLayoutSettings();
    }

    void OnLayoutValueLostFocus(object sender, RoutedEventArgs e) => CommitLayoutValue(sender as TextBox);
    void OnLayoutValueKeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits the typed value. Escape throws away edits in both boxes by rewriting them
        // from the stored fields.
        if (e.Key == Key.Enter) { CommitLayoutValue(sender as TextBox); e.Handled = true; }
        else if (e.Key == Key.Escape) { BodyFontSizeValue.Text = $"{_bodyFontSize:0} px"; PageWidthValue.Text = $"{_pageWidth:0} px"; e.Handled = true; }
    }

    void CommitLayoutValue(TextBox box)
    {
        if (box == null) return;
        // A trailing unit in any letter case is stripped, so "720 PX", "720px" and "720" all parse
        // the same.
        var text = box.Text.Replace("px", "", StringComparison.OrdinalIgnoreCase).Trim();
        // 先按当前区域格式解析数值，失败时再按通用格式解析。
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            // Input out of range is clamped, so "3000 px" puts the width slider at 2000. Setting
            // the slider raises ValueChanged, which updates the fields and saves.
            if (box == PageWidthValue) PageWidthSlider.Value = Math.Clamp(Math.Round(value), 500, 2000);
            else BodyFontSizeSlider.Value = Math.Clamp(Math.Round(value), 8, 28);
        }
        // Both boxes are rewritten from the fields, so text that will not parse, or a value the
        // slider already held, shows the stored value again.
        BodyFontSizeValue.Text = $"{_bodyFontSize:0} px";
        PageWidthValue.Text = $"{_pageWidth:0} px";
    }

    void UpdateLayoutSettings()
    {
        _bodyFontSize = BodyFontSizeSlider.Value;
        _pageWidth = PageWidthSlider.Value;
        BodyFontSizeValue.Text = $"{_bodyFontSize:0} px";
        PageWidthValue.Text = $"{_pageWidth:0} px";
        StartupPreview.FontSize = _bodyFontSize;
        StartupPreview.MaxWidth = _pageWidth;
        ApplyEditorLayout();
        _settings.BodyFontSize = _bodyFontSize;
        _settings.PageWidth = _pageWidth;
        _settings.Save();
    }

    // 将窗口级布局设置下达给编辑器
    void ApplyEditorLayout()
    {
        // A call made before the editor has loaded sends nothing to it.
        if (!_editorReady || WebView.CoreWebView2 == null) return;
        // JsonSerializer writes the numbers with a dot decimal separator whatever the current
        // culture, so the script always gets valid JavaScript number literals.
        WebView.CoreWebView2.ExecuteScriptAsync($"window.editorApi.setLayout({JsonSerializer.Serialize(_bodyFontSize)}, {JsonSerializer.Serialize(_pageWidth)})");
    }
    
}
