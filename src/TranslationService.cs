/*
 * Manages two separate changes to a game folder: copying a translation package over the game's
 * files with backups, and rewriting the language line of element_client.cfg inside
 * package/configs.pck. An install records each copied file, and whether it replaced an original,
 * in .dravelix/translation-state.json, and keeps the originals under .dravelix/translation-backup
 * so RemoveAsync can undo the install. The pack edit goes through WinPckInterop, reads the cfg as
 * code page 936, and stores the chosen language together with the pack's resulting SHA-256 in
 * .dravelix/pck-language.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DraveLix.Wpf;

/// <summary>Installs and removes client translation packages and sets the client language in configs.pck.</summary>
public sealed class TranslationService
{
    /// <summary>
    /// All launcher state and backups live in gameDirectory/.dravelix.
    /// </summary>
    private const string StateDirectoryName = ".dravelix";
    private const string StateFileName = "translation-state.json";
    private const string PckLanguageFileName = "pck-language.json";
    private const string BackupDirectoryName = "translation-backup";

    /// <summary>
    /// For example gameDirectory/Translation/pt-BR; InstallAsync maps its short codes to these
    /// folder names.
    /// </summary>
    public string PackageDirectory(string gameDirectory, string language)
    {
        return Path.Combine(gameDirectory, "Translation", language);
    }

    /// <summary>
    /// The presence of the state file is the only test, so an install that stopped partway also
    /// counts as installed.
    /// </summary>
    public bool IsInstalled(string gameDirectory)
    {
        return File.Exists(StatePath(gameDirectory));
    }

    /// <summary>
    /// Tries its sources in order: first the cfg inside configs.pck, then pck-language.json, then
    /// the translation state. An exception at any step yields "en-US".
    /// </summary>
    public string GetInstalledLanguage(string gameDirectory)
    {
        try
        {
            var packPath = Path.Combine(gameDirectory, "package", "configs.pck");
            if (File.Exists(packPath) && WinPckInterop.IsAvailable)
            {
                var tempRoot = Path.Combine(Path.GetTempPath(), "DraveLix", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempRoot);
                try
                {
                    WinPckInterop.ExtractElementConfig(packPath, tempRoot);
                    var configPath = Path.Combine(tempRoot, "element_client.cfg");
                    // As in SetClientLanguageInPckAsync, the cfg may come out under element\.
                    if (!File.Exists(configPath))
                        configPath = Path.Combine(tempRoot, "element", "element_client.cfg");
                    // Code page 936 is not built into .NET without this provider, and GetEncoding
                    // would throw without it.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    // Takes the first line of the form language = xx-YY, ignoring case and any
                    // spaces or tabs around "=". For "  Language\t= pt-BR" the result is "pt-BR".
                    // If no line matches, the method goes on to the state files.
                    var match = Regex.Match(File.ReadAllText(configPath, Encoding.GetEncoding(936)), @"(?im)^[ \t]*language[ \t]*=[ \t]*([a-z]{2}-[A-Z]{2})");
                    if (match.Success)
                        return match.Groups[1].Value;
                }
                finally
                {
                    // Cleanup failures are swallowed so they never replace a language that was
                    // already found.
                    try { Directory.Delete(tempRoot, true); } catch { }
                }
            }

            var pckLanguagePath = Path.Combine(gameDirectory, StateDirectoryName, PckLanguageFileName);
            if (File.Exists(pckLanguagePath))
            {
                var pckLanguageState = JsonSerializer.Deserialize<PckLanguageState>(File.ReadAllText(pckLanguagePath));
                return pckLanguageState?.Language ?? "en-US";
            }
            if (!IsInstalled(gameDirectory))
                return "en-US";

            var json = File.ReadAllText(StatePath(gameDirectory));
            var state = JsonSerializer.Deserialize<TranslationState>(json);
            // The install state keeps short codes. Only "PT" is turned into a culture code here;
            // every other value gives "en-US".
            return state?.Language == "PT" ? "pt-BR" : "en-US";
        }
        catch
        {
            return "en-US";
        }
    }

    /// <summary>
    /// Lists languages from non-empty files named lang_&lt;code&gt;.data in gameDirectory/lang,
    /// keeping only codes shaped like xx-YY. For example, lang_pt-BR.data gives "pt-BR", because
    /// the [5..] slice drops the five characters of "lang_". Empty files and names such as
    /// lang_pt.data are skipped, and a missing folder gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> AvailableLanguages(string gameDirectory)
    {
        var langDirectory = Path.Combine(gameDirectory, "lang");
        if (!Directory.Exists(langDirectory))
            return Array.Empty<string>();

        return Directory.EnumerateFiles(langDirectory, "lang_*.data")
            .Where(path => new FileInfo(path).Length > 0)
            .Select(path => Path.GetFileNameWithoutExtension(path)[5..])
            .Where(code => Regex.IsMatch(code, @"^[a-z]{2}-[A-Z]{2}$"))
            .OrderBy(code => code)
            .ToArray();
    }

    /// <summary>
    /// Returns true only when pck-language.json holds a hash that equals the SHA-256 of configs.pck
    /// as it is now. Any later change to the pack's bytes makes the recorded language unverified,
    /// and missing files or any error give false.
    /// </summary>
    public static bool HasVerifiedLanguageOverride(string gameDirectory)
    {
        try
        {
            var statePath = Path.Combine(gameDirectory, StateDirectoryName, PckLanguageFileName);
            var packPath = Path.Combine(gameDirectory, "package", "configs.pck");
            if (!File.Exists(statePath) || !File.Exists(packPath))
                return false;

            var state = JsonSerializer.Deserialize<PckLanguageState>(File.ReadAllText(statePath));
            if (string.IsNullOrWhiteSpace(state?.PckSha256))
                return false;

            using var pack = File.OpenRead(packPath);
            // ToHexString produces upper-case hex, so the comparison ignores case.
            return string.Equals(Convert.ToHexString(SHA256.HashData(pack)), state.PckSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sets the language line of element_client.cfg inside configs.pck, re-reads the pack to
    /// confirm the change, and records the pack's new hash. The language must be one of
    /// AvailableLanguages, compared ignoring case, and is written exactly as passed in. Any failure
    /// restores configs.pck from a copy taken at the start and then rethrows.
    /// </summary>
    public async Task SetClientLanguageInPckAsync(string gameDirectory, string language, CancellationToken cancellationToken = default)
    {
        var available = AvailableLanguages(gameDirectory);
        if (!available.Contains(language, StringComparer.OrdinalIgnoreCase))
            throw new FileNotFoundException("Pacote lang_" + language + ".data não foi encontrado na pasta lang do jogo.");

        var pckPath = Path.Combine(gameDirectory, "package", "configs.pck");
        if (!File.Exists(pckPath))
            throw new FileNotFoundException("configs.pck não foi encontrado.", pckPath);

        var workDirectory = Path.Combine(Path.GetTempPath(), "DraveLix", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDirectory);
        // The .before-language-change.bak file beside the pack is made only once and never
        // overwritten, so it keeps the pack as it was before the first change. The rollback copy
        // in the temp folder covers only this call.
        var packBackupPath = pckPath + ".before-language-change.bak";
        var rollbackPath = Path.Combine(workDirectory, "configs.pck");
        try
        {
            File.Copy(pckPath, rollbackPath, false);
            if (!File.Exists(packBackupPath))
                File.Copy(pckPath, packBackupPath, false);

            WinPckInterop.ExtractElementConfig(pckPath, workDirectory);
            var configPath = Path.Combine(workDirectory, "element_client.cfg");
            if (!File.Exists(configPath))
                configPath = Path.Combine(workDirectory, "element", "element_client.cfg");
            if (!File.Exists(configPath))
                throw new FileNotFoundException("O WinPCK não devolveu element_client.cfg.");

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var encoding = Encoding.GetEncoding(936);
            var content = await File.ReadAllTextAsync(configPath, encoding, cancellationToken);
            // Group 1 is the key with its spacing, group 2 the value and group 3 the line ending,
            // so a replacement keeps the layout: "language = en-US\r\n" becomes "language =
            // pt-BR\r\n".
            var expression = new Regex(@"(?im)^([ \t]*language[ \t]*=[ \t]*)([^\r\n]*)(\r?\n|$)");
            if (!expression.IsMatch(content))
                throw new InvalidDataException("A linha language = não foi encontrada em element_client.cfg.");

            // The count of 1 rewrites only the first matching line, which is the same line the
            // check below reads.
            var updated = expression.Replace(content, match => match.Groups[1].Value + language + match.Groups[3].Value, 1);
            await File.WriteAllTextAsync(configPath, updated, encoding, cancellationToken);
            WinPckInterop.ReplaceElementConfig(configPath, pckPath);

            var verifyRoot = Path.Combine(workDirectory, "check");
            Directory.CreateDirectory(verifyRoot);
            // The pack is re-extracted to confirm the write landed: its first language line must
            // now hold the chosen language, whatever the spacing around "=".
            WinPckInterop.ExtractElementConfig(pckPath, verifyRoot);
            var verifyPath = Path.Combine(verifyRoot, "element_client.cfg");
            if (!File.Exists(verifyPath))
                verifyPath = Path.Combine(verifyRoot, "element", "element_client.cfg");
            var verifyContent = await File.ReadAllTextAsync(verifyPath, encoding, cancellationToken);
            // If the re-extracted cfg has no language line, group 2 is empty and the check fails.
            if (!string.Equals(expression.Match(verifyContent).Groups[2].Value, language, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O idioma gravado em configs.pck não corresponde ao idioma escolhido.");

            var stateDirectory = Path.Combine(gameDirectory, StateDirectoryName);
            Directory.CreateDirectory(stateDirectory);
            await using var changedPack = File.OpenRead(pckPath);
            // HasVerifiedLanguageOverride later compares this hash against the pack on disk.
            var changedHash = Convert.ToHexString(await SHA256.HashDataAsync(changedPack, cancellationToken));
            var pckLanguageState = new PckLanguageState(language, changedHash);
            await File.WriteAllTextAsync(Path.Combine(stateDirectory, PckLanguageFileName), JsonSerializer.Serialize(pckLanguageState), cancellationToken);
        }
        catch
        {
            // Cancellation and every other failure, including one after the pack was replaced, put
            // the original bytes back before the exception continues.
            if (File.Exists(rollbackPath))
                File.Copy(rollbackPath, pckPath, true);
            throw;
        }
        finally
        {
            try { if (Directory.Exists(workDirectory)) Directory.Delete(workDirectory, true); } catch { }
        }
    }

    /// <summary>
    /// Accepts only "PT", "ES" or "IT", which select the pt-BR, es-ES or it-IT package folder, and
    /// copies every file in that folder into the game directory at the same relative path. Returns
    /// the number of files recorded in the state.
    /// </summary>
    public async Task<int> InstallAsync(string gameDirectory, string language, CancellationToken cancellationToken = default)
    {
        if (language != "PT" && language != "ES" && language != "IT")
            throw new ArgumentException("Idioma sem pacote de tradução.", nameof(language));

        var packageName = language switch
        {
            "PT" => "pt-BR",
            "ES" => "es-ES",
            _ => "it-IT"
        };
        var packageDirectory = PackageDirectory(gameDirectory, packageName);
        if (!Directory.Exists(packageDirectory))
            throw new DirectoryNotFoundException("Pacote de tradução não encontrado em:\n" + packageDirectory);

        var files = Directory.EnumerateFiles(packageDirectory, "*", SearchOption.AllDirectories).ToList();
        if (files.Count == 0)
            throw new InvalidDataException("A pasta do pacote de tradução está vazia.");

        // A translation already in place is removed first, so the backups below are taken from
        // the original files and not from that translation.
        if (IsInstalled(gameDirectory))
            await RemoveAsync(gameDirectory, cancellationToken);

        var stateDirectory = Path.Combine(gameDirectory, StateDirectoryName);
        var backupDirectory = Path.Combine(stateDirectory, BackupDirectoryName);
        Directory.CreateDirectory(stateDirectory);
        Directory.CreateDirectory(backupDirectory);
        // The short code is stored rather than the folder name; GetInstalledLanguage depends on
        // "PT" being stored here.
        var state = new TranslationState { Language = language };

        try
        {
            foreach (var source in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(packageDirectory, source);
                // Both targets go through SafeCombine, so a package path that leads outside the
                // game or backup folder stops the install with InvalidDataException.
                var destination = SafeCombine(gameDirectory, relative);
                var backup = SafeCombine(backupDirectory, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Only files that existed before the install get backed up.
                var hadOriginal = File.Exists(destination);
                if (hadOriginal)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(destination, backup, true);
                }

                // Paths are stored with '/' so the state file stays the same across separators;
                // SafeCombine converts them back. The file is recorded before it is overwritten, so
                // a copy that fails midway can still be undone.
                state.Files.Add(new TranslationFile(relative.Replace('\\', '/'), hadOriginal));
                File.Copy(source, destination, true);
            }
        }
        finally
        {
            // The state file is written even when the install stops partway, so that RemoveAsync
            // can restore the files already overwritten.
            if (state.Files.Count > 0)
                await File.WriteAllTextAsync(StatePath(gameDirectory), JsonSerializer.Serialize(state, new JsonSerializerOptions
                {
                    WriteIndented = true
                }), CancellationToken.None);
        }

        return state.Files.Count;
    }

    /// <summary>
    /// Undoes what the state file records: each file that had an original gets its backup copied
    /// back, and each file that did not is deleted if it is still present. The work is synchronous
    /// and the returned Task is already complete. With no state file it returns 0 and changes
    /// nothing.
    /// </summary>
    public Task<int> RemoveAsync(string gameDirectory, CancellationToken cancellationToken = default)
    {
        var statePath = StatePath(gameDirectory);
        if (!File.Exists(statePath))
            return Task.FromResult(0);

        var state = JsonSerializer.Deserialize<TranslationState>(File.ReadAllText(statePath)) ?? new TranslationState();
        var backupDirectory = Path.Combine(gameDirectory, StateDirectoryName, BackupDirectoryName);

        foreach (var file in state.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = SafeCombine(gameDirectory, file.Path);
            var backup = SafeCombine(backupDirectory, file.Path);
            if (file.HadOriginal)
            {
                if (!File.Exists(backup))
                    throw new FileNotFoundException("Backup original ausente: " + file.Path, backup);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(backup, destination, true);
            }
            else if (File.Exists(destination))
            {
                File.Delete(destination);
            }
        }

        // The state file is deleted only after every entry has been handled, and this deletion is
        // what makes IsInstalled turn false.
        File.Delete(statePath);
        if (Directory.Exists(backupDirectory))
            Directory.Delete(backupDirectory, true);

        return Task.FromResult(state.Files.Count);
    }

    private static string StatePath(string gameDirectory)
    {
        return Path.Combine(gameDirectory, StateDirectoryName, StateFileName);
    }

    /// <summary>
    /// Resolves relativePath under rootDirectory, converting '/' to the platform separator, and
    /// rejects any result outside the root, comparing without regard to case. The root gets one
    /// trailing separator so that C:\Game does not accept C:\GameX\a. With root C:\Game, "../x"
    /// resolves to C:\x and throws, while "data/a.txt" gives C:\Game\data\a.txt.
    /// </summary>
    private static string SafeCombine(string rootDirectory, string relativePath)
    {
        var fullRoot = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(Path.Combine(fullRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("O pacote de tradução contém um caminho inválido.");

        return combined;
    }

    /// <summary>
    /// Serialized into translation-state.json; Language defaults to "PT" when the JSON omits it.
    /// </summary>
    private sealed class TranslationState
    {
        public string Language { get; set; } = "PT";
        public List<TranslationFile> Files { get; set; } = new();
    }

    private sealed record TranslationFile(string Path, bool HadOriginal);
    /// <summary>
    /// PckSha256 is optional so a state file without a hash still deserializes;
    /// HasVerifiedLanguageOverride treats that case as unverified.
    /// </summary>
    private sealed record PckLanguageState(string Language, string? PckSha256 = null);
}
