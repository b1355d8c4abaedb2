/*
 * Holds the launcher's translated strings and switches the active language. Each supported
 * language has a fixed position in one list, and every text key stores one string per language at
 * that same position. Apply normalizes a requested code, copies the matching string for every key
 * into the application's resource dictionary and sets the UI culture. The indexer reads single
 * strings for the current language from code. Normalize is static, so settings can pick a
 * supported default without an instance.
 */
using System.Globalization;
using System.Windows;

namespace DraveLix.Wpf;

/// <summary>
/// Pairs a culture code with the name shown for it, written in that language itself.
/// </summary>
public sealed record LauncherLanguage(string Code, string Name);

/// <summary>
/// Keeps the current language as instance state; the text table and language list are shared
/// statics.
/// </summary>
public sealed class LauncherLocalizationService
{
    /// <summary>
    /// The order here is the index into every Texts array: pt-BR is 0, en-US 1, es-ES 2, fr-FR 3,
    /// pl-PL 4, th-TH 5. Adding a language means appending a string to each Texts entry at the same
    /// position, or lookups for it will run past the array end.
    /// </summary>
    public static IReadOnlyList<LauncherLanguage> Languages { get; } =
    [
        new("pt-BR", "Português (Brasil)"),
        new("en-US", "English"),
        new("es-ES", "Español"),
        new("fr-FR", "Français"),
        new("pl-PL", "Polski"),
        new("th-TH", "ไทย")
    ];

