/*
 * Hosts the Markdown editor page in a WebView2 control and connects it to the WPF window through
 * JSON messages, keyboard bindings, zoom controls and placement of the borderless window. OnLoaded
 * creates the browser environment and navigates to the page. The page later posts "ready", and
 * HandleWebMessage then sets _editorReady, pushes theme and layout, opens any pending document and
 * completes _editorReadySignal. GetMarkdownAsync and SetMarkdownAsync depend on that state. In
 * source mode they use the page's source text, cached in _sourceText. _zoomFactor is shared by the
 * Ctrl+wheel message, the slider and the zoom buttons, and every change goes through SetZoom,
 * which clamps the value and saves it to settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MDEditor;

public partial class MainWindow : Window
{
    // Apply the saved window size and position, overridden by command-line options.
    private void RestoreWindowPlacement(){
        // Returns null when the option is absent, is the last argument, or its value is not a
        // finite invariant-culture number, so "--window-width abc" or "--window-width NaN" is
        // ignored.
        static double? ReadWindowOption(string[] commandLine,string option){
            int index=Array.IndexOf(commandLine,option);
            if(index<0||index+1>=commandLine.Length||!double.TryParse(commandLine[index+1],NumberStyles.Float,CultureInfo.InvariantCulture,out double value)||!double.IsFinite(value))
                return null;
            return value;
        }
        // Saved sizes below the window minimums are treated as unset and leave the size from the
        // window markup.
        if(_settings.WindowWidth>=MinWidth&&_settings.WindowHeight>=MinHeight){
            Width=_settings.WindowWidth;
            Height=_settings.WindowHeight;
        }
        string[] args=Environment.GetCommandLineArgs();
        double? width=ReadWindowOption(args,"--window-width");
        double? height=ReadWindowOption(args,"--window-height");
        // Comparisons on null nullables are false, so both options must be present and at least
        // the minimums. Larger values are cut to the virtual screen size, e.g. a width of 9000 on
        // a 3840-wide desktop becomes 3840.
        if(width>=MinWidth&&height>=MinHeight){
            Width=Math.Min(width.Value,SystemParameters.VirtualScreenWidth);
            Height=Math.Min(height.Value,SystemParameters.VirtualScreenHeight);
        }
        int leftIndex=Array.IndexOf(args,"--window-left");
        int topIndex=Array.IndexOf(args,"--window-top");
        // The command-line position is used only if both coordinates parse and the whole window,
        // at its current size, fits inside the virtual screen. Otherwise the saved position is
        // tried next.
        if(leftIndex>=0&&topIndex>=0&&leftIndex+1<args.Length&&topIndex+1<args.Length
            &&double.TryParse(args[leftIndex+1],NumberStyles.Float,CultureInfo.InvariantCulture,out double left)
            &&double.TryParse(args[topIndex+1],NumberStyles.Float,CultureInfo.InvariantCulture,out double top)
            &&left>=SystemParameters.VirtualScreenLeft&&top>=SystemParameters.VirtualScreenTop
            &&left+Width<=SystemParameters.VirtualScreenLeft+SystemParameters.VirtualScreenWidth
            &&top+Height<=SystemParameters.VirtualScreenTop+SystemParameters.VirtualScreenHeight){
            WindowStartupLocation=WindowStartupLocation.Manual;
            Left=left;
            Top=top;
            return;
        }
        // NaN in either saved coordinate means no position was stored, and the default startup
        // location is kept.
        if(double.IsNaN(_settings.WindowLeft)||double.IsNaN(_settings.WindowTop))
            return;
        double savedLeft=_settings.WindowLeft;
        double savedTop=_settings.WindowTop;
        // The same fit test is applied to the saved position, so a position saved on a monitor
        // that is no longer attached is dropped.
        if(savedLeft>=SystemParameters.VirtualScreenLeft&&savedTop>=SystemParameters.VirtualScreenTop
            &&savedLeft+Width<=SystemParameters.VirtualScreenLeft+SystemParameters.VirtualScreenWidth
            &&savedTop+Height<=SystemParameters.VirtualScreenTop+SystemParameters.VirtualScreenHeight){
            WindowStartupLocation=WindowStartupLocation.Manual;
            Left=savedLeft;
            Top=savedTop;
        }
    }

    // Create the WebView2 environment and load the editor page.
    private async void OnLoaded(object sender,RoutedEventArgs e){
        try{
            string userDataFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MDEditor","WebView2");
            // The browser arguments turn off the overlay and fluent scrollbar features, so the
            // page shows classic scrollbars.
            var options=new CoreWebView2EnvironmentOptions("--disable-features=OverlayScrollbars,FluentScrollbars,FluentOverlayScrollbars,WindowsFluentScrollbars,msFluentScrollbars,msFluentOverlayScrollbars,msEdgeFluentScrollbars,msEdgeFluentOverlayScrollbars");
            // Browser data goes in a per-user folder under local application data. A null browser
            // folder selects the installed runtime.
            CoreWebView2Environment env=await CoreWebView2Environment.CreateAsync(null,userDataFolder,options);
            _webViewEnv=env;
            await WebView.EnsureCoreWebView2Async(env);
        }catch(WebView2RuntimeNotFoundException){
            // The window closes whether or not the user chooses Yes, and a failure to launch the
            // browser is swallowed.
            if(ShowLocalizedMessage(L("WebView2 Runtime Missing"),L("WebView2 runtime was not found. The editor cannot start.")+"\n\n"+L("Choose Yes to open the Microsoft download page, install the runtime, and try again."),MessageBoxButton.YesNo,MessageBoxImage.Error,null)==MessageBoxResult.Yes){
                try{
                    Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703"){UseShellExecute=true});
                }catch{
                }
            }
            Close();
            return;
        }catch(Exception ex){
            ShowLocalizedMessage(L("Error"),L("Editor startup failed")+"\n"+ex.Message,MessageBoxButton.OK,MessageBoxImage.Error,null);
            Close();
            return;
        }
        // Files in the Assets folder are served under the host name appassets, which the page URL
        // below uses.
        WebView.CoreWebView2.SetVirtualHostNameToFolderMapping("appassets",Path.Combine(AppContext.BaseDirectory,"Assets"),CoreWebView2HostResourceAccessKind.Allow);
        // The directory is passed as a function, so it is computed from _currentFile each time it
        // is called. An unsaved document gives null.
        ImageResourceServer.Attach(WebView.CoreWebView2,()=>_currentFile!=null?Path.GetDirectoryName(Path.GetFullPath(_currentFile)):null);
        WebView.CoreWebView2.WebMessageReceived+=OnWebMessage;
        // Every new-window request is cancelled in the page. Only absolute http and https links
        // are handed to the default browser, and anything else is dropped.
        WebView.CoreWebView2.NewWindowRequested+=(_,args)=>{
            args.Handled=true;
            if(Uri.TryCreate(args.Uri,UriKind.Absolute,out Uri? uri)&&(uri.Scheme==Uri.UriSchemeHttp||uri.Scheme==Uri.UriSchemeHttps)){
                try{
                    Process.Start(new ProcessStartInfo(args.Uri){UseShellExecute=true});
                }catch{
                }
            }
        };
        // In the capture phase the page cancels Ctrl+wheel before the browser zooms and posts a
        // ctrlWheelZoom message of plus or minus 120 instead. The ctrlWheelZoom case turns that
        // into one zoom step.
        await WebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('wheel',e=>{if(e.ctrlKey){e.preventDefault();window.chrome.webview.postMessage({type:'ctrlWheelZoom',delta:e.deltaY<0?120:-120})}},{capture:true,passive:false});");
        // With browser shortcut keys off, keys such as Ctrl+P do not trigger browser actions.
        // Those commands reach the window through the bindings or page messages handled here.
        WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled=false;
        // A --selftest argument anywhere on the command line adds a hash to the page URL.
        string hash=Environment.CommandLine.Contains("--selftest")?"#selftest":"";
        WebView.CoreWebView2.Navigate("https://appassets/editor.html"+hash);
        WebView.MouseEnter+=(_,_)=>WebView.Focus();
        WebView.MouseDown+=(_,_)=>WebView.Focus();
        // Built-in browser zoom is off, so ZoomFactor can only change through SetZoom and stays
        // equal to _zoomFactor.
        WebView.CoreWebView2.Settings.IsZoomControlEnabled=false;
        WebView.ZoomFactor=_zoomFactor;
        // An empty saved page theme falls back to the older Dark flag. A --dark argument overrides
        // both.
        string theme=string.IsNullOrEmpty(_settings.PageTheme)?(_settings.Dark?"dark":"light"):_settings.PageTheme;
        ApplyPageTheme(Environment.CommandLine.Contains("--dark")?"dark":theme);
        if(_settings.OutlineVisible)
            ToggleOutline();
        UpdateTitle();
        RefreshRecentMenu();
        Telemetry.ReportLaunch(_settings);
        UpdateChecker.CheckAsync(this,_settings);
    }

    // Show the startup file read-only until the editor takes over.
    private async Task ShowStartupPreviewAsync(string path,Task<string> textTask){
        try{
            string text=await textTask;
            // The text is shown only if the same file is still the startup file and the editor has
            // not become ready meanwhile, so a slow read cannot cover the live editor. Read errors
            // just leave the preview hidden.
            if(_startupFile!=path||_editorReady)
                return;
            ShowReadOnlyPreview(text);
        }catch{
        }
    }

    private void ShowReadOnlyPreview(string text){
        // At most the first 65536 characters are shown, followed by a loading notice, so a huge
        // file does not stall the text box.
        string preview=text.Length<=65536?text:text.Substring(0,65536)+"\n\n……正在载入全文……";
        if(StartupPreview.Text!=preview)
            StartupPreview.Text=preview;
        StartupPreview.Visibility=Visibility.Visible;
        WebView.Visibility=Visibility.Hidden;
    }

    private void UpdateImageBase(){
        if(WebView.CoreWebView2==null||!_editorReady)
            return;
        WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setImageBase("+JsonSerializer.Serialize(_currentFile==null?"":"https://mdimg/")+")");
    }

    private void InitializeShortcuts(){
        // Alt plus F, H, I, V, S or L opens ribbon tabs 0 to 5 in that order.
        foreach(var (key,tab) in new (Key,int)[]{(Key.F,0),(Key.H,1),(Key.I,2),(Key.V,3),(Key.S,4),(Key.L,5)}){
            InputBindings.Add(new KeyBinding(new RelayCommand(_=>ActivateRibbonTab(tab)),key,ModifierKeys.Alt));
        }
        // The returned tasks are discarded, so errors from these async commands do not reach the
        // binding.
        InputBindings.Add(new KeyBinding(new RelayCommand(o=>_=OnControlNewAsync()),Key.N,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(o=>_=CloseCurrentDocumentAsync()),Key.W,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(o=>_=CloseCurrentDocumentAsync()),Key.F4,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>OnOpen(this,new RoutedEventArgs())),Key.O,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>OnSave(this,new RoutedEventArgs())),Key.S,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>OnSaveAs(this,new RoutedEventArgs())),Key.S,ModifierKeys.Control|ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>OnPrint(this,new RoutedEventArgs())),Key.P,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>OnInsertTimestamp(this,new RoutedEventArgs())),Key.T,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>ToggleSourceMode()),Key.OemQuestion,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>OnBold(this,new RoutedEventArgs())),Key.B,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>OnItalic(this,new RoutedEventArgs())),Key.I,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>OnRibbonShortcut()),Key.F1,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>OpenReplacePanel()),Key.H,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_=>TopSearchBox.Focus()),Key.F,ModifierKeys.Control));
    }

    /// <summary>
    /// Any exception from handling a message, including a missing "type" property, is appended to a
    /// log in the temp folder and then swallowed. Log write failures are also ignored.
    /// </summary>
    private void OnWebMessage(object? sender,CoreWebView2WebMessageReceivedEventArgs e){
        try{
            HandleWebMessage(e.WebMessageAsJson);
        }catch(Exception ex){
            try{
                File.AppendAllText(Path.Combine(Path.GetTempPath(),"mdeditor_js.log"),$"[{DateTime.Now:HH:mm:ss}] bridge error: {ex.Message}\n");
            }catch{
            }
        }
    }

    private void HandleWebMessage(string json){
        using JsonDocument doc=JsonDocument.Parse(json);
        JsonElement root=doc.RootElement;
        string? type=root.GetProperty("type").GetString();
        switch(type){
            // The startup task is assigned before _editorReadySignal completes. Code in
            // GetMarkdownAsync that was waiting on the signal therefore sees the task and waits
            // for the file to load.
            case "ready":
                _editorReady=true;
                WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setTheme("+JsonSerializer.Serialize(_pageTheme)+")");
                ApplyEditorLayout();
                if(_outlineVisible)
                    WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.pushHeadings()");
                // Only one pending action runs: the startup file first, then dropped text, and
                // otherwise focus on the already open document.
                if(_startupFile!=null)
                    _startupOpenTask=OpenStartupFileAsync();
                else if(_pendingDroppedText!=null)
                    OpenDroppedTextAsync();
                else if(_documentOpen)
                    Dispatcher.BeginInvoke(new Func<Task>(()=>FocusEditorAsync()),DispatcherPriority.Input);
                if(Environment.CommandLine.Contains("--exporttest"))
                    RunExportSelfTestAsync();
                _editorReadySignal.TrySetResult(true);
                break;
            case "changed":
                if(!_documentOpen)
                    break;
                // A missing word count shows as 0.
                int words=root.TryGetProperty("words",out JsonElement wordsElement)?wordsElement.GetInt32():0;
                WordCount.Text=LocalizationManager.WordCount(words,_settings.Language);
                // Silent changes refresh the word count but leave the modified flag and title
                // alone.
                if(root.TryGetProperty("silent",out JsonElement silent)&&silent.GetBoolean())
                    break;
                _modified=true;
                // An edit invalidates the kept copy of the text from before the Mermaid repair.
                _shadowFallbackMarkdown=null;
                UpdateTitle();
                break;
            case "sourceChanged":
                if(!root.TryGetProperty("text",out JsonElement sourceText))
                    break;
                OnSourceTextChanged(sourceText.GetString()??string.Empty);
                break;
            case "sourceDirty":
                if(!_sourceMode)
                    break;
                _modified=true;
                UpdateTitle();
                break;
            case "ctrlWheelZoom":
                if(!root.TryGetProperty("delta",out JsonElement deltaElement))
                    break;
                int delta=deltaElement.GetInt32();
                // Each 120 units of delta is one step of a factor of 1.1. For example 120 on 1.00
                // gives 1.10, and -240 divides by 1.21. A delta below 120 still counts as one
                // step.
                int steps=Math.Max(1,Math.Abs(delta)/120);
                SetZoom(_zoomFactor*Math.Pow(1.1,steps*Math.Sign(delta)));
                break;
            case "headings":
                var headings=new List<OutlineEntry>();
                foreach(JsonElement item in root.GetProperty("items").EnumerateArray()){
                    headings.Add(new OutlineEntry{
                        Level=item.GetProperty("level").GetInt32(),
                        Text=item.GetProperty("text").GetString()??"",
                        Idx=item.GetProperty("idx").GetInt32()
                    });
                }
                UpdateOutline(headings);
                break;
            case "toggleSource":
                Dispatcher.Invoke(ToggleSourceMode);
                break;
            case "newWindow":
                OnControlNewAsync();
                break;
            case "closeDocument":
                CloseCurrentDocumentAsync();
                break;
            case "print":
                OnPrint(this,new RoutedEventArgs());
                break;
            case "insertTimestamp":
                OnInsertTimestamp(this,new RoutedEventArgs());
                break;
            case "activateTab":
                if(!root.TryGetProperty("index",out JsonElement index))
                    break;
                ActivateRibbonTab(index.GetInt32());
                break;
            case "openReplace":
                OpenReplacePanel();
                break;
            case "focusSearch":
                TopSearchBox.Focus();
                break;
            case "pasteMarkdown":
                if(!root.TryGetProperty("text",out JsonElement pasted))
                    break;
                string? pastedText=pasted.GetString();
                if(pastedText==null)
                    break;
                InsertAsync(MarkdownMermaidRepairer.Repair(MarkdownImportNormalizer.Normalize(pastedText)));
                break;
            case "openLink":
                if(!root.TryGetProperty("href",out JsonElement hrefElement))
                    break;
                string? href=hrefElement.GetString();
                if(href==null)
                    break;
                OpenEditorLink(href);
                break;
            case "droppedFile":
                if(!root.TryGetProperty("name",out JsonElement name)||!root.TryGetProperty("text",out JsonElement droppedText))
                    break;
                HandleBrowserFileDrop(name.GetString()??"Untitled.md",droppedText.GetString()??"");
                break;
            case "exportHtml":
                if(root.TryGetProperty("error",out JsonElement exportError)&&exportError.ValueKind==JsonValueKind.String){
                    // A reply with no export awaiting it is ignored, because the completion source
                    // is null.
                    _exportHtmlTcs?.TrySetException(new InvalidOperationException(exportError.GetString()));
                    break;
                }
                _exportHtmlTcs?.TrySetResult(root.GetProperty("html").GetString()??"");
                break;
            case "wordDiagrams":{
                // A reply is used only when it carries the id of the active request, so a late
                // answer to an earlier request is dropped.
                if(_wordDiagramsTcs==null||!root.TryGetProperty("requestId",out JsonElement requestId)||requestId.GetInt32()!=_activeWordDiagramsRequestId)
                    break;
                if(root.TryGetProperty("error",out JsonElement diagramError)&&diagramError.ValueKind==JsonValueKind.String){
                    _wordDiagramsTcs.TrySetException(new InvalidOperationException(diagramError.GetString()));
                    break;
                }
                var images=new List<byte[]?>();
                // A non-string entry or bad base64 becomes null, so each image stays at the same
                // index as its diagram.
                foreach(JsonElement image in root.GetProperty("images").EnumerateArray()){
                    try{
                        images.Add(image.ValueKind==JsonValueKind.String?Convert.FromBase64String(image.GetString()!):null);
                    }catch{
                        images.Add(null);
                    }
                }
                // A missing svgs array gives an empty list. Non-string entries become null.
                List<string?> svgs=root.TryGetProperty("svgs",out JsonElement svgArray)
                    ?svgArray.EnumerateArray().Select(item=>item.ValueKind!=JsonValueKind.String?null:item.GetString()).ToList()
                    :new List<string?>();
                _wordDiagramsTcs.TrySetResult(new WordDiagramExport(images,svgs));
                break;
            }
            case "jserror":
                string? message=root.GetProperty("msg").GetString();
                // A missing source becomes an empty string and a missing line becomes 0. A missing
                // msg throws and is logged by OnWebMessage.
                string? source=root.TryGetProperty("src",out JsonElement src)?src.GetString():"";
                int line=root.TryGetProperty("line",out JsonElement lineElement)?lineElement.GetInt32():0;
                File.AppendAllText(Path.Combine(Path.GetTempPath(),"mdeditor_js.log"),$"[{DateTime.Now:HH:mm:ss}] {message} @ {source}:{line}\n");
                break;
            case "selftest":
                HandleSelfTestMessage(json);
                break;
        }
    }

    // Provide resize borders for the borderless window.
    private nint WindowResizeHitTest(nint hwnd,int msg,nint wParam,nint lParam,ref bool handled){
        // Only message 0x84 is handled, and a maximized window gets no resize borders.
        if(msg!=0x84||WindowState==WindowState.Maximized)
            return IntPtr.Zero;
        // The low and high 16 bits of lParam are read as signed screen coordinates, so positions
        // on monitors left of or above the primary one stay negative. They are then mapped into
        // window coordinates.
        Point point=PointFromScreen(new Point((short)(lParam&0xFFFF),(short)((long)lParam>>16&0xFFFF)));
        bool left=point.X>=0&&point.X<8;
        bool right=point.X<=ActualWidth&&point.X>ActualWidth-8;
        bool top=point.Y>=0&&point.Y<8;
        bool bottom=point.Y<=ActualHeight&&point.Y>ActualHeight-8;
        // An 8-pixel band on each side picks the value. For example a point at (3, 3) is both left
        // and top and gives 13. A point inside the window gives 1.
        int hit=left?(top?13:bottom?16:10)
            :right?(top?14:bottom?17:11)
            :top?12:bottom?15:1;
        // Value 1 leaves the message unhandled, so normal processing continues.
        if(hit==1)
            return IntPtr.Zero;
        handled=true;
        return new IntPtr(hit);
    }

    private void OnZoomSliderChanged(object sender,RoutedPropertyChangedEventArgs<double> e){
        // Slider changes made before _zoomReady is set, such as its initial value, are not applied
        // as zoom.
        if(_zoomReady)
            SetZoom(e.NewValue/100);
    }

    private void UpdateEditorResizeStrip(){
        if(EditorViewport!=null)
            EditorViewport.Margin=new Thickness(0,0,WindowState==WindowState.Maximized?0:8,0);
    }

    private void OnLanguageSelectionChanged(object sender,SelectionChangedEventArgs e){
        if(LanguageSelector.SelectedValue is not string language)
            return;
        // The current count is read back from the leading digits of the displayed text. A text
        // that does not start with digits gives 0.
        int.TryParse(new string(WordCount.Text.TakeWhile(char.IsDigit).ToArray()),out int words);
        _settings.Language=LocalizationManager.Normalize(language);
        _settings.Save();
        LocalizationManager.Apply(this,_settings.Language);
        if(_replaceWindow!=null)
            LocalizationManager.Apply(_replaceWindow,_settings.Language);
        UpdateRibbonAccessHeaders();
        MaximizeButton.ToolTip=L(WindowState==WindowState.Maximized?"Restore":"Maximize");
        WordCount.Text=LocalizationManager.WordCount(words,_settings.Language);
        UpdateTitle();
    }

    private void OnZoomOut(object sender,RoutedEventArgs e){
        SetZoom(_zoomFactor-0.1);
    }

    private void OnZoomIn(object sender,RoutedEventArgs e){
        SetZoom(_zoomFactor+0.1);
    }

    private void SetZoom(double factor){
        // The value is rounded to two decimals and kept between 0.5 and 2. For example 2.05
        // becomes 2, and 0.456 becomes 0.46.
        _zoomFactor=Math.Clamp(Math.Round(factor,2),0.5,2);
        // The slider is moved only when it differs by more than 0.1 percent. Its change event
        // calls back into SetZoom with the same value, which leaves the slider alone.
        if(_zoomReady&&Math.Abs(ZoomSlider.Value-_zoomFactor*100)>0.1)
            ZoomSlider.Value=_zoomFactor*100;
        ZoomPercent.Text=$"{Math.Round(_zoomFactor*100)}%";
        // Before the page is ready the factor is only stored. OnLoaded applies it to the control.
        if(_editorReady&&WebView.CoreWebView2!=null)
            WebView.ZoomFactor=_zoomFactor;
        // Every zoom change is saved to settings at once.
        _settings.ZoomFactor=_zoomFactor;
        _settings.Save();
    }

    private async Task<string> GetMarkdownAsync(){
        if(!_documentOpen)
            return string.Empty;
        if(_sourceMode)
            return await GetSourceTextAsync();
        // This waits up to 30 seconds for the page. If that runs out, WaitAsync throws a
        // TimeoutException to the caller.
        if(!_editorReady)
            await _editorReadySignal.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // Waiting for the startup open ensures the result is the loaded file and not the
        // still-empty editor.
        if(_startupOpenTask!=null)
            await _startupOpenTask;
        return JsonSerializer.Deserialize<string>(await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.getMarkdown()"))??string.Empty;
    }

    private async Task<string> GetSourceTextAsync(){
        // Before the page is ready, the cached text from the last get or set is returned.
        if(!_editorReady||WebView.CoreWebView2==null)
            return _sourceText;
        string result=await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.getSourceText()");
        _sourceText=JsonSerializer.Deserialize<string>(result)??string.Empty;
        return _sourceText;
    }

    private async Task SetSourceTextAsync(string text){
        // The cache is updated first, so GetSourceTextAsync returns this text even if the page
        // cannot receive it yet.
        _sourceText=text;
        if(_editorReady&&WebView.CoreWebView2!=null)
            await WebView.CoreWebView2.ExecuteScriptAsync("window.editorApi.setSourceText("+JsonSerializer.Serialize(text)+")");
    }

    private async Task SetMarkdownAsync(string text){
        // In source mode the text goes to the page unchanged, without import, math or Mermaid
        // normalization.
        if(_sourceMode){
            _shadowFallbackMarkdown=null;
            await SetSourceTextAsync(text);
            // The page posts no count for source text, so the word count follows the text set here.
            WordCount.Text=LocalizationManager.WordCount(WordRegex.Matches(text).Count,_settings.Language);
            return;
        }
        // In the rich editor the text is dropped if the page is not ready yet.
        if(!_editorReady)
            return;
        string normalized=MarkdownMathNormalizer.Normalize(MarkdownImportNormalizer.Normalize(text));
        string repaired=MarkdownMermaidRepairer.Repair(normalized);
        // The pre-repair text is kept only when Repair returns a different string instance, and it
        // is cleared when Repair returns the same one.
        _shadowFallbackMarkdown=ReferenceEquals(repaired,normalized)?null:normalized;
        string script="window.editorApi.setMarkdown("+JsonSerializer.Serialize(repaired)+")";
        await WebView.CoreWebView2.ExecuteScriptAsync(script);
    }
}
