/*
 * Tests for TranslationService, which writes the client language into element_client.cfg inside
 * package/configs.pck and installs and removes translation packages over a game folder. Each test
 * gets a new class instance from xUnit, and with it a game folder of its own. The helpers build
 * that folder and move the cfg into and out of the pack through WinPckInterop, always in GB2312.
 * One test also runs GameUpdateService against UpdateServerSite, to check that a verified language
 * change is not taken for a damaged file.
 */
using System.Text;
using DraveLix.Wpf;
using Xunit;

namespace DraveLix.Tests;

public class TranslationServiceTests
{
    /// <summary>
    /// A non-ASCII section name and CRLF endings let the tests check that the rewrite changes only
    /// the language value and keeps every other byte.
    /// </summary>
    private const string Config = "[界面]\r\nlanguage = en-US\r\nwindow = 1280x720\r\n";
    private static readonly Encoding Gb2312 = GetGb2312();
    private readonly string _game = TestEnvironment.NewDirectory();
    private readonly TranslationService _translation = new();

    private static Encoding GetGb2312()
    {
        // Code page 936 (GB2312) is not built into .NET, so the code-pages provider must be
        // registered before GetEncoding asks for it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(936);
    }

    private string PackPath => Path.Combine(_game, "package", "configs.pck");

    /// <summary>A game folder with lang files and a configs.pck holding the given cfg.</summary>
    private void MakeGame(string config = Config, params string[] languages)
    {
        Directory.CreateDirectory(Path.Combine(_game, "lang"));
        foreach (var language in languages)
            File.WriteAllText(Path.Combine(_game, "lang", $"lang_{language}.data"), "data");
        // Each lang file holds "data", so it counts as non-empty for AvailableLanguages.
        WritePackConfig(config);
    }

    private void WritePackConfig(string config)
    {
        // A new work folder on each call keeps cfg copies from different calls apart.
        var work = TestEnvironment.NewDirectory();
        File.WriteAllText(Path.Combine(work, "element_client.cfg"), config, Gb2312);
        Directory.CreateDirectory(Path.GetDirectoryName(PackPath)!);
        // On the first call, from MakeGame, there is no configs.pck yet, so this call has to
        // create the pack as well.
        WinPckInterop.ReplaceElementConfig(Path.Combine(work, "element_client.cfg"), PackPath);
    }

    private string ReadPackConfig()
    {
        var work = TestEnvironment.NewDirectory();
        // The cfg is extracted into a new folder and read back in GB2312, the same encoding it was
        // written in.
        WinPckInterop.ExtractElementConfig(PackPath, work);
        return File.ReadAllText(Path.Combine(work, "element_client.cfg"), Gb2312);
    }

    [Fact]
    public void AvailableLanguagesListsNonEmptyWellFormedCodesInOrder()
    {
        // Expected result: "PT-br" and "pt" are dropped because they do not match the "xx-YY"
        // form, the empty es-ES file is dropped, and what is left comes back sorted as en-US,
        // pt-BR.
        MakeGame(Config, "pt-BR", "en-US", "PT-br", "pt");
        File.WriteAllText(Path.Combine(_game, "lang", "lang_es-ES.data"), "");
        Assert.Equal(["en-US", "pt-BR"], TranslationService.AvailableLanguages(_game));
    }

    [Fact]
    public async Task LanguageIsWrittenIntoConfigsPckAndReadBack()
    {
        MakeGame(Config, "pt-BR");

        await _translation.SetClientLanguageInPckAsync(_game, "pt-BR");

        Assert.Equal("pt-BR", _translation.GetInstalledLanguage(_game));
        // The whole cfg must come back equal to the input with only "en-US" changed.
        Assert.Equal(Config.Replace("en-US", "pt-BR"), ReadPackConfig());
        // The override counts as verified only while the pack still holds the language that was
        // set; writing en-US back below ends that.
        Assert.True(TranslationService.HasVerifiedLanguageOverride(_game));
        WritePackConfig(Config);
        Assert.False(TranslationService.HasVerifiedLanguageOverride(_game));
    }

    [Fact]
    public async Task LanguageLineWithoutSpacesIsRewrittenAndVerified()
    {
        // A line without spaces around '=' and with a plain LF ending must be found and rewritten
        // in the same format.
        MakeGame("language=en-US\n", "pt-BR");

        await _translation.SetClientLanguageInPckAsync(_game, "pt-BR");

        Assert.Equal("language=pt-BR\n", ReadPackConfig());
    }

    [Fact]
    public async Task LanguageWithoutItsLangFileFailsBeforeConfigsPckIsTouched()
    {
        MakeGame(Config, "pt-BR");
        var before = File.ReadAllBytes(PackPath);

        // fr-FR has no lang file, so the call must fail before it backs up or writes the pack.
        await Assert.ThrowsAsync<FileNotFoundException>(() => _translation.SetClientLanguageInPckAsync(_game, "fr-FR"));

        Assert.Equal(before, File.ReadAllBytes(PackPath));
        // The name of the backup shows where a language change would keep its copy of configs.pck.
        Assert.False(File.Exists(PackPath + ".before-language-change.bak"));
    }

