/*
 * Tests AppSettings on two points: the recent-file list keeps the newest path first and holds at
 * most ten, and loading from a missing, malformed or JSON-null settings file gives defaults plus a
 * client id that is saved, so a second load returns the same id. Both tests share the file at
 * TestEnvironment.SettingsFile and sit in the "settings" collection, so xUnit runs them one after
 * another.
 */
using Xunit;

namespace MDEditor.Tests;

[Collection("settings")]
public class AppSettingsTests
{
    [Fact]
    public void AddRecentFileMovesAPathToTheFrontAndKeepsTen()
    {
        var settings = new AppSettings();
        // Adding f0 through f10 makes eleven paths, so f0 is dropped to keep ten. Re-adding f5
        // then moves it to the front instead of adding it a second time.
        for (var i = 0; i <= 10; i++) settings.AddRecentFile($"f{i}.md");
        settings.AddRecentFile("f5.md");

        Assert.Equal(
            new[] { "f5.md", "f10.md", "f9.md", "f8.md", "f7.md", "f6.md", "f4.md", "f3.md", "f2.md", "f1.md" },
            settings.RecentFiles);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void LoadWithoutAUsableFileGivesDefaultsAndSavesANewClientId(string? content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TestEnvironment.SettingsFile)!);
        File.Delete(TestEnvironment.SettingsFile);
        if (content is not null) File.WriteAllText(TestEnvironment.SettingsFile, content);

        var settings = AppSettings.Load();

        Assert.Equal(1100, settings.WindowWidth);
        Assert.Equal("en", settings.Language);
        Assert.Empty(settings.RecentFiles);
        Assert.NotEmpty(settings.ClientId);
        // A second Load only returns the same id if the first Load wrote it to the file.
        Assert.Equal(settings.ClientId, AppSettings.Load().ClientId);
    }
}
