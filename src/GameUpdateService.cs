/*
 * Fetches and checks a remote game manifest, works out which local files are missing or out of
 * date, and downloads those files into the install directory. GetRemoteManifestAsync produces a
 * validated manifest. GetRequiredFiles, GetRequiredFilesVerifiedAsync or VerifyFilesAsync compare
 * it with the local manifest and the files on disk. DownloadAndApplyAsync fetches each listed file
 * into a ".part" file beside its target, checks its size and SHA-256, then moves it into place,
 * and finally saves the new local manifest and the verification cache. Every target path goes
 * through GetSafeTargetPath and every content URL through ValidateContentUrl. One static
 * HttpClient serves every request.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraveLix.Wpf;

public sealed class GameUpdateService
{
    private const int ConcurrentDownloads = 1;
    /// <summary>
    /// Redirects are disabled, so a 3xx reply fails EnsureSuccessStatusCode instead of being
    /// followed to a host that ValidateContentUrl never checked.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(30) };
    private readonly Uri _remoteManifestUri;
    /// <summary>
    /// Every game file URL must be HTTPS on this host and port, with a path under this root.
    /// </summary>
    private readonly Uri _contentRoot;
    /// <summary>
    /// Portable and installer launcher URLs are checked against this root in
    /// IsValidLauncherDownloadUrl.
    /// </summary>
    private readonly Uri _launcherRoot;
    /// <summary>
    /// Gates IsLocalizedConfig; when false, the config package is always compared like any other
    /// file.
    /// </summary>
    private readonly bool _supportsLanguages;
    /// <summary>
    /// Null unless a signature is required, so it is only read on the signed path of
    /// GetRemoteManifestAsync.
    /// </summary>
    private readonly Uri? _manifestSignatureUri;
    private readonly bool _requireManifestSignature;
    /// <summary>
    /// A throttle in KiB per second for each file transfer. Zero or negative disables it. It is
    /// read on every chunk, so a change takes effect during a running download.
    /// </summary>
    public int DownloadLimitKbps { get; set; }

    public GameUpdateService(GameProfile profile)
    {
        _remoteManifestUri = profile.ManifestUri;
        _contentRoot = profile.ContentRootUri;
        _launcherRoot = profile.LauncherRootUri;
        _supportsLanguages = profile.SupportsLanguages;
        _requireManifestSignature = profile.RequireManifestSignature;
        // With no explicit signature URL, ".sig" is appended to the manifest URL, so
        // ".../manifest.json" becomes ".../manifest.json.sig". A required URL that is not absolute
        // makes the Uri constructor throw, so the service cannot be built.
        var signatureUrl = string.IsNullOrWhiteSpace(profile.ManifestSignatureUrl) ? profile.ManifestUrl + ".sig" : profile.ManifestSignatureUrl;
        _manifestSignatureUri = _requireManifestSignature ? new Uri(signatureUrl, UriKind.Absolute) : null;
    }

    /// <summary>
    /// Backslashes are normalised first, so "es\a.pak" and "ES/a.pak" both count. A failure on such
    /// a file is logged and skipped instead of aborting the whole update.
    /// </summary>
    private static bool IsOptionalExtraFile(ManifestFile file)
    {
        return file.Path.Replace('\\', '/').StartsWith("es/", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<GameManifest> GetRemoteManifestAsync(CancellationToken cancellationToken = default)
    {
        using var response = await Http.GetAsync(_remoteManifestUri, cancellationToken);
        response.EnsureSuccessStatusCode();

        // The body is read once as bytes, so the signature check and the deserialisation work on
        // exactly the same content.
        var manifestBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (_requireManifestSignature)
        {
            // A failed signature fetch throws before the manifest is parsed, so an unsigned
            // manifest is never used when a signature is required.
            var signatureBytes = await Http.GetByteArrayAsync(_manifestSignatureUri, cancellationToken);
            if (!ManifestSignatureVerifier.Verify(manifestBytes, signatureBytes))
                throw new CryptographicException("A assinatura digital do manifesto é inválida.");
        }

        // A JSON body of null deserialises to null, which is turned into an error here.
        var manifest = JsonSerializer.Deserialize<GameManifest>(manifestBytes) ?? throw new InvalidDataException("O manifesto remoto está vazio ou inválido.");
        // Validation runs before zero-size entries are removed, so FileCount must match the list
        // as published.
        ValidateManifest(manifest);
        // Entradas vazias aparecem no diretório, mas não representam conteúdo do jogo e
        // baixá-las produziria apenas reinícios inúteis do updater.
        if (manifest.Files.RemoveAll(static file => file.Size == 0) > 0)
        {
            // The totals are recomputed to match the trimmed list. For example, 10 entries with 2
            // empty ones become FileCount 8, with TotalSize summed over the remaining 8.
            manifest.FileCount = manifest.Files.Count;
            manifest.TotalSize = manifest.Files.Sum(file => file.Size);
        }
        return manifest;
    }

    private void ValidateManifest(GameManifest manifest)
    {
        // Rejects a missing list, a list whose length differs from FileCount, and an empty list.
        if (manifest.Files == null || manifest.Files.Count != manifest.FileCount || manifest.Files.Count == 0)
            throw new InvalidDataException("Quantidade de arquivos inválida no manifesto.");

        // The set compares paths case-insensitively, so "Data/a.pak" and "data/A.pak" count as
        // duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            // A hash must be exactly 64 hex digits, which is a SHA-256 digest. Size 0 passes here
            // because those entries are removed later by the caller.
            if (string.IsNullOrWhiteSpace(file.Path) || file.Size < 0 || file.Sha256 == null || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit) || !paths.Add(file.Path))
                throw new InvalidDataException("Entrada inválida ou duplicada no manifesto: " + file.Path);
            // The path is resolved against the temp directory only to reject entries that climb
            // out of a root, such as "../x" or an absolute path. The returned path is discarded.
            GetSafeTargetPath(Path.GetTempPath(), file.Path);
            // Throws for any file whose URL points outside the content root.
            ValidateContentUrl(file);
        }

        var launcher = manifest.Launcher;
        if (launcher != null)
        {
            // Version.TryParse needs at least two components, so "1.2" passes and "1" fails.
            if (!Version.TryParse(launcher.Version, out _)) throw new InvalidDataException("Versão de atualização do launcher inválida.");
            // Counts as partial if any one of the portable fields is set.
            var portablePartial = !string.IsNullOrWhiteSpace(launcher.Url) || launcher.Size != 0L || !string.IsNullOrWhiteSpace(launcher.Sha256);
            var portableValid = launcher.Size > 0 && launcher.Sha256?.Length == 64 && launcher.Sha256.All(Uri.IsHexDigit) && IsValidLauncherDownloadUrl(launcher.Url);
            // The portable fields must be either all absent or all valid together.
            if (portablePartial && !portableValid) throw new InvalidDataException("Metadados do launcher portátil inválidos.");
            var installerPartial = !string.IsNullOrWhiteSpace(launcher.InstallerUrl) || launcher.InstallerSize != 0L || !string.IsNullOrWhiteSpace(launcher.InstallerSha256);
            // Installer validity relies on HasInstaller, hex digits in the installer hash, and an
            // allowed installer URL.
            var installerValid = launcher.HasInstaller && launcher.InstallerSha256.All(Uri.IsHexDigit) && IsValidLauncherDownloadUrl(launcher.InstallerUrl);
            if (installerPartial && !installerValid) throw new InvalidDataException("Metadados do instalador do launcher inválidos.");
            // A launcher block must carry at least one usable download, so a block with only a
            // version fails.
            if (!installerValid && !portableValid) throw new InvalidDataException("A atualização do launcher não contém um instalador válido.");
        }
    }

    private bool IsValidLauncherDownloadUrl(string? value)
    {
        // Null or relative values fail TryCreate. A URL must be HTTPS on the launcher root's host
        // and port, have a path under its path and ending in ".exe", and carry no user info or
        // fragment.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.Host == _launcherRoot.Host
            && uri.Port == _launcherRoot.Port
            && uri.AbsolutePath.StartsWith(_launcherRoot.AbsolutePath, StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Fragment);
    }

    /// <summary>
    /// Returns the parsed Uri, so DownloadFileAsync requests the same Uri that passed these checks.
    /// </summary>
    private Uri ValidateContentUrl(ManifestFile file)
    {
        if (!Uri.TryCreate(file.Url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.Host != _contentRoot.Host
            || uri.Port != _contentRoot.Port
            || !uri.AbsolutePath.StartsWith(_contentRoot.AbsolutePath, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException("URL fora do CDN autorizado: " + file.Path);
        }
        return uri;
    }

    /// <summary>
    /// Returns null when the file is absent, or when three reads all fail to produce a manifest
    /// with at least one file. Only the last error is logged.
    /// </summary>
    public static GameManifest? LoadLocalManifest(string metadataDirectory)
    {
        var path = Path.Combine(metadataDirectory, "manifest.json");
        if (!File.Exists(path)) return null;

        Exception? lastError = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets SaveLocalManifestAsync replace the file while
                // it is being read, instead of either side failing on a lock.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // An empty file list is raised as InvalidDataException, so it is retried like a
                // partial read.
                return JsonSerializer.Deserialize<GameManifest>(stream) is { Files.Count: > 0 } manifest
                    ? manifest
                    : throw new InvalidDataException("O manifesto local está vazio.");
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
            {
                lastError = error;
                // O instalador pode replicar o manifesto enquanto o launcher lê. Tentativas curtas
                // removem a condição de corrida sem mascarar um arquivo persistentemente inválido.
                if (attempt < 2) Thread.Sleep(75);
            }
        }
        if (lastError != null) LauncherLog.Error("Leitura do manifesto local", lastError);
        return null;
    }

    /// <summary>
    /// Finds required files without hashing anything. A file is required when the local manifest
    /// lacks it or lists another hash or size, or when the file on disk is missing or has a
    /// different length.
    /// </summary>
    public IReadOnlyList<ManifestFile> GetRequiredFiles(GameManifest remote, GameManifest? local, string installDirectory)
    {
        var localFiles = (local?.Files ?? [])
            .ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);

        return remote.Files
            .Where(remoteFile =>
            {
                // The target is resolved before the localized-config check, so an unsafe path
                // throws even for an entry that would be skipped.
                var target = GetSafeTargetPath(installDirectory, remoteFile.Path);
                if (IsLocalizedConfig(remoteFile, localFiles, installDirectory)) return false;
                return !localFiles.TryGetValue(remoteFile.Path, out var localFile)
                    || !string.Equals(localFile.Sha256, remoteFile.Sha256, StringComparison.OrdinalIgnoreCase)
                    || localFile.Size != remoteFile.Size
                    || !File.Exists(target)
                    || new FileInfo(target).Length != remoteFile.Size;
            })
            .ToList();
    }

    /// <summary>
    /// Unlike GetRequiredFiles, this checks the files on disk. Size comes first, then the
    /// verification cache, and a full SHA-256 only when the cache cannot vouch for the file. It
    /// returns every file whose size or hash does not match.
    /// </summary>
    public async Task<IReadOnlyList<ManifestFile>> GetRequiredFilesVerifiedAsync(
        GameManifest remote,
        GameManifest? local,
        string installDirectory,
        IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var required = new List<ManifestFile>();
        // The cache is keyed by install directory and holds only files that passed a hash check.
        var verificationCache = FileVerificationCache.Load(installDirectory);
        var localFiles = (local?.Files ?? [])
            .ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);

        try
        {
            for (var index = 0; index < remote.Files.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remoteFile = remote.Files[index];
            var target = GetSafeTargetPath(installDirectory, remoteFile.Path);
            if (IsLocalizedConfig(remoteFile, localFiles, installDirectory))
            {
                // Progress is still reported for skipped entries, so the current count reaches the
                // total.
                progress?.Report((index + 1, remote.Files.Count));
                continue;
            }
            // A wrong size adds the file at once, without opening it.
            var info = new FileInfo(target);

            // Manifest e tamanho continuam sendo a verificação de todas as execuções. SHA-256 só é
            // refeito quando o cache considera a linha lógica do arquivo manualmente alterada.
            if (!info.Exists || info.Length != remoteFile.Size)
            {
                required.Add(remoteFile);
            }
            else if (verificationCache.IsVerified(remoteFile.Path, info, remoteFile.Sha256))
            {
                // O hash seguro já provou esta linha lógica; não alocar nem recalcular data/tamanho.
            }
            else
            {
                // A 1 MiB buffer and SequentialScan suit a single front-to-back pass over large
                // files.
                await using var stream = new FileStream(
                    target,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 1024 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                // ToHexString yields upper-case hex, hence the case-insensitive comparison with
                // the manifest.
                var localHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));

                // Only matching files are recorded, so the cache never vouches for a file that is
                // still in the required list.
                if (string.Equals(localHash, remoteFile.Sha256, StringComparison.OrdinalIgnoreCase))
                    verificationCache.Record(remoteFile.Path, info, remoteFile.Sha256);
                else
                    required.Add(remoteFile);
            }

            // Progress is reported once per entry, as the fraction current/total.
            progress?.Report((index + 1, remote.Files.Count));
            }
        }
        finally
        {
            // Cada arquivo já validado economiza a parte dele numa execução interrompida. Como o
            // cache só guarda positivos, nunca marca como pronto nada que ainda está na lista.
            try { verificationCache.Save(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return required;
    }

    /// <summary>
    /// Hashes every file that passes the size check and never consults the verification cache, so
    /// it is the slow, complete check. It returns the entries that are missing, have the wrong
    /// length or have the wrong hash.
    /// </summary>
    public async Task<IReadOnlyList<ManifestFile>> VerifyFilesAsync(
        string installDirectory,
        string metadataDirectory,
        GameManifest manifest,
        IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var invalid = new List<ManifestFile>();
        // The local manifest is read here from the metadata directory, because IsLocalizedConfig
        // needs it.
        var localFiles = (LoadLocalManifest(metadataDirectory)?.Files ?? [])
            .ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < manifest.Files.Count; index++)
        {
            var file = manifest.Files[index];
            cancellationToken.ThrowIfCancellationRequested();
            // Unlike the other two checks, the target path is resolved only after the
            // localized-config skip.
            if (IsLocalizedConfig(file, localFiles, installDirectory))
            {
                progress?.Report((index + 1, manifest.Files.Count));
                continue;
            }

            var target = GetSafeTargetPath(installDirectory, file.Path);
            if (!File.Exists(target) || new FileInfo(target).Length != file.Size)
            {
                invalid.Add(file);
                progress?.Report((index + 1, manifest.Files.Count));
                continue;
            }

            await using var stream = File.OpenRead(target);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                invalid.Add(file);
            progress?.Report((index + 1, manifest.Files.Count));
        }

        return invalid;
    }

    /// <summary>
    /// True only when all of these hold: languages are supported, the entry is package/configs.pck
    /// with either slash, the local manifest lists it with the same size and hash, and
    /// TranslationService reports a verified override. The file on disk is then never counted as
    /// required or invalid, even if its bytes differ.
    /// </summary>
    private bool IsLocalizedConfig(ManifestFile remoteFile, Dictionary<string, ManifestFile> localFiles, string installDirectory) =>
        _supportsLanguages && remoteFile.Path.Replace('\\', '/').Equals("package/configs.pck", StringComparison.OrdinalIgnoreCase)
        && localFiles.TryGetValue(remoteFile.Path, out var local) && local.Size == remoteFile.Size
        && string.Equals(local.Sha256, remoteFile.Sha256, StringComparison.OrdinalIgnoreCase)
        && TranslationService.HasVerifiedLanguageOverride(installDirectory);

    public async Task DownloadAndApplyAsync(
        string installDirectory,
        string metadataDirectory,
        GameManifest remote,
        IReadOnlyList<ManifestFile> files,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Progress starts from the bytes already in ".part" files. For example, two files of 100
        // and 50 bytes with a 40-byte part for the first give totalBytes 150 and a starting
        // downloadedTotal of 40.
        Directory.CreateDirectory(installDirectory);

        // `files` tem todo o trabalho prévio de verificação local. Partes anteriores também são
        // reinspecionadas aqui para a barra mostrar o progresso real na nova conexão, inclusive
        // quando uma faixa válida chegar exatamente à borda do arquivo.
        var appliedFiles = new List<ManifestFile>(files.Count);
        var skippedOptionalFiles = new List<(ManifestFile File, Exception Error)>();
        var totalBytes = files.Sum(x => x.Size);
        var downloadedTotal = files.Sum(file => GetResumableLength(GetSafeTargetPath(installDirectory, file.Path), file.Size));
        // Counts only bytes received in this call, while downloadedTotal also includes earlier
        // sessions.
        var transferredThisSession = 0L;

        for (var index = 0; index < files.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = files[index];
            try
            {
                var target = GetSafeTargetPath(installDirectory, file.Path);

                // A target that already hashes correctly, for example after an earlier interrupted
                // run, is not downloaded again.
                if (!await IsFileValidAsync(target, file, cancellationToken))
                {
                    // The first delta can be negative when DownloadFileAsync discards a part. It
                    // moves the overall counter, while the second delta counts only bytes actually
                    // received.
                    await DownloadFileWithRetryAsync(file, target, (downloadDelta, transferredDelta) =>
                    {
                        var downloaded = Interlocked.Add(ref downloadedTotal, downloadDelta);
                        var transferred = Interlocked.Add(ref transferredThisSession, transferredDelta);
                        progress?.Report(new DownloadProgress(file.Path, index + 1, files.Count, downloaded, totalBytes, transferred));
                    }, cancellationToken);
                }
                else
                    Interlocked.Add(ref downloadedTotal, file.Size - GetResumableLength(target, file.Size));
                // Only files that ended up valid are listed here, and only these are recorded in
                // the verification cache afterwards.
                appliedFiles.Add(file);
            }
            catch (Exception error) when (IsOptionalExtraFile(file) && error is not OperationCanceledException)
            {
                skippedOptionalFiles.Add((file, error));
                LauncherLog.Error("Arquivo extra opcional ignorado após falha: " + file.Path, error);
            }

            // This report covers skipped and already-valid files, so the bar advances for every
            // entry.
            progress?.Report(new DownloadProgress(file.Path, index + 1, files.Count, Interlocked.Read(ref downloadedTotal), totalBytes, Interlocked.Read(ref transferredThisSession)));
        }

        // Arquivos extras ignorados ficam fora do manifesto local. Falha em algum outro arquivo mantém a atualização inteira retryable.
        var localManifest = skippedOptionalFiles.Count == 0
            ? remote
            : new GameManifest
            {
                Game = remote.Game,
                Version = remote.Version,
                Files = remote.Files
                    .Where(file => !skippedOptionalFiles.Any(skipped => string.Equals(skipped.File.Path, file.Path, StringComparison.OrdinalIgnoreCase)))
                    .ToList(),
                FileCount = remote.Files.Count - skippedOptionalFiles.Count,
                TotalSize = remote.Files
                    .Where(file => !skippedOptionalFiles.Any(skipped => string.Equals(skipped.File.Path, file.Path, StringComparison.OrdinalIgnoreCase)))
                    .Sum(file => file.Size),
                Launcher = remote.Launcher
            };
        // Skipped optional files are left out of the saved manifest, so the next check finds them
        // absent locally and requires them again. For example, 100 files with 2 skipped are saved
        // as FileCount 98.
        await SaveLocalManifestAsync(metadataDirectory, localManifest, cancellationToken);

        // Todos os downloads já foram validados pelo SHA-256 do manifesto. Gravar esse fato
        // evita hashear o mesmo resultado na inicialização seguinte.
        var verificationCache = FileVerificationCache.Load(installDirectory);
        // A file is recorded only if its size still matches, because something may have changed it
        // after the download.
        foreach (var file in appliedFiles)
        {
            var target = GetSafeTargetPath(installDirectory, file.Path);
            var info = new FileInfo(target);
            if (info.Exists && info.Length == file.Size)
                verificationCache.Record(file.Path, info, file.Sha256);
        }
        // A failure to save the cache is ignored; the only cost is rehashing those files on the
        // next check.
        try { verificationCache.Save(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        // This is thrown after the manifest and cache are saved, so the caller learns which paths
        // were skipped while the rest still counts as installed.
        if (skippedOptionalFiles.Count > 0)
            throw new OptionalExtraFilesSkippedException(skippedOptionalFiles.Select(item => item.File.Path).ToArray());
    }
    /// <summary>
    /// Tries the download up to three times, but only after file-system errors. HTTP failures and
    /// InvalidDataException propagate at once.
    /// </summary>
    private async Task DownloadFileWithRetryAsync(ManifestFile file, string target, Action<long, long> reportBytes, CancellationToken cancellationToken)
    {
        const int maxAttempts = 3;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // Cada tentativa reabre o estado mais recente do `.part`. A verificação final continua sendo
                // obrigatória; retomar nunca substitui o SHA-256 do manifesto.
                await DownloadFileAsync(file, target, reportBytes, cancellationToken);
                break;
            }
            catch (FileNotFoundException error) when (attempt < maxAttempts)
            {
                LauncherLog.Error($"Arquivo parcial desapareceu; tentando novamente ({attempt}/{maxAttempts}) para {file.Path}", error);
            }
            catch (UnauthorizedAccessException error) when (attempt < maxAttempts)
            {
                LauncherLog.Error($"Acesso negado ao substituir arquivo; tentando novamente ({attempt}/{maxAttempts}) para {file.Path}", error);
            }
            catch (IOException error) when (attempt < maxAttempts)
            {
                LauncherLog.Error($"Falha temporária no arquivo; tentando novamente ({attempt}/{maxAttempts}) para {file.Path}", error);
            }

            // The wait grows with each attempt: 1 s after the first failure, 2 s after the second.
            // On the third failure the filters no longer match, and the exception escapes.
            await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken);
        }
    }

    /// <summary>
    /// Returns 0 for a missing part or one larger than expected. For example, a 120-byte part for a
    /// 100-byte file counts as 0, which matches DownloadFileAsync deleting that part.
    /// </summary>
    private static long GetResumableLength(string target, long expectedSize)
    {
        var partialPath = target + ".part";
        if (!File.Exists(partialPath)) return 0;
        var length = new FileInfo(partialPath).Length;
        return length > expectedSize ? 0 : length;
    }

    /// <summary>
    /// Writes to a ".part" file and then moves it over the real file, so readers see either the old
    /// manifest or the new one in full.
    /// </summary>
    public static async Task SaveLocalManifestAsync(string metadataDirectory, GameManifest remote, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(metadataDirectory);
        var manifestPath = Path.Combine(metadataDirectory, "manifest.json");
        var temporaryManifest = manifestPath + ".part";
        await File.WriteAllTextAsync(temporaryManifest, JsonSerializer.Serialize(remote, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        File.Move(temporaryManifest, manifestPath, true);
    }

    private static async Task<bool> IsFileValidAsync(string path, ManifestFile file, CancellationToken cancellationToken)
    {
        // The cheap size check comes first, so a file of the wrong length is never read.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
            return false;

        await using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        return string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private async Task DownloadFileAsync(ManifestFile file, string target, Action<long, long> reportBytes, CancellationToken cancellationToken)
    {
        // The URL is checked again here, so a file list built from another path still cannot reach
        // an unapproved host.
        var downloadUrl = ValidateContentUrl(file);

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Grava em arquivo temporário para não deixar um arquivo de jogo incompleto caso a
        // rede falhe no meio do download. A substituição só ocorre depois do SHA-256.
        var temporaryTarget = target + ".part";
        var existingPartialBytes = File.Exists(temporaryTarget) ? new FileInfo(temporaryTarget).Length : 0L;
        // An oversized part is deleted without adjusting progress, because GetResumableLength
        // already counted it as 0.
        if (existingPartialBytes > file.Size)
        {
            File.Delete(temporaryTarget);
            existingPartialBytes = 0L;
        }

        // Uma instalação interrompida pode ter baixado a parte inteira sem movê-la para `target`.
        // Valida a parte sem baixá-la de novo; qualquer divergência volta para a rota normal sem resumo.
        if (File.Exists(temporaryTarget) && existingPartialBytes == file.Size)
        {
            string partHash;
            await using (var partStream = File.OpenRead(temporaryTarget))
                partHash = Convert.ToHexString(await SHA256.HashDataAsync(partStream, cancellationToken));
            if (string.Equals(partHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Nesse caminho todo o download testado foi adotado pelo arquivo final; evita somar os bytes da
                // sessão atual duas vezes com o trabalho da sessão anterior.
                // A read-only target makes File.Move fail here too, so that flag is cleared first.
                if (File.Exists(target)) File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
                File.Move(temporaryTarget, target, true);
                // Only triggers a progress report, because these bytes were counted at the start
                // of DownloadAndApplyAsync.
                reportBytes(0, 0);
                return;
            }
            File.Delete(temporaryTarget);
            // A parte já estava em downloadedTotal (somada no chamador). O hash falhou, então esses
            // bytes são descontados e a tentativa recomeça do zero em vez de retomar bytes que
            // acabaram de provar-se errados.
            reportBytes(-existingPartialBytes, 0);
            // From here on the download starts from byte 0.
            existingPartialBytes = 0L;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);

        // Retoma somente o mesmo arquivo validado pelo manifesto.
        if (existingPartialBytes > 0)
            request.Headers.Range = new RangeHeaderValue(existingPartialBytes, null);

        // ResponseHeadersRead lets the body be streamed to disk instead of being buffered in
        // memory.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        // A 416 reply means the server will not serve the range, so the part is dropped and a
        // single clean request is made.
        if (existingPartialBytes > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // Nunca mistura uma parte inválida com dados novos. Remove e corrige o contador
            // do progresso antes de iniciar a tentativa limpa.
            response.Dispose();
            File.Delete(temporaryTarget);
            reportBytes(-existingPartialBytes, 0);
            existingPartialBytes = 0;
            using var cleanRequest = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            using var cleanResponse = await Http.SendAsync(cleanRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            await CopyDownloadAsync(cleanResponse);
        }
        else
            await CopyDownloadAsync(response);

        // After the copy, the part must exist, match the manifest size and hash before it replaces
        // the target. Each of these failures throws and leaves the target untouched.
        if (!File.Exists(temporaryTarget))
            throw new FileNotFoundException("O arquivo parcial desapareceu antes da validação.", temporaryTarget);
        if (new FileInfo(temporaryTarget).Length != file.Size)
            throw new InvalidDataException($"Tamanho inválido após download: {file.Path}.");

        string hash;
        await using (var hashStream = File.OpenRead(temporaryTarget))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, cancellationToken));
        if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"SHA-256 inválido: {file.Path}.");

        // Clears the read-only flag on the target so the overwriting Move can succeed.
        if (File.Exists(target))
        {
            var attributes = File.GetAttributes(target);
            if (attributes.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);
        }
        File.Move(temporaryTarget, target, true);

        // Captures existingPartialBytes and may reset it to zero, which later decides whether the
        // part file is truncated or appended to.
        async Task CopyDownloadAsync(HttpResponseMessage response)
        {
            // Throws for any status outside 2xx, including the redirects the client does not
            // follow.
            response.EnsureSuccessStatusCode();

            // Resposta 200 para pedido com faixa invalida a parte existente e deve reiniciar; qualquer outra
            // resposta é erro real.
            if (existingPartialBytes > 0 && response.StatusCode == HttpStatusCode.OK)
            {
                File.Delete(temporaryTarget);
                reportBytes(-existingPartialBytes, 0);
                existingPartialBytes = 0;
            }
            // Valida 206 por status e faixa, não por também mandar Content-Length: o Cloudflare/CDN pode
            // responder chunked para uma resposta parcial e omitir esse cabeçalho apesar de enviar 206
            // e o byte-range correto. O tamanho total ainda fica provado depois por length e SHA-256,
            // e HTTP/2 pode deixar TotalBytes nulo; exigi-lo criava falsa negativa no updater.
            else if (existingPartialBytes > 0 && response.StatusCode == HttpStatusCode.PartialContent)
            {
                var range = response.Content.Headers.ContentRange;
                // For a 1000-byte file with 400 bytes on disk, the reply must be "bytes
                // 400-999/1000". A missing Content-Range makes From null, which also fails.
                if (range?.From != existingPartialBytes || range.To != file.Size - 1L || range.Length != file.Size)
                    throw new InvalidDataException($"O servidor retornou uma faixa incorreta para {file.Path}.");
            }
            else if (response.StatusCode != HttpStatusCode.OK)
                throw new InvalidDataException($"Resposta inesperada do servidor para {file.Path}: {(int)response.StatusCode}.");

            // Recusa cedo uma resposta cujo tamanho anunciado diverge do manifesto.
            var transferLength = response.Content.Headers.ContentLength;
            // For example, with a 1000-byte file and 400 bytes on disk, the length must be 600. A
            // missing length skips this check, leaving it to the size and hash checks.
            if (transferLength is { } length && length != file.Size - existingPartialBytes)
                throw new InvalidDataException(
                    $"O arquivo publicado no servidor não corresponde ao manifesto: {file.Path}. " +
                    $"Manifesto: {file.Size:N0} bytes; servidor: {length + existingPartialBytes:N0} bytes. " +
                    "Publique o arquivo correto ou gere e envie um novo manifest.json.");

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // Create truncates a fresh download, and Append continues the existing part.
            // FileShare.None keeps other writers out while bytes are copied.
            await using var destination = new FileStream(temporaryTarget, existingPartialBytes == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
            var buffer = new byte[128 * 1024];
            var sessionStopwatch = Stopwatch.StartNew();
            long sessionCopied = 0;
            int read;

            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sessionCopied += read;
                // Each chunk counts towards both the overall progress and this session's transfer.
                reportBytes(read, read);

                // Limita a taxa desta transferência a `DownloadLimitKbps`.
                if (DownloadLimitKbps > 0)
                {
                    // The target time is bytes divided by the limit times 1024. For example, 1 MiB
                    // at a limit of 512 should take 2 s; if only 1.5 s have passed, the loop waits
                    // 0.5 s. Because the limit is averaged over the whole response, it also makes
                    // up for earlier bursts.
                    var expected = TimeSpan.FromSeconds(sessionCopied / (DownloadLimitKbps * 1024d));
                    var remaining = expected - sessionStopwatch.Elapsed;
                    if (remaining > TimeSpan.Zero) await Task.Delay(remaining, cancellationToken);
                }
            }

            await destination.FlushAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Resolves a manifest path under the install directory and throws if the result falls outside
    /// it.
    /// </summary>
    private static string GetSafeTargetPath(string installDirectory, string relativePath)
    {
        // The root gets exactly one trailing separator, so a root "C:\Game" cannot be matched by
        // "C:\GameX\file".
        var root = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath resolves "..", and Path.Combine returns a rooted second argument unchanged,
        // so both "../x" and an absolute path end up outside the root and fail the check below.
        var target = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));

        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("O manifesto contém um caminho fora da pasta do jogo.");

        return target;
    }
}
