/*
 * Gives each test its own folder and URL prefix on one shared UpdateServer, which starts the first
 * time any site is created. Helpers build a GameProfile whose manifest, client and launcher URLs
 * all point into that folder. They also put files under client/, describe them by SHA-256 and size
 * as the manifest does, and write manifest.json. Each site has new folders for the install and for
 * launcher data.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using DraveLix.Stubs;
using DraveLix.Wpf;

namespace DraveLix.Tests;

/// <summary>A folder of its own on the update-server stand-in, which runs once for all tests.</summary>
internal sealed class UpdateServerSite
{
    /// <summary>
    /// Lazy's default mode runs the factory only once even when tests create sites in parallel, so
    /// the server starts once per process.
    /// </summary>
    private static readonly Lazy<(string Root, string Url)> Server = new(() =>
    {
        var root = Path.Combine(TestEnvironment.Home, "server");
        Directory.CreateDirectory(root);
        // Binding to port 0 lets the OS pick a free loopback port; the probe is stopped so
        // UpdateServer can bind that port itself.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        UpdateServer.Start(root, port);
        return (root, $"https://localhost:{port}/");
    });

    public string Folder { get; }
    public string Url { get; }
    public string InstallDirectory { get; } = TestEnvironment.NewDirectory();
    public string DataDirectory { get; } = TestEnvironment.NewDirectory();

    public UpdateServerSite()
    {
        // A random folder name keeps each site's files and URLs apart on the shared server.
        var name = Guid.NewGuid().ToString("N");
        Folder = Path.Combine(Server.Value.Root, name);
        Url = Server.Value.Url + name + "/";
        Directory.CreateDirectory(Folder);
    }

    /// <summary>
    /// The manifest sits at the site root and game files under client/, which matches where
    /// PublishManifest and Publish write.
    /// </summary>
    public GameProfile Profile(bool supportsLanguages = false) => new()
    {
        Id = "test",
        Name = "Test",
        DataDirectory = "Test",
        ManifestUrl = Url + "manifest.json",
        ContentRootUrl = Url + "client/",
        LauncherRootUrl = Url + "launcher/",
        SupportsLanguages = supportsLanguages
    };

    public GameUpdateService Service(bool supportsLanguages = false) => new(Profile(supportsLanguages));

    /// <summary>Puts bytes under client/ on the server and describes them as the manifest does.</summary>
    public ManifestFile Publish(string path, byte[] bytes)
    {
        var file = Path.Combine(Folder, "client", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
        return Describe(path, bytes);
    }

    /// <summary>
    /// The hash is uppercase hex from Convert.ToHexString, and Size is the byte count.
    /// </summary>
    public ManifestFile Describe(string path, byte[] bytes)
        => new() { Path = path, Url = Url + "client/" + path, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), Size = bytes.Length };

    /// <summary>
    /// Count and total come from the files given, so files of 10 and 20 bytes give FileCount 2 and
    /// TotalSize 30.
    /// </summary>
    public static GameManifest Manifest(params ManifestFile[] files)
        => new() { Game = "test", Version = "1.0", FileCount = files.Length, TotalSize = files.Sum(file => file.Size), Files = [.. files] };

    public void PublishManifest(GameManifest manifest)
        => File.WriteAllText(Path.Combine(Folder, "manifest.json"), JsonSerializer.Serialize(manifest));

    public string Installed(string path) => Path.Combine(InstallDirectory, path);

    public static byte[] RandomBytes(int size) => RandomNumberGenerator.GetBytes(size);
}