    /// <summary>
    /// Maps a resource key to its translations in Languages order. Keys compare ordinally, so
    /// lookups are case-sensitive and must match the resource names exactly. Every array needs six
    /// entries; a shorter one throws IndexOutOfRangeException when Apply or the indexer reaches a
    /// missing position.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = new(StringComparer.Ordinal)
    {
        ["Settings.Title"] =
        [
            "CONFIGURAÇÕES DO CLIENTE", "CLIENT SETTINGS", "CONFIGURACIÓN DEL CLIENTE", "PARAMÈTRES DU CLIENT", "USTAWIENIA KLIENTA", "การตั้งค่าไคลเอนต์"
        ],
        ["Settings.Subtitle"] =
        [
            "Gerencie a instalação, os arquivos e as preferências do launcher.", "Manage installation, files and launcher preferences.",
            "Administra la instalación, los archivos y las preferencias.", "Gérez l’installation, les fichiers et les préférences.", "Zarządzaj instalacją, plikami i ustawieniami launchera.", "จัดการการติดตั้ง ไฟล์ และการตั้งค่าลอนเชอร์"
        ],
        ["Settings.Repair"] = ["REPARAR JOGO", "REPAIR GAME", "REPARAR JUEGO", "RÉPARER LE JEU", "NAPRAW GRĘ", "ซ่อมแซมเกม"],
        ["Settings.RepairDesc"] =
        [
            "Verifica todos os arquivos e baixa somente os ausentes ou danificados.", "Checks every file and downloads only missing or damaged ones.", "Comprueba todos los archivos y descarga solo los dañados o ausentes.", "Vérifie tous les fichiers et télécharge uniquement ceux manquants ou endommagés.", "Sprawdza wszystkie pliki i pobiera tylko brakujące lub uszkodzone.", "ตรวจสอบไฟล์ทั้งหมดและดาวน์โหลดเฉพาะไฟล์ที่หายหรือเสียหาย"
        ],
        ["Settings.Folder"] = ["ALTERAR PASTA DO JOGO", "CHANGE GAME FOLDER", "CAMBIAR CARPETA DEL JUEGO", "CHANGER LE DOSSIER DU JEU", "ZMIEŃ FOLDER GRY", "เปลี่ยนโฟลเดอร์เกม"],
        ["Settings.FolderDesc"] =
        [
            "Escolha onde este jogo está instalado ou será baixado.", "Choose where this game is installed or will be downloaded.", "Elige dónde está instalado o se descargará el juego.", "Choisissez où le jeu est installé ou sera téléchargé.", "Wybierz miejsce instalacji lub pobierania gry.", "เลือกตำแหน่งติดตั้งหรือดาวน์โหลดเกม"
        ],
        ["Settings.Cache"] = ["LIMPAR CACHE E PARCIAIS", "CLEAR CACHE AND PARTIALS", "LIMPIAR CACHÉ Y PARCIALES", "VIDER LE CACHE ET LES PARTIELS", "WYCZYŚĆ PAMIĘĆ I PLIKI CZĘŚCIOWE", "ล้างแคชและไฟล์บางส่วน"],
        ["Settings.CacheDesc"] =
        [
            "Remove o cache de verificação e downloads incompletos.", "Removes verification cache and incomplete downloads.", "Elimina la caché de verificación y descargas incompletas.", "Supprime le cache de vérification et les téléchargements incomplets.", "Usuwa pamięć weryfikacji i niedokończone pobierania.", "ล้างแคชตรวจสอบและดาวน์โหลดที่ไม่สมบูรณ์"
        ],
        ["Settings.Log"] = ["ABRIR LOG DE ERROS", "OPEN ERROR LOG", "ABRIR REGISTRO DE ERRORES", "OUVRIR LE JOURNAL D’ERREURS", "OTWÓRZ DZIENNIK BŁĘDÓW", "เปิดบันทึกข้อผิดพลาด"],
        ["Settings.LogDesc"] =
        [
            "Abre o arquivo de log para consultar falhas do launcher.", "Opens the log file to review launcher failures.", "Abre el registro para consultar fallos del launcher.", "Ouvre le journal pour consulter les erreurs du launcher.", "Otwiera dziennik błędów launchera.", "เปิดไฟล์บันทึกเพื่อตรวจสอบข้อผิดพลาด"
        ],
        ["Settings.Preferences"] = ["PREFERÊNCIAS", "PREFERENCES", "PREFERENCIAS", "PRÉFÉRENCES", "PREFERENCJE", "การตั้งค่า"],
        ["Settings.LaunchAfter"] = ["Iniciar o jogo após atualizar", "Launch game after updating", "Iniciar el juego tras actualizar", "Lancer le jeu après la mise à jour", "Uruchom grę po aktualizacji", "เปิดเกมหลังอัปเดต"],
        ["Settings.CloseAfter"] = ["Fechar launcher ao iniciar", "Close launcher after launch", "Cerrar launcher al iniciar", "Fermer le launcher au démarrage", "Zamknij launcher po uruchomieniu", "ปิดลอนเชอร์หลังเปิดเกม"],
        ["Settings.StartWindows"] = ["Iniciar com o Windows", "Start with Windows", "Iniciar con Windows", "Démarrer avec Windows", "Uruchom z Windows", "เริ่มพร้อม Windows"],
        ["Settings.Sounds"] = ["Sons", "Sounds", "Sonidos", "Sons", "Dźwięki", "เสียง"],
        ["Settings.Discord"] = ["Discord", "Discord", "Discord", "Discord", "Discord", "Discord"],
        ["Settings.Language"] = ["IDIOMA DO LAUNCHER", "LAUNCHER LANGUAGE", "IDIOMA DEL LAUNCHER", "LANGUE DU LAUNCHER", "JĘZYK LAUNCHERA", "ภาษาของลอนเชอร์"],
        ["Settings.Limit"] = ["LIMITE DE DOWNLOAD (KB/s)", "DOWNLOAD LIMIT (KB/s)", "LÍMITE DE DESCARGA (KB/s)", "LIMITE DE TÉLÉCHARGEMENT (KB/s)", "LIMIT POBIERANIA (KB/s)", "จำกัดการดาวน์โหลด (KB/s)"],
        ["Settings.Unlimited"] = ["Use 0 para velocidade ilimitada", "Use 0 for unlimited speed", "Usa 0 para velocidad ilimitada", "Utilisez 0 pour une vitesse illimitée", "Użyj 0 dla braku limitu", "ใช้ 0 สำหรับความเร็วไม่จำกัด"],
        ["Settings.Restore"] = ["RESTAURAR PASTA PADRÃO", "RESTORE DEFAULT FOLDER", "RESTAURAR CARPETA PREDETERMINADA", "RESTAURER LE DOSSIER PAR DÉFAUT", "PRZYWRÓĆ DOMYŚLNY FOLDER", "คืนค่าโฟลเดอร์เริ่มต้น"],
        ["Settings.Save"] = ["SALVAR PREFERÊNCIAS", "SAVE PREFERENCES", "GUARDAR PREFERENCIAS", "ENREGISTRER", "ZAPISZ USTAWIENIA", "บันทึกการตั้งค่า"],
        ["Settings.Status"] = ["Escolha uma opção para gerenciar o cliente.", "Choose an option to manage the client.", "Elige una opción para administrar el cliente.", "Choisissez une option pour gérer le client.", "Wybierz opcję zarządzania klientem.", "เลือกตัวเลือกเพื่อจัดการไคลเอนต์"],
        ["FirstRun.Welcome"] = ["BEM-VINDO AO DRAVELIX", "WELCOME TO DRAVELIX", "BIENVENIDO A DRAVELIX", "BIENVENUE DANS DRAVELIX", "WITAJ W DRAVELIX", "ยินดีต้อนรับสู่ DRAVELIX"],
        ["FirstRun.Description"] = [
            "Escolha onde o Saint Seiya Online está instalado ou será baixado. O launcher verificará instalações existentes antes de iniciar.",
            "Choose where Saint Seiya Online is installed or will be downloaded. Existing files will be verified first.",
            "Elige dónde está instalado o se descargará Saint Seiya Online. Se verificarán los archivos existentes.",
            "Choisissez où Saint Seiya Online est installé ou sera téléchargé. Les fichiers existants seront vérifiés.",
            "Wybierz miejsce instalacji lub pobierania Saint Seiya Online. Istniejące pliki zostaną sprawdzone.",
            "เลือกตำแหน่งติดตั้งหรือดาวน์โหลด Saint Seiya Online ระบบจะตรวจสอบไฟล์ที่มีอยู่ก่อน"
        ],
        ["FirstRun.Folder"] = ["PASTA DO JOGO", "GAME FOLDER", "CARPETA DEL JUEGO", "DOSSIER DU JEU", "FOLDER GRY", "โฟลเดอร์เกม"],
        ["FirstRun.Existing"] = ["JÁ TEM O JOGO BAIXADO?", "ALREADY HAVE THE GAME?", "¿YA TIENES EL JUEGO?", "JEU DÉJÀ TÉLÉCHARGÉ ?", "MASZ JUŻ GRĘ?", "มีเกมอยู่แล้วหรือไม่?"],
        ["Common.ChangeFolder"] = ["ALTERAR PASTA", "CHANGE FOLDER", "CAMBIAR CARPETA", "CHANGER LE DOSSIER", "ZMIEŃ FOLDER", "เปลี่ยนโฟลเดอร์"],
        ["Common.Continue"] = ["CONTINUAR", "CONTINUE", "CONTINUAR", "CONTINUER", "KONTYNUUJ", "ดำเนินการต่อ"],
        ["Common.Later"] = ["MAIS TARDE", "LATER", "MÁS TARDE", "PLUS TARD", "PÓŹNIEJ", "ภายหลัง"],
        ["Common.UpdateNow"] = ["ATUALIZAR AGORA", "UPDATE NOW", "ACTUALIZAR AHORA", "METTRE À JOUR", "AKTUALIZUJ TERAZ", "อัปเดตตอนนี้"],
        ["Common.InstallNow"] = ["INSTALAR AGORA", "INSTALL NOW", "INSTALAR AHORA", "INSTALLER", "ZAINSTALUJ TERAZ", "ติดตั้งตอนนี้"],
        ["Common.Close"] = ["FECHAR", "CLOSE", "CERRAR", "FERMER", "ZAMKNIJ", "ปิด"],
        ["Prompt.Progress"] = ["◇  O progresso será mantido caso você pause o download.", "◇  Progress is preserved if you pause the download.", "◇  El progreso se conserva si pausas la descarga.", "◇  La progression est conservée si vous suspendez le téléchargement.", "◇  Postęp zostanie zachowany po wstrzymaniu pobierania.", "◇  ความคืบหน้าจะถูกเก็บไว้เมื่อหยุดดาวน์โหลดชั่วคราว"],
        ["GameLanguage.Tooltip"] = ["Idioma do jogo", "Game language", "Idioma del juego", "Langue du jeu", "Język gry", "ภาษาเกม"],
        ["Status.Checking"] = ["Verificando atualização...", "Checking for updates...", "Buscando actualizaciones...", "Recherche de mises à jour...", "Sprawdzanie aktualizacji...", "กำลังตรวจสอบอัปเดต..."],
        ["Status.ServerUnavailable"] = ["Servidor de atualização indisponível", "Update server unavailable", "Servidor de actualización no disponible", "Serveur de mise à jour indisponible", "Serwer aktualizacji jest niedostępny", "เซิร์ฟเวอร์อัปเดตไม่พร้อมใช้งาน"],
        ["Status.Ready"] = ["Cliente atualizado", "Client is up to date", "Cliente actualizado", "Client à jour", "Klient jest aktualny", "ไคลเอนต์เป็นเวอร์ชันล่าสุด"],
        ["Status.InstallRequired"] = ["Instalação do launcher necessária", "Launcher installation required", "Se requiere instalar el launcher", "Installation du launcher requise", "Wymagana instalacja launchera", "จำเป็นต้องติดตั้งลอนเชอร์"],
        ["Action.Start"] = ["▶     INICIAR JOGO", "▶     PLAY GAME", "▶     INICIAR JUEGO", "▶     JOUER", "▶     URUCHOM GRĘ", "▶     เริ่มเกม"],
        ["Action.Download"] = ["↓     BAIXAR JOGO", "↓     DOWNLOAD GAME", "↓     DESCARGAR JUEGO", "↓     TÉLÉCHARGER LE JEU", "↓     POBIERZ GRĘ", "↓     ดาวน์โหลดเกม"],
        ["Action.Update"] = ["↓     ATUALIZAR", "↓     UPDATE", "↓     ACTUALIZAR", "↓     METTRE À JOUR", "↓     AKTUALIZUJ", "↓     อัปเดต"],
        ["Action.Retry"] = ["↻     TENTAR NOVAMENTE", "↻     TRY AGAIN", "↻     REINTENTAR", "↻     RÉESSAYER", "↻     SPRÓBUJ PONOWNIE", "↻     ลองอีกครั้ง"]
    };

