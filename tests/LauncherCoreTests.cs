/*
 * Tests for four launcher pieces: settings kept in settings.json, the language and text lookup,
 * the error log and the single-instance guard. Both settings tests use the same settings.json
 * under GameCatalog.StorageRoot, which the test module moves into a temporary HOME before anything
 * reads it. The single-instance test runs the whole handshake in one process: it claims the
 * primary role, checks that a second instance is refused, then listens and activates the primary.
 */
using System.Text.Json;
using DraveLix.Wpf;
using Xunit;

namespace DraveLix.Tests;

public class LauncherSettingsTests
{
    /// <summary>
    /// StorageRoot is read on each access, so both tests write to and read from the one file.
    /// </summary>
    private static string SettingsPath => Path.Combine(GameCatalog.StorageRoot, "settings.json");

    [Fact]
    public void MissingAndMalformedFilesGiveDefaults()
    {
        // With the file gone, Load takes its missing-file path, and that default has sounds on.
        File.Delete(SettingsPath);
        Assert.True(LauncherSettings.Load().SoundsEnabled);
        // A file that is not valid JSON is expected to give the same defaults rather than throw.
        File.WriteAllText(SettingsPath, "{ not json");
        var settings = LauncherSettings.Load();
        Assert.True(settings.DiscordPresenceEnabled);
        Assert.False(settings.FirstRunCompleted);
    }

    [Fact]
    public void SavedSettingsLoadBackAndTheInstallerLanguageKeepsTheRest()
    {
        // Save writes all four values; SetLauncherLanguage below must replace only the language
        // and keep the other three.
        new LauncherSettings { FirstRunCompleted = true, SoundsEnabled = false, DownloadLimitKbps = 512, LauncherLanguage = "en-US" }.Save();
        // The short code "fr" is stored in its full form "fr-FR", as Normalize gives it.
        LauncherSettings.SetLauncherLanguage("fr");
        var settings = LauncherSettings.Load();
        Assert.Equal("fr-FR", settings.LauncherLanguage);
        Assert.True(settings.FirstRunCompleted);
        Assert.False(settings.SoundsEnabled);
        Assert.Equal(512, settings.DownloadLimitKbps);
        // Neither save may leave a ".part" file beside settings.json.
        Assert.False(File.Exists(SettingsPath + ".part"));
    }
}

public class LauncherLocalizationTests
{
    /// <summary>
    /// Traces: "EN-us" matches en-US with case ignored; "fr-CA" has no exact match, so its neutral
    /// "fr" gives fr-FR; "de-DE" and null match nothing and fall back to pt-BR.
    /// </summary>
    [Theory]
    [InlineData("EN-us", "en-US")]
    [InlineData("fr-CA", "fr-FR")]
    [InlineData("de-DE", "pt-BR")]
    [InlineData(null, "pt-BR")]
    public void NormalizeMatchesExactThenNeutralThenFallsBack(string? code, string expected)
        => Assert.Equal(expected, LauncherLocalizationService.Normalize(code));

    [Fact]
    public void IndexerReadsTheCurrentColumnAndReturnsUnknownKeys()
    {
        var localization = new LauncherLocalizationService();
        Assert.Equal("Sons", localization["Settings.Sounds"]);
        // A key with no entry comes back unchanged as its own text, not as an empty string.
        Assert.Equal("Missing.Key", localization["Missing.Key"]);
    }
}

public class LauncherLogTests
{
    [Fact]
    public void ErrorAppendsAnEntryToFilePath()
    {
        // A unique marker lets the check find this run's entry in a log file that may already hold
        // others.
        var marker = Guid.NewGuid().ToString("N");
        // Error returns true once the entry has been written.
        Assert.True(LauncherLog.Error("Operação de teste", new InvalidOperationException(marker)));
        var text = File.ReadAllText(LauncherLog.FilePath);
        Assert.Contains("ERRO | Operação de teste", text);
        Assert.Contains(marker, text);
    }
}

public class SingleInstanceServiceTests
{
    [Fact]
    public void SecondInstanceIsNotPrimaryAndActivatesThePrimary()
    {
        using var activated = new ManualResetEventSlim();
        using var primary = new SingleInstanceService();
        Assert.True(primary.IsPrimary);
        // While the first instance is alive, a second one in the same process must not become
        // primary.
        using (var second = new SingleInstanceService())
            Assert.False(second.IsPrimary);
        primary.StartListening(activated.Set);
        // The listener starts on the thread pool, which a busy test run may not reach within the
        // 1.5 s that one activation waits, so a second launch is tried again.
        for (var attempt = 0; attempt < 5 && !activated.IsSet; attempt++)
        {
            // ActivatePrimary is static, so it reaches the primary without owning an instance.
            SingleInstanceService.ActivatePrimary();
            activated.Wait(TimeSpan.FromSeconds(2));
        }
        Assert.True(activated.IsSet);
    }
}
