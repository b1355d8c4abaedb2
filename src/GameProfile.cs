using System.IO;
using System.Text.Json.Serialization;

namespace DraveLix.Wpf;

/// <summary>One game of the catalog, as saved in games.json.</summary>
public sealed class GameProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    public string InstallDirectory { get; set; } = "";
    public string ManifestUrl { get; set; } = "";
    public string ManifestSignatureUrl { get; set; } = "";
    public bool RequireManifestSignature { get; set; }
    public string ContentRootUrl { get; set; } = "";
    public string LauncherRootUrl { get; set; } = "";
    public string Executable { get; set; } = "";
    public string RequiredExecutable { get; set; } = "";
    public string Background { get; set; } = "";
    public string Icon { get; set; } = "";
    public string PatchNotesUrl { get; set; } = "";
    public int MinimumPatchNotesVersion { get; set; }
    public bool SupportsLanguages { get; set; }
    public string DiscordState { get; set; } = "";
    /// <summary>
    /// The first game's default profile never sets it, so a profile is configured unless its
    /// entry says otherwise.
    /// </summary>
    public bool IsConfigured { get; set; } = true;
    public string DataDirectory { get; set; } = "";

    [JsonIgnore]
    public Uri ManifestUri => new(ManifestUrl, UriKind.Absolute);
    [JsonIgnore]
    public Uri ContentRootUri => new(ContentRootUrl, UriKind.Absolute);
    [JsonIgnore]
    public Uri LauncherRootUri => new(LauncherRootUrl, UriKind.Absolute);
    [JsonIgnore]
    public Uri? PatchNotesUri => Uri.TryCreate(PatchNotesUrl, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>
    /// An unconfigured profile may leave its URLs empty; every other rule holds for all profiles.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Name))
            throw new InvalidDataException("games.json contém um jogo sem id ou nome.");
        // DataDirectory becomes one folder under the storage root, so anything that could name
        // another place (a rooted path, a separator, "..") is refused.
        if (string.IsNullOrWhiteSpace(DataDirectory) || DataDirectory is "." or ".." ||
            DataDirectory.IndexOfAny([.. Path.GetInvalidFileNameChars(), '/', '\\']) >= 0)
            throw new InvalidDataException("Pasta de dados inválida para o jogo " + Id + ".");
        if (IsConfigured && new[] { ManifestUrl, ContentRootUrl, LauncherRootUrl }
                .Any(url => !Uri.TryCreate(url, UriKind.Absolute, out _)))
            throw new InvalidDataException("URLs de atualização inválidas para o jogo " + Id + ".");
    }

    public string ResolveDataDirectory(string storageRoot) => Path.Combine(storageRoot, DataDirectory);

    public string ResolveInstallDirectory(string launcherDirectory) => string.IsNullOrWhiteSpace(InstallDirectory)
        ? GameCatalog.GetDefaultInstallDirectory(this)
        : Path.GetFullPath(InstallDirectory, launcherDirectory);
}
