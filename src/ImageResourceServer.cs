using System.IO;
using Microsoft.Web.WebView2.Core;

namespace MDEditor;

/// <summary>
/// Serves the document's local images to the page under https://mdimg/, relative to the folder
/// the delegate gives at request time.
/// </summary>
public static class ImageResourceServer
{
    const string Prefix = "https://mdimg/";

    public static void Attach(CoreWebView2 core, Func<string?> folder)
    {
        core.AddWebResourceRequestedFilter(Prefix + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            if (!e.Request.Uri.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return;
            string? path = ResolvePath(folder(), e.Request.Uri);
            byte[]? bytes = null;
            if (path != null)
            {
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            e.Response = bytes == null
                ? core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                : core.Environment.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK",
                    "Content-Type: " + ContentType(path!));
        };
    }

    /// <summary>
    /// The file that an https://mdimg/ address names inside <paramref name="folder"/> (URL-decoded),
    /// or null when there is no folder or the path leads out of it.
    /// </summary>
    internal static string? ResolvePath(string? folder, string uri)
    {
        if (string.IsNullOrEmpty(folder)) return null;
        string root = Path.GetFullPath(folder);
        if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
        string relative = Uri.UnescapeDataString(new Uri(uri).AbsolutePath.TrimStart('/'));
        string full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root, StringComparison.Ordinal) && full.Length > root.Length ? full : null;
    }

    static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".bmp" => "image/bmp",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream"
    };
}
