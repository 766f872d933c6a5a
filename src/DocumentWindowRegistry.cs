/*
 * Keeps one window per document across processes through a named, session-local auto-reset event
 * whose name is a hash of the file's full path. The first process to create the event owns the
 * document. Later launches signal the event and exit, and the owner's background listener brings
 * its window forward on each signal. Dispose stops the listener and releases the event.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace MDEditor;

internal sealed class DocumentWindowRegistry : IDisposable
{
    private readonly EventWaitHandle _activationEvent;
    private readonly CancellationTokenSource _stopping = new();
    private Task? _listener;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    private DocumentWindowRegistry(string path, EventWaitHandle activationEvent)
    {
        Path = System.IO.Path.GetFullPath(path);
        _activationEvent = activationEvent;
    }

    public string Path { get; }

    private static string EventName(string path)
    {
        // Trimming trailing separators and upper-casing make paths that differ only in case or a
        // trailing slash map to one event, and the hex hash keeps the name to safe characters of a
        // fixed length.
        var normalized = System.IO.Path.GetFullPath(path).TrimEnd('\\', '/').ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        return @"Local\AldaDex-MD-Editor-" + hash;
    }

    public static bool TryActivateExisting(string path)
    {
        try
        {
            using var existing = EventWaitHandle.OpenExisting(EventName(path));
            // Returns true only when an owning process exists and setting its event succeeds.
            return existing.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    public static DocumentWindowRegistry? ClaimOrActivate(string path)
    {
        // created is false when another process already made this name, so the event is only
        // signalled and then disposed.
        var activation = new EventWaitHandle(false, EventResetMode.AutoReset, EventName(path), out var created);
        if (created)
        {
            return new DocumentWindowRegistry(path, activation);
        }
        activation.Set();
        activation.Dispose();
        return null;
    }

    public void Listen(Window window)
    {
        var stopping = _stopping.Token;
        _listener = Task.Run(() =>
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    // The 250 ms timeout makes the loop re-check cancellation regularly instead of
                    // blocking forever.
                    if (!_activationEvent.WaitOne(250))
                    {
                        continue;
                    }
                    window.Dispatcher.BeginInvoke(() =>
                    {
                        // Hidden windows are not shown again, so a signal that arrives while the
                        // window is closing is ignored.
                        if (!window.IsVisible)
                        {
                            return;
                        }
                        if (window.WindowState == WindowState.Minimized)
                        {
                            window.WindowState = WindowState.Normal;
                        }
                        window.Show();
                        window.Activate();
                        SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(window).Handle);
                    });
                }
                catch (ObjectDisposedException)
                {
                    // Dispose releases the event while the loop may still be waiting, and the
                    // resulting ObjectDisposedException ends the loop.
                    break;
                }
            }
        });
    }

    public void Dispose()
    {
        _stopping.Cancel();
        _activationEvent.Dispose();
        // The token source is disposed only after the listener task finishes, because the running
        // loop still checks its token.
        _ = _listener?.ContinueWith(_ =>
        {
            _stopping.Dispose();
        }, TaskScheduler.Default);
        if (_listener is null)
        {
            _stopping.Dispose();
        }
    }

}
