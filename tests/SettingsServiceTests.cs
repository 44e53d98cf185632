/*
 * Checks that SettingsService falls back to defaults when there is no settings.json, and that
 * saved values, including an empty URL, are read back. The file beside the test binaries is
 * deleted before and after each test.
 */
using System;
using System.IO;
using Ui.Settings;
using Xunit;

public class SettingsServiceTests : IDisposable
{
    private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "settings.json");

    /// <summary>
    /// File.Delete does nothing when the file is absent, so no existence check is needed.
    /// </summary>
    public SettingsServiceTests() => File.Delete(SettingsFile);

    public void Dispose() => File.Delete(SettingsFile);

    [Fact]
    public void WithoutAFile_GivesTheDefaults()
    {
        var settings = SettingsService.GetSettings();

        Assert.True(settings.AutoOpenWeb);
        Assert.False(settings.OpenWebInLauncher);
        Assert.Equal("http://localhost:5000/", settings.WebUrl);
    }

    [Fact]
    public void SavedSettings_AreReadBack()
    {
        SettingsService.SaveSettings(new AppSettings { AutoOpenWeb = false, OpenWebInLauncher = true, WebUrl = "" });

        var settings = SettingsService.GetSettings();

        Assert.False(settings.AutoOpenWeb);
        Assert.True(settings.OpenWebInLauncher);
        Assert.Equal("", settings.WebUrl);
    }
}
