/*
 * Stores launcher preferences as indented JSON in settings.json under the game storage root. Load
 * returns defaults when the file is missing or unreadable, and Save writes the whole object, so
 * changing one setting means load, edit and save, as SetLauncherLanguage does.
 */
using System.IO;
using System.Text.Json;

namespace DraveLix.Wpf;

public sealed class LauncherSettings
{
    public bool FirstRunCompleted { get; set; }
    public bool SoundsEnabled { get; set; } = true;
    public bool LaunchAfterUpdate { get; set; }
    public bool CloseAfterGameLaunch { get; set; }
    public bool StartWithWindows { get; set; }
    public bool DiscordPresenceEnabled { get; set; } = true;
    /// <summary>
    /// Defaults to the current UI culture, normalized to a supported code; a value in the file
    /// replaces it.
    /// </summary>
    public string LauncherLanguage { get; set; } = LauncherLocalizationService.Normalize(System.Globalization.CultureInfo.CurrentUICulture.Name);
    public int DownloadLimitKbps { get; set; }

    private static string SettingsPath => Path.Combine(GameCatalog.StorageRoot, "settings.json");

    /// <summary>
    /// Write failures are logged and swallowed, so the caller continues with the language unsaved.
    /// </summary>
    public static void SetLauncherLanguage(string code)
    {
        try
        {
            var settings = Load();
            settings.LauncherLanguage = LauncherLocalizationService.Normalize(code);
            settings.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Error("Salvar idioma escolhido no instalador", ex);
        }
    }

    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Corrupt preferences are diagnosed and replaced
            // without interrupting startup.
            LauncherLog.Error("Carregar preferências", ex);
        }

        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(GameCatalog.StorageRoot);
        var temp = SettingsPath + ".part";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // Writing a .part file first and then moving it over settings.json leaves the old file
        // intact if writing fails.
        File.Move(temp, SettingsPath, true);
    }
}
