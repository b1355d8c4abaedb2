using System.Runtime.CompilerServices;

namespace DraveLix.Tests;

internal static class TestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "dravelix-tests-" + Environment.ProcessId);

    /// <summary>
    /// On Linux GetFolderPath answers "" for a folder that does not exist, which would move
    /// GameCatalog.StorageRoot; the tests get a HOME of their own before anything reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    public static string NewDirectory()
    {
        var path = Path.Combine(Home, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
