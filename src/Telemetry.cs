/*
 * Queues usage events in the settings' outbox and posts them one at a time as JSON. Recording
 * appends under QueueLock, saves, then starts a background flush. The flush sends the oldest item,
 * and only after a success response removes it and saves again, so unsent events survive restarts.
 * A failed send ends the flush with the item kept. Closing the window sets a shutdown flag that
 * halts flushing and queues a final session-end event without sending it.
 */
using System.Net.Http;
using System.Text.Json;

namespace MDEditor;

public sealed class TelemetryEvent
{
    public string ReportId { get; set; } = Guid.NewGuid().ToString("N");
    public string OccurredAtUtc { get; set; } = DateTimeOffset.UtcNow.ToString("O");
    public string AppVersion { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string Culture { get; set; } = "";
    public int LaunchCount { get; set; }
    public string Event { get; set; } = "";
    public int? SessionSeconds { get; set; }
}

public static class Telemetry
{
    /// <summary>
    /// The environment variable replaces only the server root; the report path is always appended.
    /// </summary>
    private static readonly string ReportUrl =
        (Environment.GetEnvironmentVariable("MDEDITOR_UPDATE_SERVER") ?? "https://updates.example") + "/software/MD-Editor/report";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// A count of one lets a single flush run at a time; later callers skip instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim FlushLock = new(1, 1);
    private static readonly object QueueLock = new();
    /// <summary>
    /// volatile so the flag set in FinishSessionAfterWindowClosed is seen by a flush running on
    /// another thread.
    /// </summary>
    private static volatile bool _shuttingDown;

    public static void ReportLaunch(AppSettings settings)
    {
        // Incremented before recording so the launch event carries the new count, e.g. the third
        // start reports 3.
        settings.LaunchCount++;
        Record(settings, "launch");
    }

    public static void ReportEvent(AppSettings settings, string eventName, int? sessionSeconds = null)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return;
        Record(settings, eventName, sessionSeconds);
    }

    public static void FinishSessionAfterWindowClosed(AppSettings settings, int sessionSeconds)
    {
        // Set before taking the lock so a running flush stops at its next check instead of
        // removing items and saving after this final save.
        _shuttingDown = true;
        lock (QueueLock)
        {
            settings.TelemetryOutbox ??= [];
            settings.TelemetryOutbox.Add(new TelemetryEvent
            {
                AppVersion = UpdateChecker.CurrentVersionString(),
                OsVersion = Environment.OSVersion.VersionString,
                Culture = System.Globalization.CultureInfo.CurrentCulture.Name,
                LaunchCount = settings.LaunchCount,
                Event = "session_end",
                SessionSeconds = sessionSeconds
            });
            settings.Save();
        }
    }

    private static void Record(AppSettings settings, string eventName, int? sessionSeconds = null)
    {
        lock (QueueLock)
        {
            settings.TelemetryOutbox ??= [];
            settings.TelemetryOutbox.Add(new TelemetryEvent
            {
                AppVersion = UpdateChecker.CurrentVersionString(),
                OsVersion = Environment.OSVersion.VersionString,
                Culture = System.Globalization.CultureInfo.CurrentCulture.Name,
                LaunchCount = settings.LaunchCount,
                Event = eventName,
                SessionSeconds = sessionSeconds
            });
            settings.Save();
        }
        // Not awaited: the caller returns at once and the flush runs on its own.
        _ = FlushAsync(settings);
    }

    private static async Task FlushAsync(AppSettings settings)
    {
        if (_shuttingDown) return;
        // A zero wait returns false at once when another flush holds the semaphore, so this call
        // just ends.
        if (!await FlushLock.WaitAsync(0)) return;
        try
        {
            while (true)
            {
                if (_shuttingDown) return;
                TelemetryEvent? item;
                // Peeks at the head without removing it, so a failed send leaves it queued for a
                // later flush.
                lock (QueueLock) item = settings.TelemetryOutbox?.FirstOrDefault();
                if (item is null) return;

                try
                {
                    var payload = new
                    {
                        reportId = item.ReportId,
                        occurredAt = item.OccurredAtUtc,
                        clientId = settings.ClientId,
                        appVersion = item.AppVersion,
                        osVersion = item.OsVersion,
                        culture = item.Culture,
                        launchCount = item.LaunchCount,
                        @event = item.Event,
                        sessionSeconds = item.SessionSeconds
                    };
                    using var body = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
                    using var response = await Http.PostAsync(ReportUrl, body);
                    if (!response.IsSuccessStatusCode) return;
                }
                catch
                {
                    return;
                }

                lock (QueueLock)
                {
                    if (_shuttingDown) return;
                    // Removes by ReportId rather than position, since Record may have appended
                    // items meanwhile.
                    settings.TelemetryOutbox?.RemoveAll(e => e.ReportId == item.ReportId);
                    settings.Save();
                }
            }
        }
        finally
        {
            FlushLock.Release();
        }
    }
}
