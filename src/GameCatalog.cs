/*
 * GameCatalog keeps the launcher's list of game profiles as JSON in a per-user storage folder,
 * which is picked lazily by testing candidate folders until one accepts a write. Load copies a
 * catalog from the launcher directory when the user has none, seeds two built-in profiles when no
 * catalog exists, and patches specific stale or blank values on those profiles. It then makes
 * relative install directories absolute and writes the file back once, only if something changed.
 * Finally it validates every profile, creates its data folder and rejects duplicate ids. The first
 * access to StorageRoot can throw IOException when no candidate folder is writable.
 */
using System.IO;
using System.Text.Json;

namespace DraveLix.Wpf;

public static class GameCatalog
{
    private const string OblarexBackground = "pack://application:,,,/Assets/Games/sso-oblarex/background.png";
    private const string AuraKingdomIcon = "pack://application:,,,/Assets/Games/aura-kingdom-oblarex/icon.png";
    private const string AuraKingdomBackground = "pack://application:,,,/Assets/Games/aura-kingdom-oblarex/background.png";

    /// <summary>
    /// Indented output keeps games.json readable by hand, and case-insensitive property names let
    /// hand-edited casing still bind when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Lazy runs the probing once, on the first StorageRoot access; with the default thread-safety
    /// mode a thrown exception is cached and rethrown on later accesses.
    /// </summary>
    private static readonly Lazy<string> ResolvedStorageRoot =
        new(ResolveStorageRoot);

