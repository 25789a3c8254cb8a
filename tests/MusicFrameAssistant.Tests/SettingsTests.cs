/*
 * Checks that AppSettingsService saves into a folder that does not exist yet and loads the same
 * values back, and that a corrupt file loads as defaults. It also checks that Validate refuses
 * each combination the frame does not offer.
 */
using MusicFrameAssistant.Models;
using MusicFrameAssistant.Services;

namespace MusicFrameAssistant.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackAndABrokenFileLoadsAsDefaults()
    {
        using var folder = new TestFolder();
        // The settings subfolder does not exist yet, so Save has to create it.
        var path = folder.PathOf("settings/settings.json");

        new AppSettingsService(path).Save(new AppSettings { DefaultEdition = "listening", DefaultGridCount = 1, TutorialUrl = "http://help.test/frame" });
        var loaded = new AppSettingsService(path).Load();
        Assert.Equal(("listening", 1, "http://help.test/frame"), (loaded.DefaultEdition, loaded.DefaultGridCount, loaded.TutorialUrl));

        File.WriteAllText(path, "{ broken");
        var fallback = new AppSettingsService(path).Load();
        // The defaults are classic with 16 grids and AppSettings.DefaultTutorialUrl.
        Assert.Equal(("classic", 16, AppSettings.DefaultTutorialUrl), (fallback.DefaultEdition, fallback.DefaultGridCount, fallback.TutorialUrl));
    }

    /// <summary>
    /// The cases are a non-http scheme, a relative URL, grid 1 with classic, and an unknown
    /// edition; each one breaks exactly one rule.
    /// </summary>
    [Theory]
    [InlineData("classic", 16, "ftp://help.test/frame")]
    [InlineData("classic", 16, "help/frame.html")]
    [InlineData("classic", 1, "")]
    [InlineData("standard", 16, "")]
    public void ValidateRefusesWhatTheFrameDoesNotOffer(string edition, int gridCount, string url)
    {
        var settings = new AppSettings { DefaultEdition = edition, DefaultGridCount = gridCount, TutorialUrl = url };

        Assert.Throws<InvalidDataException>(() => AppSettingsService.Validate(settings));
    }
}
