/*
 * Runs Telemetry.ReportEvent against UpdateServerStub on a fixed loopback port. Each test checks
 * that events reach the server in order and leave the outbox, both in AppSettings and in the saved
 * settings file. Events reported while nothing listens stay queued and saved. The next successful
 * report then sends the whole queue, oldest first. The settings collection keeps these tests from
 * running alongside other tests that share the settings file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using UpdateServer;
using Xunit;

namespace MDEditor.Tests;

/// <summary>Telemetry against the stand-in server, started in-process on the port MDEDITOR_UPDATE_SERVER names.</summary>
[Collection("settings")]
public class TelemetryTests
{
    /// <summary>A loopback port free when the run starts; the module initializer points the program at it.</summary>
    internal static readonly int Port = FreePort();

    [Fact]
    public async Task ReportedEventIsPostedAndLeavesTheOutbox()
    {
        var server = new UpdateServerStub("1.0.0", "");
        server.Start(Port);
        try
        {
            var settings = new AppSettings { ClientId = "client-1" };
            Telemetry.ReportEvent(settings, "command_bold");
            // The post, and the save that empties the saved outbox, finish on their own schedule,
            // so the test waits for both.
            await WaitUntil(() => server.Reports.Count == 1 && SavedOutboxCount() == 0);

            using var report = JsonDocument.Parse(server.Reports.Single());
            Assert.Equal("client-1", report.RootElement.GetProperty("clientId").GetString());
            Assert.Equal("command_bold", report.RootElement.GetProperty("event").GetString());
            Assert.Empty(settings.TelemetryOutbox);
            Assert.Equal(0, SavedOutboxCount());
        }
        finally { server.Stop(); }
    }

    [Fact]
    public async Task EventsStayQueuedWhileTheServerIsUnreachableThenGoOldestFirst()
    {
        var settings = new AppSettings { ClientId = "client-2" };
        Telemetry.ReportEvent(settings, "first");
        Telemetry.ReportEvent(settings, "second");
        // A request of our own fails as Telemetry's did, which started earlier; its flush is then over.
        using (var probe = new HttpClient())
            await Assert.ThrowsAsync<HttpRequestException>(() => probe.GetAsync($"http://127.0.0.1:{Port}/"));
        // Gives the save that follows the failed flush time to finish before the file is read.
        await Task.Delay(200);
        Assert.Equal(new[] { "first", "second" }, settings.TelemetryOutbox.Select(e => e.Event));
        Assert.Equal(2, SavedOutboxCount());

        var server = new UpdateServerStub("1.0.0", "");
        server.Start(Port);
        try
        {
            Telemetry.ReportEvent(settings, "third");
            // The third report flushes the two queued events with it, so three reports arrive.
            await WaitUntil(() => server.Reports.Count == 3 && SavedOutboxCount() == 0);

            Assert.Equal(new[] { "first", "second", "third" },
                server.Reports.Select(r => JsonDocument.Parse(r).RootElement.GetProperty("event").GetString()));
            Assert.Empty(settings.TelemetryOutbox);
        }
        finally { server.Stop(); }
    }

    private static async Task WaitUntil(Func<bool> done)
    {
        // Polls every 100 ms for about ten seconds and returns either way; a timeout shows up as a
        // failing assertion after the wait.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
    }

    /// <summary>The outbox as saved, or -1 while the file is being written.</summary>
    private static int SavedOutboxCount()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(TestEnvironment.SettingsFile))?.TelemetryOutbox.Count ?? -1; }
        catch (Exception e) when (e is IOException or JsonException) { return -1; }
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and released so the server
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