    public static string StorageRoot => ResolvedStorageRoot.Value;
    /// <summary>
    /// For example "C:\Users\&lt;user&gt;\Games\Oblarex Games"; other profiles install under this
    /// root, and Load also uses it for "." install paths.
    /// </summary>
    public static string DefaultGamesRoot
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "Oblarex Games");

    /// <summary>
    /// Only the "sso-oblarex" id installs at the root of the system drive, for example "C:\Saint
    /// Seiya Online". Every other game goes under DefaultGamesRoot in its DataDirectory.
    /// </summary>
    public static string GetDefaultInstallDirectory(GameProfile profile)
    {
        if (!string.Equals(profile.Id, "sso-oblarex", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(DefaultGamesRoot, profile.DataDirectory);
        }

        // GetPathRoot turns "C:\Windows\system32" into "C:\", giving "C:\Saint Seiya Online"; the
        // literal is the fallback if no root is found.
        var driveRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        return Path.Combine(driveRoot, "Saint Seiya Online");
    }

    public static string CatalogPath => Path.Combine(StorageRoot, "games.json");

    /// <summary>
    /// Candidates are tried in order and the first one that passes a create, write and delete round
    /// trip wins, so Documents is preferred and the temp folder is the last resort.
    /// </summary>
    private static string ResolveStorageRoot()
    {
        var candidates = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oblarex Games"),
            Path.Combine(Path.GetTempPath(), "Oblarex Games")
        };

        // GetFolderPath returns an empty string for a folder that is unavailable, and such
        // candidates are skipped here.
        foreach (var candidate in candidates.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            // "Oblarex Games" is appended only when the candidate does not already end with it. That
            // way both Documents and the other candidates end in a single "Oblarex Games" folder.
            var storageRoot = candidate.EndsWith("Oblarex Games", StringComparison.OrdinalIgnoreCase)
                ? candidate
                : Path.Combine(candidate, "Oblarex Games");
            try
            {
                Directory.CreateDirectory(storageRoot);
                // Process id plus a GUID keeps concurrent launcher instances from colliding on the
                // same probe file.
                var testPath = Path.Combine(storageRoot,
                    $".write-test-{Environment.ProcessId}-{Guid.NewGuid():N}.tmp");
                File.WriteAllText(testPath, "ok");
                File.Delete(testPath);
                return Path.GetFullPath(storageRoot);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"Armazenamento indisponível em '{storageRoot}': {ex.Message}");
            }
        }

        throw new IOException(
            "Não foi possível encontrar uma pasta gravável para os dados do DraveLix.");
    }

    /// <summary>
    /// Serializes into a ".part" file first and then moves it over games.json with overwrite, so a
    /// write that fails partway leaves the previous catalog intact.
    /// </summary>
    public static void Save(IEnumerable<GameProfile> profiles)
    {
        Directory.CreateDirectory(StorageRoot);
        var temporaryPath = CatalogPath + ".part";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(profiles, JsonOptions));
        File.Move(temporaryPath, CatalogPath, true);
    }

    /// <summary>
    /// launcherDirectory serves three purposes: the source for migrating a catalog, the base for
    /// resolving relative install paths, and one of the protected roots.
    /// </summary>
    public static IReadOnlyList<GameProfile> Load(string launcherDirectory)
    {
        Directory.CreateDirectory(StorageRoot);
        var userCatalog = CatalogPath;
        var legacyCatalog = Path.Combine(launcherDirectory, "games.json");
        // Migration only happens when the user catalog is missing; if the copy fails, the code
        // falls through to seeding defaults because userCatalog still does not exist.
        if (!File.Exists(userCatalog) && File.Exists(legacyCatalog))
        {
            try { File.Copy(legacyCatalog, userCatalog); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { LauncherLog.Error("Migrar catálogo de jogos", ex); }
        }
        List<GameProfile> profiles;
        if (File.Exists(userCatalog))
        {
            // JSON parse errors are not caught and propagate out of Load; a file containing only
            // "null" becomes an empty list.
            profiles = JsonSerializer.Deserialize<List<GameProfile>>(
                File.ReadAllText(userCatalog), JsonOptions) ?? [];
        }
        else
        {
            profiles =
            [
                CreateOblarexProfile(),
                CreateAuraKingdomProfile()
            ];
            // A failed write is only logged and the seeded profiles are still returned; the later
            // pass rewrites the file anyway because the seeded Oblarex install directory is blank.
            try { File.WriteAllText(userCatalog, JsonSerializer.Serialize(profiles, JsonOptions)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { LauncherLog.Error("Criar catálogo de jogos", ex); }
        }

        // A catalog file holding an empty list or null still yields one Oblarex profile, so Load
        // never returns an empty list.
        if (profiles.Count == 0)
        {
            profiles.Add(CreateOblarexProfile());
        }

        // All patches below set this flag so the catalog is written back once at the end instead
        // of once per change.
        var changed = false;
        // The Aura Kingdom profile is appended whenever no profile has its id, even if the user
        // removed it from the file.
        if (!profiles.Any(profile =>
                string.Equals(profile.Id, "aura-kingdom-oblarex", StringComparison.OrdinalIgnoreCase)))
        {
            profiles.Add(CreateAuraKingdomProfile());
            changed = true;
        }

        foreach (var oblarex in profiles.Where(profile =>
                     string.Equals(profile.Id, "sso-oblarex", StringComparison.OrdinalIgnoreCase)))
        {
            var oldDefaultPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Games",
                "Oblarex Games",
                "Saint Seiya Online");
            // Relative paths resolve against launcherDirectory, so "." becomes the launcher folder
            // itself; that folder is a protected root and the path is reset, for example to
            // "C:\Saint Seiya Online".
            if (string.IsNullOrWhiteSpace(oblarex.InstallDirectory) ||
                string.Equals(
                    Path.GetFullPath(oblarex.InstallDirectory, launcherDirectory),
                    Path.GetFullPath(oldDefaultPath),
                    StringComparison.OrdinalIgnoreCase) ||
                IsUnsafeInstallDirectory(Path.GetFullPath(oblarex.InstallDirectory, launcherDirectory), launcherDirectory))
            {
                oblarex.InstallDirectory = GetDefaultInstallDirectory(oblarex);
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(oblarex.Executable) ||
                oblarex.Executable.Equals("Game.exe", StringComparison.OrdinalIgnoreCase))
            {
                oblarex.Executable = "bin/start.bat";
                changed = true;
            }
            if (string.Equals(
                    oblarex.ContentRootUrl,
                    "https://games-portal.example/Launcher/Cliente/",
                    StringComparison.OrdinalIgnoreCase))
            {
                oblarex.ContentRootUrl = "https://games-portal.example/Launcher/seiya/Cliente/";
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(oblarex.DataDirectory))
            {
                oblarex.DataDirectory = "Saint Seiya Online";
                changed = true;
            }
            if (string.Equals(
                    oblarex.Background,
                    "pack://application:,,,/background.png",
                    StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(oblarex.Background))
            {
                oblarex.Background = OblarexBackground;
                changed = true;
            }
        }

        // Matching on the name as well as the id means any profile whose name contains "Aura
        // Kingdom" gets these patches; a null name does not match.
        foreach (var aura in profiles.Where(profile =>
                     string.Equals(profile.Id, "aura-kingdom-oblarex", StringComparison.OrdinalIgnoreCase) ||
                     (profile.Name?.Contains("Aura Kingdom", StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            if (string.IsNullOrWhiteSpace(aura.DataDirectory))
            {
                aura.DataDirectory = "Aura Kingdom";
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(aura.Icon) ||
                aura.Icon.Equals("pack://application:,,,/Assets/CollapseReference/icon.png",
                    StringComparison.OrdinalIgnoreCase))
            {
                aura.Icon = AuraKingdomIcon;
                changed = true;
            }
            // A background equal to the Oblarex image is also replaced, so Aura Kingdom never
            // shows the other game's art.
            if (string.IsNullOrWhiteSpace(aura.Background) ||
                aura.Background.Equals("pack://application:,,,/background.png",
                    StringComparison.OrdinalIgnoreCase) ||
                aura.Background.Equals(OblarexBackground, StringComparison.OrdinalIgnoreCase))
            {
                aura.Background = AuraKingdomBackground;
                changed = true;
            }
        }

        var programFiles = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        // This is a plain string prefix test, so a launcher under "C:\Program Files (x86)" also
        // counts as being under "C:\Program Files".
        var launcherUnderProgramFiles = Path.GetFullPath(launcherDirectory)
            .StartsWith(programFiles, StringComparison.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            // Blank and already rooted paths are left alone. For example, "." with the launcher
            // under Program Files becomes DefaultGamesRoot\Aura Kingdom, while "games\x" becomes
            // launcherDirectory\games\x.
            if (!string.IsNullOrWhiteSpace(profile.InstallDirectory) && !Path.IsPathRooted(profile.InstallDirectory))
            {
                profile.InstallDirectory = profile.InstallDirectory == "." && launcherUnderProgramFiles
                    ? Path.Combine(DefaultGamesRoot, profile.DataDirectory)
                    : Path.GetFullPath(Path.Combine(launcherDirectory, profile.InstallDirectory));
                changed = true;
            }
        }

        // A failed write-back is only logged; the patched profiles are still used for this
        // session.
        if (changed)
        {
            try { File.WriteAllText(userCatalog, JsonSerializer.Serialize(profiles, JsonOptions)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { LauncherLog.Error("Atualizar catálogo de jogos", ex); }
        }

        // Exceptions from Validate propagate and abort Load after the catalog may already have
        // been rewritten.
        foreach (var profile in profiles)
        {
            profile.Validate();
            // The folder that ResolveDataDirectory returns for StorageRoot is created for each
            // profile before the duplicate check runs.
            Directory.CreateDirectory(profile.ResolveDataDirectory(StorageRoot));
        }

        // Ids are compared ignoring case, so "SSO-Oblarex" and "sso-oblarex" count as duplicates. This
        // check runs after the catalog has already been saved and the data folders created.
        if (profiles.Select(profile => profile.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != profiles.Count)
        {
            throw new InvalidDataException("games.json contém ids de jogos duplicados.");
        }

        return profiles;
    }

    /// <summary>
    /// The empty InstallDirectory is intentional input for Load's Oblarex pass, which replaces a
    /// blank value with GetDefaultInstallDirectory's drive-root path.
    /// </summary>
    private static GameProfile CreateOblarexProfile()
        => new()
        {
            Id = "sso-oblarex",
            Name = "Saint Seiya Online - Oblarex",
            ShortName = "SSO" ,
            InstallDirectory = "",
            ManifestUrl = "https://games-portal.example/Launcher/manifest.json",
            ContentRootUrl = "https://games-portal.example/Launcher/seiya/Cliente/",
            LauncherRootUrl = "https://games-portal.example/Launcher/",
            Executable = "bin/start.bat",
            RequiredExecutable = "bin/seiya.exe",
            Background = OblarexBackground,
            Icon = "pack://application:,,,/Assets/CollapseReference/icon.png",
            PatchNotesUrl = "https://games-portal.example/patch-notes",
            MinimumPatchNotesVersion = 116,
            SupportsLanguages = true,
            DiscordState = "Saint Seiya Online - Oblarex",
            DataDirectory = "Saint Seiya Online"
        };

    /// <summary>
    /// Returns true when the full path, with trailing separators trimmed, equals or lies inside
    /// Windows, Program Files, Program Files (x86) or the launcher folder. For example "C:\Program
    /// Files\Game\" becomes "C:\Program Files\Game" and matches. A blank path returns false.
    /// </summary>
    public static bool IsUnsafeInstallDirectory(string directory, string launcherDirectory)
   {
       if (string.IsNullOrWhiteSpace(directory))
       {
           return false;
       }

       var candidate = Path.GetFullPath(directory).TrimEnd(
           Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
       var protectedRoots = new[]
       {
           Environment.GetFolderPath(Environment.SpecialFolder.Windows),
           Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
           Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
           launcherDirectory
       };
       return protectedRoots.Where(path => !string.IsNullOrWhiteSpace(path))
           .Any(root => PathStartsWith(candidate, root));
   }

    /// <summary>
    /// The caller must pass an already normalized path; only the root is normalized here. The
    /// appended separator stops "C:\GamesX" from counting as inside "C:\Games", and the comparison
    /// ignores case.
    /// </summary>
    internal static bool PathStartsWith(string path, string root)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return path.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(normalizedRoot + Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The URLs are empty and IsConfigured is false. The blank InstallDirectory stays blank,
    /// because Load's relative-path pass skips blank values.
    /// </summary>
    private static GameProfile CreateAuraKingdomProfile()
        => new()
        {
            Id = "aura-kingdom-oblarex",
            Name = "Aura Kingdom Oblarex",
            ShortName = "AKD",
            InstallDirectory = "",
            ManifestUrl = "",
            ContentRootUrl = "",
            LauncherRootUrl = "",
            Executable = "launcher.exe",
            Background = AuraKingdomBackground,
            Icon = AuraKingdomIcon,
            PatchNotesUrl = "",
            SupportsLanguages = false,
            DiscordState = "Aura Kingdom Oblarex",
            IsConfigured = false,
            DataDirectory = "Aura Kingdom"
        };
}
