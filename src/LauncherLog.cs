/*
 * Appends timestamped error and info entries to a UTF-8 text log. Each write tries launcherlog.txt
 * under the game storage root, then a copy under local application data; a shared lock serializes
 * writes, and the last working path is remembered so FilePath names the file really written.
 */
using System.IO;
using System.Text;

namespace DraveLix.Wpf;

public static class LauncherLog
{
    private static readonly object WriteLock = new();
    /// <summary>
    /// Null until a write succeeds; set only inside the lock.
    /// </summary>
    private static string? _lastSuccessfulPath;

    private static string PreferredFilePath => Path.Combine(GameCatalog.StorageRoot, "launcherlog.txt");

    private static string FallbackFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraveLix", "launcherlog.txt");

    public static string FilePath => _lastSuccessfulPath ?? PreferredFilePath;

    /// <summary>
    /// Returns whether the entry reached either file; when both fail, the exception goes only to
    /// the trace output.
    /// </summary>
    public static bool Error(string operation, Exception exception)
    {
        var entry =
            $"[{DateTimeOffset.Now:O}] ERRO | {operation} | PID {Environment.ProcessId}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}";
        if (TryAppend(PreferredFilePath, entry) || TryAppend(FallbackFilePath, entry))
            return true;
        System.Diagnostics.Trace.WriteLine(exception);
        return false;
    }

    public static void Info(string message)
    {
        var entry = $"[{DateTimeOffset.Now:O}] INFO | {message}{Environment.NewLine}";
        if (!TryAppend(PreferredFilePath, entry)) TryAppend(FallbackFilePath, entry);
    }

    private static bool TryAppend(string path, string entry)
    {
        try
        {
            lock (WriteLock)
            {
                // Creates the folder on first use so an absent storage root does not by itself
                // fail the write.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, entry, new UTF8Encoding(false));
                _lastSuccessfulPath = path;
            }

            return true;
        }
        catch (Exception diagnostic)
        {
            System.Diagnostics.Trace.WriteLine($"Falha ao gravar launcherlog.txt em '{path}': {diagnostic}");
            return false;
        }
    }
}
