using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace MDEditor;

/// <summary>
/// Multi-DPI icons: pick the largest ICO frame for window/taskbar.
/// </summary>
internal static class AppIconLoader
{
    public static BitmapFrame Load()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        var decoder = new IconBitmapDecoder(new Uri(iconPath), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Frames are ranked by pixel width, so the sharpest frame is used; an icon with no frames
        // makes First throw.
        return decoder.Frames.OrderByDescending(frame => frame.PixelWidth).First();
    }
}