    [Fact]
    public async Task ConfigWithoutALanguageLineFailsAndConfigsPckIsRestored()
    {
        MakeGame("[界面]\r\nwindow = 1280x720\r\n", "pt-BR");
        var before = File.ReadAllBytes(PackPath);

        // The pack may be modified before the missing line is found, but it must be restored byte
        // for byte.
        await Assert.ThrowsAsync<InvalidDataException>(() => _translation.SetClientLanguageInPckAsync(_game, "pt-BR"));

        Assert.Equal(before, File.ReadAllBytes(PackPath));
    }

    [Fact]
    public async Task UpdateLeavesAVerifiedLanguageOverrideAloneUntilItNoLongerMatches()
    {
        var site = new UpdateServerSite();
        MakeGame(Config, "pt-BR");
        // The server copy is the en-US pack, so once pt-BR is written the local hash no longer
        // matches the manifest.
        var manifest = UpdateServerSite.Manifest(site.Publish("package/configs.pck", File.ReadAllBytes(PackPath)));
        var service = site.Service(supportsLanguages: true);
        await service.DownloadAndApplyAsync(_game, site.DataDirectory, manifest, manifest.Files);
        await _translation.SetClientLanguageInPckAsync(_game, "pt-BR");
        var local = GameUpdateService.LoadLocalManifest(site.DataDirectory);

        // Neither the quick check nor the full verification may ask to download the pack again
        // while its language is a verified override.
        Assert.Empty(await service.GetRequiredFilesVerifiedAsync(manifest, local, _game));
        Assert.Empty(await service.VerifyFilesAsync(_game, site.DataDirectory, manifest));

        // th-TH has no lang file, so the override is no longer verified and the pack is one file
        // to fetch again.
        WritePackConfig(Config.Replace("en-US", "th-TH"));
        Assert.Single(await service.GetRequiredFilesVerifiedAsync(manifest, local, _game));
        Assert.Single(await service.VerifyFilesAsync(_game, site.DataDirectory, manifest));
    }

    [Fact]
    public async Task TranslationPackageInstallsWithBackupsAndRemovesCleanly()
    {
        var original = Path.Combine(_game, "data", "text.txt");
        var added = Path.Combine(_game, "data", "new.txt");
        Directory.CreateDirectory(Path.Combine(_translation.PackageDirectory(_game, "pt-BR"), "data"));
        Directory.CreateDirectory(Path.GetDirectoryName(original)!);
        File.WriteAllText(original, "original");
        File.WriteAllText(Path.Combine(_translation.PackageDirectory(_game, "pt-BR"), "data", "text.txt"), "traduzido");
        File.WriteAllText(Path.Combine(_translation.PackageDirectory(_game, "pt-BR"), "data", "new.txt"), "novo");

        // "PT" selects the pt-BR package; the count of 2 covers one replaced file and one added
        // file.
        Assert.Equal(2, await _translation.InstallAsync(_game, "PT"));
        Assert.Equal("traduzido", File.ReadAllText(original));
        Assert.True(File.Exists(added));
        Assert.True(_translation.IsInstalled(_game));

        // Removal also counts 2: text.txt is restored from its backup and new.txt, which had no
        // original, is deleted.
        Assert.Equal(2, await _translation.RemoveAsync(_game));
        Assert.Equal("original", File.ReadAllText(original));
        Assert.False(File.Exists(added));
        Assert.False(_translation.IsInstalled(_game));
        // "DE" must be refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _translation.InstallAsync(_game, "DE"));
    }

    /// <summary>A file of a translation package; returns where it lands in the game folder.</summary>
    private string Package(string language, string path, string text)
    {
        var file = Path.Combine(_translation.PackageDirectory(_game, language), path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        // The parent folder in the game is created so the tests can place originals there.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_game, path))!);
        return Path.Combine(_game, path);
    }

    [Fact]
    public async Task InstallingOverAnotherTranslationKeepsTheOriginalsForRemoval()
    {
        var original = Package("pt-BR", "data/text.txt", "traduzido");
        Package("es-ES", "data/text.txt", "traducido");
        File.WriteAllText(original, "original");

        await _translation.InstallAsync(_game, "PT");
        // The second install must not back up the pt-BR text as the original, so the first backup
        // survives for removal.
        await _translation.InstallAsync(_game, "ES");
        Assert.Equal("traducido", File.ReadAllText(original));

        await _translation.RemoveAsync(_game);
        Assert.Equal("original", File.ReadAllText(original));
    }

    [Fact]
    public async Task InstallThatFailsPartwayCanStillBeRemoved()
    {
        // Files are listed before subfolders, so text.txt is overwritten before the copy onto the
        // folder that stands where data/blocked.txt belongs fails.
        var original = Package("pt-BR", "text.txt", "traduzido");
        Directory.CreateDirectory(Package("pt-BR", "data/blocked.txt", "traduzido"));
        File.WriteAllText(original, "original");

        // Install throws when copying onto the folder, but text.txt has already been overwritten.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _translation.InstallAsync(_game, "PT"));
        Assert.Equal("traduzido", File.ReadAllText(original));

        // Removal must still restore from the backups made before the failure.
        await _translation.RemoveAsync(_game);
        Assert.Equal("original", File.ReadAllText(original));
    }
}
