/*
 * Starts the app. A file named on the command line is claimed so that only one window edits it,
 * and if another process already owns it, that process is signalled and this one exits. A
 * dropped-text launch passes the flag, a temporary file path and a third argument, and it skips
 * the file claim.
 */
using System.IO;
using System.Linq;
using System.Windows;

namespace MDEditor;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Dropped mode needs at least three arguments, and with fewer the flag is not treated as
        // dropped mode.
        var dropped = e.Args.Length >= 3 && e.Args[0] == "--dropped-text";
        // The first argument that does not start with '-' and names an existing file is opened,
        // and any later ones are ignored.
        var path = dropped ? null : e.Args.FirstOrDefault(arg => !arg.StartsWith('-') && File.Exists(arg));
        DocumentWindowRegistry? claim = null;
        if (path != null)
        {
            claim = DocumentWindowRegistry.ClaimOrActivate(path);
            if (claim == null)
            {
                // A null claim means another window already owns this file and has been signalled
                // to come forward.
                Shutdown();
                return;
            }
        }
        var window = new MainWindow(claim);
        if (dropped)
        {
            try
            {
                window.QueueDroppedText(e.Args[2], File.ReadAllText(e.Args[1]));
                // The temporary file is deleted only after its text has been read and queued, so
                // on failure it stays on disk.
                File.Delete(e.Args[1]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Unable to open dropped file", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        MainWindow = window;
        window.Show();
    }
}
