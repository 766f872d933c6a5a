/*
 * Holds the user's editor preferences as public properties that serialize to one JSON file.
 * LoadRaw reads that file back and Save writes the whole object. Both swallow any I/O or parse
 * failure: a missing, unreadable or malformed file yields a default instance, and a failed write
 * is silently dropped. AddRecentFile keeps the recent-files list ordered most recent first.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MDEditor;

/// <summary>
/// Per-user settings live in one JSON file under local app data. Properties missing from the file
/// keep the defaults below. The unsaved window position is NaN, which JSON numbers can't hold
/// unless named literals are allowed.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public partial class AppSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MDEditor", "settings.json");

    public bool Dark { get; set; }
    public string PageTheme { get; set; } = "";
    public bool OutlineVisible { get; set; }
    public double OutlineWidth { get; set; } = 286;
    public double WindowWidth { get; set; } = 1100;
    public double WindowHeight { get; set; } = 800;
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double BodyFontSize { get; set; } = 15;
    public double PageWidth { get; set; } = 680;
    public bool SourceWordWrap { get; set; } = true;
    public double ZoomFactor { get; set; } = 1.0;
    public string Language { get; set; } = "en";
    public List<string> RecentFiles { get; set; } = new();
    public string LastUpdateCheckDate { get; set; } = "";
    public string IgnoredUpdateVersion { get; set; } = "";

    private static AppSettings LoadRaw()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // A JSON literal null deserializes to null, so the fallback keeps the result
                // non-null.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // SettingsPath always has a folder part, so the null-forgiving operator holds.
            // CreateDirectory does nothing if the folder already exists.
            var dir = Path.GetDirectoryName(SettingsPath)!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this));
        }
        catch { }
    }

    public void AddRecentFile(string path)
    {
        // Re-adding a path moves it to the front instead of duplicating it. The list is then cut
        // to ten entries, so an eleventh distinct path drops the oldest one.
        RecentFiles.Remove(path);
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > 10) RecentFiles.RemoveRange(10, RecentFiles.Count - 10);
    }
}
