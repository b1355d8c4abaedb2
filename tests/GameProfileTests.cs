using DraveLix.Wpf;
using Xunit;

namespace DraveLix.Tests;

public class GameProfileTests
{
    private static GameProfile Configured() => new()
    {
        Id = "game",
        Name = "Game",
        DataDirectory = "Game",
        ManifestUrl = "https://localhost/manifest.json",
        ContentRootUrl = "https://localhost/client/",
        LauncherRootUrl = "https://localhost/"
    };

    /// <summary>
    /// Each entry breaks exactly one rule of the configured profile.
    /// </summary>
    public static TheoryData<Action<GameProfile>> Rejections => new()
    {
        profile => profile.Id = " ",
        profile => profile.Name = "",
        profile => profile.DataDirectory = "",
        profile => profile.DataDirectory = "..",
        profile => profile.DataDirectory = "a/b",
        profile => profile.DataDirectory = "a\\b",
        profile => profile.ManifestUrl = "manifest.json",
        profile => profile.ContentRootUrl = "",
        profile => profile.LauncherRootUrl = "launcher"
    };

    [Theory]
    [MemberData(nameof(Rejections))]
    public void ValidateRejectsProfilesThatCannotBeUsed(Action<GameProfile> change)
    {
        var profile = Configured();
        // The unchanged profile must pass first, so each throw comes from the one change.
        profile.Validate();
        change(profile);
        Assert.Throws<InvalidDataException>(profile.Validate);
    }

    [Fact]
    public void UnconfiguredProfileWithEmptyUrlsPasses()
        => new GameProfile { Id = "aura", Name = "Aura", DataDirectory = "Aura Kingdom", IsConfigured = false }.Validate();

    [Fact]
    public void ResolveMethodsPlaceTheFolders()
    {
        var profile = Configured();
        Assert.Equal(Path.Combine("/root", "Game"), profile.ResolveDataDirectory("/root"));
        Assert.Equal(GameCatalog.GetDefaultInstallDirectory(profile), profile.ResolveInstallDirectory("/launcher"));
        // With no InstallDirectory, the default lies under the Games folder of the test home.
        Assert.StartsWith(Path.Combine(TestEnvironment.Home, "Games"), profile.ResolveInstallDirectory("/launcher"));
        profile.InstallDirectory = Path.Combine("games", "..", "client");
        // "games/../client" collapses to "client" under the launcher folder.
        Assert.Equal(Path.Combine("/launcher", "client"), profile.ResolveInstallDirectory("/launcher"));
    }

    [Fact]
    public void InstallDirectoryInsideTheLauncherIsUnsafeButASiblingIsNot()
    {
        var launcher = Path.Combine(TestEnvironment.NewDirectory(), "launcher");
        Assert.True(GameCatalog.IsUnsafeInstallDirectory(Path.Combine(launcher, "game"), launcher));
        // "launcher-games" begins with the launcher's path, yet it is a sibling, not a folder
        // inside it.
        Assert.False(GameCatalog.IsUnsafeInstallDirectory(launcher + "-games", launcher));
    }
}
