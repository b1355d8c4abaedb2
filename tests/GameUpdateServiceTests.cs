using System.Diagnostics;
using System.Security.Cryptography;
using DraveLix.Wpf;
using Xunit;

namespace DraveLix.Tests;

public class GameUpdateServiceTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own server folder.
    /// </summary>
    private readonly UpdateServerSite _site = new();

    private (GameManifest Manifest, ManifestFile First, byte[] FirstBytes) PublishTwoFiles()
    {
        // 3000 and 2000 bytes, so a full install of both totals 5000.
        var bytes = UpdateServerSite.RandomBytes(3000);
        var first = _site.Publish("bin/game.exe", bytes);
        var manifest = UpdateServerSite.Manifest(first, _site.Publish("data/b.dat", UpdateServerSite.RandomBytes(2000)));
        _site.PublishManifest(manifest);
        return (manifest, first, bytes);
    }

    [Fact]
    public async Task RemoteManifestDropsEmptyEntriesAndRebuildsCounts()
    {
        // The empty file is dropped, leaving a count of 1 and a size of 3.
        var manifest = UpdateServerSite.Manifest(_site.Publish("a.bin", [1, 2, 3]), _site.Publish("empty.txt", []));
        _site.PublishManifest(manifest);
        var remote = await _site.Service().GetRemoteManifestAsync();
        Assert.Equal("a.bin", Assert.Single(remote.Files).Path);
        Assert.Equal(1, remote.FileCount);
        Assert.Equal(3, remote.TotalSize);
    }

    /// <summary>
    /// Each change breaks one rule: a count that disagrees with the list, a hash that is not hex,
    /// two paths differing only in case, a path leaving the install folder, a file URL moved
    /// elsewhere on the server, and a launcher release with only a version and URL.
    /// </summary>
    public static TheoryData<Action<GameManifest, string>> InvalidManifests => new()
    {
        (manifest, _) => manifest.FileCount++,
        (manifest, _) => manifest.Files[1].Sha256 = "not-a-hash",
        (manifest, _) => manifest.Files[1].Path = manifest.Files[0].Path.ToUpperInvariant(),
        (manifest, _) => manifest.Files[1].Path = "../outside.bin",
        (manifest, url) => manifest.Files[1].Url = url + "other/b.dat",
        (manifest, url) => manifest.Launcher = new LauncherRelease { Version = "2.0.0", Url = url + "launcher/DraveLix.exe" }
    };

    [Theory]
    [MemberData(nameof(InvalidManifests))]
    public async Task RemoteManifestRejectsInvalidData(Action<GameManifest, string> corrupt)
    {
        var (manifest, _, _) = PublishTwoFiles();
        // The site URL lets a change build absolute URLs; the manifest is published again so the
        // service reads the changed one.
        corrupt(manifest, _site.Url);
        _site.PublishManifest(manifest);
        await Assert.ThrowsAsync<InvalidDataException>(() => _site.Service().GetRemoteManifestAsync());
    }

    [Fact]
    public async Task VerifiedFilesComeFromTheCacheUntilTheirWriteTimeChangesOrTheCacheIsCleared()
    {
        var (manifest, first, bytes) = PublishTwoFiles();
        var service = _site.Service();
        var local = GameUpdateService.LoadLocalManifest(_site.DataDirectory);
        Task<IReadOnlyList<ManifestFile>> Required() => service.GetRequiredFilesVerifiedAsync(manifest, local, _site.InstallDirectory);
        // Nothing is installed yet, so both files are required.
        Assert.Equal(2, (await Required()).Count);

        await service.DownloadAndApplyAsync(_site.InstallDirectory, _site.DataDirectory, manifest, manifest.Files);
        // After the install the cache holds both files as verified.
        Assert.Empty(await Required());

        // Same size and write time: the cache answers without hashing the changed bytes.
        var target = _site.Installed(first.Path);
        var writeTime = File.GetLastWriteTimeUtc(target);
        File.WriteAllBytes(target, UpdateServerSite.RandomBytes(bytes.Length));
        // Putting the old write time back keeps size and time equal to the cached entry.
        File.SetLastWriteTimeUtc(target, writeTime);
        Assert.Empty(await Required());

        // An earlier write time misses the cache, so the file is hashed and its new bytes show.
        File.SetLastWriteTimeUtc(target, writeTime.AddMinutes(-5));
        Assert.Equal(first.Path, Assert.Single(await Required()).Path);

        File.SetLastWriteTimeUtc(target, writeTime);
        // With the time restored, only clearing the cache makes the service hash the file again.
        FileVerificationCache.Clear(_site.InstallDirectory);
        Assert.Equal(first.Path, Assert.Single(await Required()).Path);
    }

    [Fact]
    public async Task FreshInstallWritesFilesLocalManifestAndReportsTheTotal()
    {
        var (manifest, first, bytes) = PublishTwoFiles();
        var reports = new List<DownloadProgress>();
        await _site.Service().DownloadAndApplyAsync(_site.InstallDirectory, _site.DataDirectory, manifest, manifest.Files, new InlineProgress<DownloadProgress>(reports.Add));

        Assert.Equal(bytes, File.ReadAllBytes(_site.Installed(first.Path)));
        Assert.True(File.Exists(_site.Installed("data/b.dat")));
        Assert.Equal(2, GameUpdateService.LoadLocalManifest(_site.DataDirectory)!.FileCount);
        // 3000 + 2000 = 5000 bytes.
        Assert.Equal(5000, reports[^1].DownloadedBytes);
        Assert.Equal(5000, reports[^1].TotalBytes);
    }

    [Fact]
    public async Task PartialDownloadIsResumedThroughARangeRequestAndFinishedFilesCountTowardTheTotal()
    {
        var bytes = UpdateServerSite.RandomBytes(10_000);
        var finished = UpdateServerSite.RandomBytes(2000);
        var manifest = UpdateServerSite.Manifest(_site.Publish("done.bin", finished), _site.Publish("big.bin", bytes));
        File.WriteAllBytes(_site.Installed("done.bin"), finished);
        // done.bin is already complete, and 4000 of big.bin's 10,000 bytes sit in its .part file.
        File.WriteAllBytes(_site.Installed("big.bin.part"), bytes[..4000]);
        var reports = new List<DownloadProgress>();

        await _site.Service().DownloadAndApplyAsync(_site.InstallDirectory, _site.DataDirectory, manifest, manifest.Files, new InlineProgress<DownloadProgress>(reports.Add));

        Assert.Equal(bytes, File.ReadAllBytes(_site.Installed("big.bin")));
        // Only the remaining 6000 bytes cross the wire this session; the total counts done.bin's
        // 2000 plus big.bin's 10,000 = 12,000.
        Assert.Equal(6000, reports[^1].TransferredThisSessionBytes);
        Assert.Equal(12_000, reports[^1].DownloadedBytes);
        Assert.Equal(12_000, reports[^1].TotalBytes);
    }

    [Fact]
    public async Task PartialDownloadLongerThanTheFileIsDiscarded()
    {
        var bytes = UpdateServerSite.RandomBytes(1000);
        var manifest = UpdateServerSite.Manifest(_site.Publish("a.bin", bytes));
        Directory.CreateDirectory(_site.InstallDirectory);
        // 1500 bytes cannot be the start of a 1000-byte file, so the .part is deleted and not
        // resumed.
        File.WriteAllBytes(_site.Installed("a.bin.part"), UpdateServerSite.RandomBytes(1500));

        await _site.Service().DownloadAndApplyAsync(_site.InstallDirectory, _site.DataDirectory, manifest, manifest.Files);

        Assert.Equal(bytes, File.ReadAllBytes(_site.Installed("a.bin")));
        Assert.False(File.Exists(_site.Installed("a.bin.part")));
    }

    [Fact]
    public async Task ServerBytesThatDoNotMatchTheManifestFailWithoutALocalManifest()
    {
        _site.Publish("a.bin", UpdateServerSite.RandomBytes(1000));
        // The manifest describes other random bytes than the ones published, so the download fails
        // its hash check.
        var manifest = UpdateServerSite.Manifest(_site.Describe("a.bin", UpdateServerSite.RandomBytes(1000)));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _site.Service().DownloadAndApplyAsync(_site.InstallDirectory, _site.DataDirectory, manifest, manifest.Files));
        // A failed update writes no local manifest.
        Assert.Null(GameUpdateService.LoadLocalManifest(_site.DataDirectory));
    }

    [Fact]
    public void LocalManifestWithoutFilesReadsAsMissing()
    {
        // A local manifest listing no files counts as no install.
        File.WriteAllText(Path.Combine(_site.DataDirectory, "manifest.json"), """{"FileCount":0,"Files":[]}""");
        Assert.Null(GameUpdateService.LoadLocalManifest(_site.DataDirectory));
    }

    [Fact]
    public async Task FailingOptionalFileIsSkippedAndLeftOutOfTheLocalManifest()
    {
        // es/extra.bin is only described, never published, so its download fails and the service
        // skips it as an optional extra.
        var manifest = UpdateServerSite.Manifest(_site.Publish("a.bin", [1, 2, 3]), _site.Describe("es/extra.bin", [4, 5]));

        var skipped = await Assert.ThrowsAsync<OptionalExtraFilesSkippedException>(() =>
            _site.Service().DownloadAndApplyAsync(_site.InstallDirectory, _site.DataDirectory, manifest, manifest.Files));

        // The skip is reported only after the rest is applied; the local manifest lists a.bin
        // alone.
        Assert.Equal(["es/extra.bin"], skipped.Paths);
        var local = GameUpdateService.LoadLocalManifest(_site.DataDirectory)!;
        Assert.Equal("a.bin", Assert.Single(local.Files).Path);
        Assert.Equal(1, local.FileCount);
    }

    [Fact]
    public async Task DownloadLimitSlowsTheTransfer()
    {
        var manifest = UpdateServerSite.Manifest(_site.Publish("a.bin", UpdateServerSite.RandomBytes(96 * 1024)));
        var service = _site.Service();
        // The test expects 96 KiB under a limit of 192 to take at least 0.5 s, as 96 / 192 = 0.5
        // when the limit counts KiB per second.
        service.DownloadLimitKbps = 192;
        var stopwatch = Stopwatch.StartNew();

        await service.DownloadAndApplyAsync(_site.InstallDirectory, _site.DataDirectory, manifest, manifest.Files);

        Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(0.5), stopwatch.Elapsed.ToString());
    }

    [Fact]
    public async Task RepairReportsAFileWithTheRightSizeButOtherBytes()
    {
        var (manifest, first, bytes) = PublishTwoFiles();
        var service = _site.Service();
        await service.DownloadAndApplyAsync(_site.InstallDirectory, _site.DataDirectory, manifest, manifest.Files);
        // The same length with other bytes: only the hash can find it.
        File.WriteAllBytes(_site.Installed(first.Path), UpdateServerSite.RandomBytes(bytes.Length));

        var invalid = await service.VerifyFilesAsync(_site.InstallDirectory, _site.DataDirectory, manifest);

        Assert.Equal(first.Path, Assert.Single(invalid).Path);
    }
}

