/*
 * Checks whether a published launcher release is newer than the running assembly, downloads it
 * into a per-user updates folder under a name taken from its SHA-256, and verifies size and hash
 * before keeping it. The verified file is then either run as a silent elevated installer, or
 * started as a replacement process that receives the installed path and the current process ID.
 * That second process waits for the old launcher to exit, copies itself over the installed
 * executable with a backup for rollback, and starts the new copy.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace DraveLix.Wpf;

internal sealed class LauncherUpdateService
{
    /// <summary>
    /// Redirects are not followed, so a 3xx answer makes EnsureSuccessStatusCode throw instead of
    /// fetching from another location.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    public static bool IsNewer(LauncherRelease release)
    {
        // Unset Build and Revision are -1 in Version, so 1.2 would compare below 1.2.0; clamping
        // them to 0 makes those two equal.
        Version Normalize(Version version) => new(
            version.Major,
            version.Minor,
            Math.Max(0, version.Build),
            Math.Max(0, version.Revision));
        // An unparsable release version counts as not newer, so no update is offered.
        if (!Version.TryParse(release.Version, out var latest)) return false;
        var current = typeof(App).Assembly.GetName().Version ?? new Version(0, 0);
        return Normalize(latest) > Normalize(current);
    }

    public async Task<string> DownloadAsync(LauncherRelease release, CancellationToken cancellationToken = default,
        IProgress<long>? progress = null)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraveLix", "updates");
        Directory.CreateDirectory(directory);
        // Naming the file by its hash lets a download that was already verified be reused on a
        // later call.
        var destination = Path.Combine(directory, release.EffectiveSha256.ToUpperInvariant() + ".exe");
        if (await HasExpectedHashAsync(destination, release, cancellationToken))
        {
            // Reporting the full size lets a progress display reach completion even though nothing
            // was downloaded.
            progress?.Report(release.EffectiveSize);
            return destination;
        }
        var partial = destination + ".part";
        using var response = await Http.GetAsync(release.EffectiveUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Only an exact 200 is accepted. A declared length that differs from the expected size
        // aborts before any bytes are written, while a missing length is left to the hash check.
        if (response.StatusCode != System.Net.HttpStatusCode.OK ||
            response.Content.Headers.ContentLength is { } contentLength && contentLength != release.EffectiveSize)
            throw new InvalidDataException("Resposta incorreta para a atualização do launcher.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The data goes to a .part file so the destination never holds unverified bytes. The block
        // closes the stream before the file is hashed and moved.
        await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous))
        {
            var buffer = new byte[128 * 1024];
            long downloaded = 0;
            var lastReport = System.Diagnostics.Stopwatch.StartNew();
            while (await input.ReadAsync(buffer, cancellationToken) is var read and > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                downloaded += read;
                // Progress is reported at most every 100 ms, and the report after the loop always
                // gives the final byte count.
                if (lastReport.ElapsedMilliseconds >= 100)
                {
                    progress?.Report(downloaded);
                    lastReport.Restart();
                }
            }
            await output.FlushAsync(cancellationToken);
            progress?.Report(downloaded);
        }
        // On a size or hash mismatch the partial file is removed so it is not mistaken for a
        // finished download.
        if (!await HasExpectedHashAsync(partial, release, cancellationToken))
        {
            File.Delete(partial);
            throw new InvalidDataException("SHA-256 ou tamanho incorreto da atualização do launcher.");
        }
        File.Move(partial, destination, true);
        return destination;
    }

    private static async Task<bool> HasExpectedHashAsync(string path, LauncherRelease release,
        CancellationToken cancellationToken)
    {
        // The size is checked first, so a file of the wrong length is never hashed. ToHexString
        // yields uppercase, hence the case-insensitive comparison.
        if (!File.Exists(path) || new FileInfo(path).Length != release.EffectiveSize) return false;
        await using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        return string.Equals(hash, release.EffectiveSha256, StringComparison.OrdinalIgnoreCase);
    }

    public static void StartInstaller(string installer, string languageCode)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(installer)
        {
            UseShellExecute = true,
            Verb = "runas"
        };
        startInfo.ArgumentList.Add("/VERYSILENT");
        startInfo.ArgumentList.Add("/SUPPRESSMSGBOXES");
        startInfo.ArgumentList.Add("/NORESTART");
        startInfo.ArgumentList.Add("/CLOSEAPPLICATIONS");
        // Any language code not listed falls back to english.
        startInfo.ArgumentList.Add("/LANG=" + languageCode switch
        {
            "pt-BR" => "brazilianportuguese",
            "es-ES" => "spanish",
            "fr-FR" => "french",
            "pl-PL" => "polish",
            "th-TH" => "thai",
            _ => "english"
        });
        // Process.Start returns null when no new process was started, which is turned into an
        // exception here.
        if (System.Diagnostics.Process.Start(startInfo) == null)
            throw new InvalidOperationException("Não foi possível iniciar o instalador da atualização.");
    }

    public static void StartReplacement(string downloadedExe, string installedExe)
    {
        var programFiles = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        // This is a plain prefix test, so a path under "C:\Program Files (x86)" also matches
        // "C:\Program Files" and is elevated. Other paths start directly without the shell.
        var requiresElevation = Path.GetFullPath(installedExe).StartsWith(programFiles, StringComparison.OrdinalIgnoreCase);
        var startInfo = new System.Diagnostics.ProcessStartInfo(downloadedExe)
        {
            WorkingDirectory = Path.GetDirectoryName(installedExe),
            UseShellExecute = requiresElevation
        };
        // The installed path and process ID follow the flag in the order ApplyReplacementAsync
        // takes them as parameters.
        startInfo.ArgumentList.Add("--apply-launcher-update");
        startInfo.ArgumentList.Add(installedExe);
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        if (requiresElevation) startInfo.Verb = "runas";
        if (System.Diagnostics.Process.Start(startInfo) == null)
            throw new InvalidOperationException("Não foi possível iniciar o atualizador.");
    }

    public static async Task ApplyReplacementAsync(string installedExe, int oldProcessId)
    {
        // Only a fully qualified path whose file name is DraveLix.exe is accepted as a target.
        if (!string.Equals(Path.GetFileName(installedExe), "DraveLix.exe",
                StringComparison.OrdinalIgnoreCase) || !Path.IsPathFullyQualified(installedExe))
            throw new InvalidDataException("Destino inválido para atualização do launcher.");
        try
        {
            // GetProcessById throws ArgumentException when the process is gone. Hitting the
            // 60-second timeout instead throws a cancellation exception that is not caught, so
            // nothing is copied.
            using var oldProcess = System.Diagnostics.Process.GetProcessById(oldProcessId);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await oldProcess.WaitForExitAsync(timeout.Token);
        }
        catch (ArgumentException)
        {
            // Old launcher already closed.
        }
        // The running updater is the downloaded executable, so its own path is the source of the
        // copy.
        var self = Environment.ProcessPath ?? throw new InvalidOperationException("Caminho do atualizador indisponível.");
        var updateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraveLix", "updates");
        Directory.CreateDirectory(updateDir);
        // The process ID plus a GUID keeps concurrent or repeated runs from sharing a backup name.
        var backup = Path.Combine(updateDir, $"launcher.previous.{Environment.ProcessId}.{Guid.NewGuid():N}.exe");
        var hadPrevious = false;
        try
        {
            if (File.Exists(installedExe))
            {
                File.Copy(installedExe, backup);
                hadPrevious = true;
            }
            File.Copy(self, installedExe, true);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installedExe)
            {
                WorkingDirectory = Path.GetDirectoryName(installedExe),
                UseShellExecute = true
            });
        }
        catch
        {
            // The backup is restored only if one was made. A failed restore is logged and the
            // original exception is still rethrown.
            if (hadPrevious && File.Exists(backup))
            {
                try { File.Copy(backup, installedExe, true); }
                catch (Exception rollbackException) { LauncherLog.Error("Rollback da atualização do launcher", rollbackException); }
            }
            throw;
        }
        finally
        {
            try
            {
                // The backup is removed after both success and failure, and cleanup errors are
                // only logged.
                if (File.Exists(backup)) File.Delete(backup);
            }
            catch (Exception cleanupException) { LauncherLog.Error("Limpeza do backup da atualização", cleanupException); }
        }
    }
}
