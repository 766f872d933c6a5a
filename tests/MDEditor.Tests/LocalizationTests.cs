/*
 * Checks LocalizationManager: Text maps a string between English and Chinese in either direction,
 * Normalize folds language tags to zh-CN or en, and WordCount builds a per-language count label.
 */
using Xunit;

namespace MDEditor.Tests;

public class LocalizationTests
{
    [Fact]
    public void TextTranslatesEitherWayAndKeepsUnknownKeys()
    {
        Assert.Equal("查找下一个", LocalizationManager.Text("Find Next", "zh-CN"));
        // Lookup works from either language: a Chinese key maps back to English, and text with no
        // entry comes back unchanged.
        Assert.Equal("Check for Updates", LocalizationManager.Text("检查更新", "en"));
        Assert.Equal("检查更新", LocalizationManager.Text("检查更新", "zh-CN"));
        Assert.Equal("No such text", LocalizationManager.Text("No such text", "zh-CN"));
    }

    [Theory]
    [InlineData("zh", "zh-CN")]
    [InlineData("zh-Hans", "zh-CN")]
    [InlineData("en-US", "en")]
    [InlineData("", "en")]
    public void NormalizeGivesZhCnOrEn(string lang, string expected) =>
        Assert.Equal(expected, LocalizationManager.Normalize(lang));

    [Theory]
    [InlineData("en")]
    [InlineData("zh-CN")]
    public void WordCountStartsWithTheNumber(string lang)
    {
        string label = LocalizationManager.WordCount(1234, lang);
        Assert.StartsWith("1234 ", label);
        Assert.NotEqual(LocalizationManager.WordCount(1234, lang == "en" ? "zh-CN" : "en"), label);
    }
}
