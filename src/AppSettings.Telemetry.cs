/*
 * Adds editor and telemetry values to the settings; loading assigns a missing client id once and
 * saves it.
 */
using System.IO;
using System.Text.Json;

namespace MDEditor;

public partial class AppSettings
{
    public bool RulerVisible { get; set; }
    public double SourceFontSize { get; set; } = 14.0;
    public List<TelemetryEvent> TelemetryOutbox { get; set; } = [];
    public int LaunchCount { get; set; }
    public string ClientId { get; set; } = "";

    public static AppSettings Load()
    {
        var settings = LoadRaw();
        if (string.IsNullOrEmpty(settings.ClientId))
        {
            // The "N" format yields 32 hex digits without hyphens.
            settings.ClientId = Guid.NewGuid().ToString("N");
            settings.Save();
        }
        return settings;
    }
}
