using System.IO;
using System.Text.Json;

namespace MDEditor;

/// <summary>
/// Settings persisted as one JSON file under local app data; property defaults apply to any field
/// missing from that file.
/// </summary>
public class AppSettings
{
    public bool Dark { get; set; }
    public bool OutlineVisible { get; set; }
    public bool RulerVisible { get; set; }
    public string PageTheme { get; set; } = "";
    public double OutlineWidth { get; set; } = 286;
    public double WindowWidth { get; set; } = 1100;
    public double WindowHeight { get; set; } = 800;
    /// <summary>
    /// NaN means no saved position, so the window keeps its default placement.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double SourceFontSize { get; set; } = 14.0;
    public double BodyFontSize { get; set; } = 15.0;
    public double PageWidth { get; set; } = 680;
    public double ZoomFactor { get; set; } = 1.0;
    public string Language { get; set; } = "en";
    public List<TelemetryEvent> TelemetryOutbox { get; set; } = [];
    public int LaunchCount { get; set; }
    public List<string> RecentFiles { get; set; } = [];
    public string ClientId { get; set; } = "";
    public string LastUpdateCheckDate { get; set; } = "";
    public string IgnoredUpdateVersion { get; set; } = "";

    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MDEditor", "settings.json");

    /// <summary>
    /// Guarantees a non-empty ClientId, generating and saving one only on first load or when the
    /// stored file lacks it.
    /// </summary>
    public static AppSettings Load()
    {
        var settings = LoadRaw();
        if (string.IsNullOrEmpty(settings.ClientId))
        {
            settings.ClientId = Guid.NewGuid().ToString("N");
            settings.Save();
        }
        return settings;
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, yields fresh defaults instead of an
    /// exception.
    /// </summary>
    private static AppSettings LoadRaw()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                return JsonSerializer.Deserialize<AppSettings>(json) is { } s ? s : new();
            }
        }
        catch { }
        return new();
    }

    /// <summary>
    /// Write failures are swallowed, so a failed save silently leaves the previous file in place.
    /// </summary>
    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath)!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this));
        }
        catch { }
    }

    /// <summary>
    /// Moves an existing entry to the front rather than duplicating it, then trims the list to the
    /// ten most recent.
    /// </summary>
    public void AddRecentFile(string path)
    {
        RecentFiles.Remove(path);
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > 10) RecentFiles.RemoveRange(10, RecentFiles.Count - 10);
    }
}
