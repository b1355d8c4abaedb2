/*
 * Describes the JSON manifest that lists a game's files and, optionally, a launcher release.
 * System.Text.Json fills these classes using the camel-case names in the attributes, and any
 * property missing from the JSON keeps its default: an empty string, zero or an empty list. Each
 * ManifestFile pairs a relative path with its download URL, SHA-256 and size. LauncherRelease
 * chooses between a plain download and an installer through its computed properties.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraveLix.Wpf;

public sealed class GameManifest
{
    [JsonPropertyName("game")]
    public string Game { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("fileCount")]
    public int FileCount { get; set; }

    [JsonPropertyName("totalSize")]
    public long TotalSize { get; set; }

    [JsonPropertyName("launcher")]
    public LauncherRelease? Launcher { get; set; }

    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = new();
}

public sealed class LauncherRelease
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("installerUrl")]
    public string InstallerUrl { get; set; } = "";

    [JsonPropertyName("installerSha256")]
    public string InstallerSha256 { get; set; } = "";

    [JsonPropertyName("installerSize")]
    public long InstallerSize { get; set; }

    /// <summary>
    /// The installer is used only when all three of its fields are usable: a non-blank URL, a
    /// positive size and a hash of exactly 64 characters. Otherwise every Effective value falls
    /// back to the plain download's fields, so URL, size and hash always switch together.
    /// </summary>
    [JsonIgnore]
    public bool HasInstaller => !string.IsNullOrWhiteSpace(InstallerUrl) && InstallerSize > 0 && InstallerSha256.Length == 64;
    [JsonIgnore]
    public string EffectiveUrl => HasInstaller ? InstallerUrl : Url;
    [JsonIgnore]
    public long EffectiveSize => HasInstaller ? InstallerSize : Size;
    [JsonIgnore]
    public string EffectiveSha256 => HasInstaller ? InstallerSha256 : Sha256;
}

public sealed class ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }
}
