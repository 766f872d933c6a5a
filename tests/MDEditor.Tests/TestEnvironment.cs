using System.Runtime.CompilerServices;
using Xunit;

namespace MDEditor.Tests;

/// <summary>
/// AppSettings keeps its file under LocalApplicationData, which .NET reads from XDG_DATA_HOME here:
/// every test run gets a folder of its own before any settings are touched.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "mdeditor-tests-" + Guid.NewGuid().ToString("N"));

    public static string SettingsFile => Path.Combine(DataHome, "MDEditor", "settings.json");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("MDEDITOR_UPDATE_SERVER", $"http://127.0.0.1:{TelemetryTests.Port}");
    }
}

/// <summary>Tests that read or write the one settings file run one at a time.</summary>
[CollectionDefinition("settings", DisableParallelization = true)]
public sealed class SettingsCollection;