public class LauncherUpdateServiceTests
{
    private readonly UpdateServerSite _site = new();

    private LauncherRelease Publish(byte[] bytes, string sha256)
    {
        var file = Path.Combine(_site.Folder, "launcher", "DraveLix.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
        return new LauncherRelease { Version = "9.0.0", Url = _site.Url + "launcher/DraveLix.exe", Sha256 = sha256, Size = bytes.Length };
    }

    [Fact]
    public async Task VerifiedReleaseIsSavedUnderItsHashAndReused()
    {
        var bytes = UpdateServerSite.RandomBytes(5000);
        // Convert.ToHexString gives upper-case hex, and the saved file is named by that hash.
        var release = Publish(bytes, Convert.ToHexString(SHA256.HashData(bytes)));
        long reported = 0;

        var path = await new LauncherUpdateService().DownloadAsync(release, progress: new InlineProgress<long>(value => reported = value));

        Assert.Equal(release.Sha256 + ".exe", Path.GetFileName(path));
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Equal(5000, reported);
        // With the served file gone, the second call can only succeed by reusing the saved copy.
        File.Delete(Path.Combine(_site.Folder, "launcher", "DraveLix.exe"));
        Assert.Equal(path, await new LauncherUpdateService().DownloadAsync(release));
    }

    [Fact]
    public async Task WrongHashFailsAndLeavesNoFile()
    {
        // The hash is of other bytes, so the 5000 published bytes never match it.
        var release = Publish(UpdateServerSite.RandomBytes(5000), Convert.ToHexString(SHA256.HashData(Guid.NewGuid().ToByteArray())));

        await Assert.ThrowsAsync<InvalidDataException>(() => new LauncherUpdateService().DownloadAsync(release));

        var updates = Path.Combine(TestEnvironment.Home, ".local", "share", "DraveLix", "updates");
        // The "*" pattern also covers any partial file named after the hash.
        Assert.Empty(Directory.EnumerateFiles(updates, release.Sha256 + "*"));
    }
}