    /// <summary>
    /// Starts as pt-BR so the indexer works before Apply runs; it is only ever assigned a value
    /// returned by Normalize, which keeps it a code present in Languages.
    /// </summary>
    public string CurrentCode { get; private set; } = "pt-BR";

    /// <summary>
    /// Maps any requested code to one of the supported codes, falling back to pt-BR, so callers
    /// never get an unsupported value.
    /// </summary>
    public static string Normalize(string? code)
    {
        // An exact match ignores case but returns the canonical spelling, e.g. "EN-us" becomes
        // "en-US".
        var exact = Languages.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact.Code;
        // For a regional variant not in the list, only the language part before the first hyphen
        // is kept: "en-GB" gives "en", and a bare "fr" stays "fr".
        var neutral = code?.Split('-')[0];
        // The neutral part is matched against code prefixes, so "en" selects "en-US" and "pt-PT"
        // selects "pt-BR". A null code yields the prefix "-", and unknown languages such as
        // "de-DE" find no prefix; both fall back to pt-BR.
        return Languages.FirstOrDefault(x => x.Code.StartsWith(neutral + "-", StringComparison.OrdinalIgnoreCase))?.Code ?? "pt-BR";
    }

    /// <summary>
    /// Switches the whole UI to a language. It must run where Application.Current exists, because
    /// it writes straight into the application resources.
    /// </summary>
    public void Apply(string? code)
    {
        CurrentCode = Normalize(code);
        // Cannot be -1, since Normalize only returns codes from Languages; this index selects the
        // column read from each Texts array.
        var index = Languages.ToList().FindIndex(x => x.Code == CurrentCode);
        // Every key is rewritten, replacing the previous language's strings in the shared resource
        // dictionary under the same keys.
        foreach (var item in Texts)
            Application.Current.Resources[item.Key] = item.Value[index];
        // The UI culture follows the same normalized code, so culture-aware code sees the language
        // the strings use.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(CurrentCode);
    }

    /// <summary>
    /// Reads one translation for the current language from code that does not go through the
    /// resource dictionary.
    /// </summary>
    public string this[string key]
    {
        get
        {
            // An unknown key returns the key itself instead of throwing, so a missing translation
            // shows up as its key in the UI.
            if (!Texts.TryGetValue(key, out var values))
                return key;
            // Looked up again on each read rather than cached, so it always follows the latest
            // CurrentCode.
            var index = Languages.ToList().FindIndex(x => x.Code == CurrentCode);
            return values[index];
        }
    }
}
