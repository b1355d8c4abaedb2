/*
 * Runs the launcher's main window. It picks a game profile from the catalog, fetches that game's
 * remote manifest, checks the local files against it, and drives one main button through the
 * Offline, Download, Update and Ready states. The update check, game download, launcher
 * self-update, integrity check and language change all set the shared _busy flag. Most entry
 * points return early while that flag is set, so these flows normally run one at a time.
 * _gameSelectionVersion is bumped on load and on every game switch, so slow patch-notes work can
 * tell its game is no longer selected and drop its result. The constructor applies settings and
 * builds the services. Window_Loaded then draws the UI, starts banners and patch notes, and either
 * opens first-run setup or runs the update check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Media;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace DraveLix.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Serves as the caption of every dialog, the value name under the Windows Run key, and the
    /// last folder name in the official-install check.
    /// </summary>
    private const string LauncherName = "DraveLix";
    /// <summary>
    /// Address of the WebView2 bootstrapper. InstallWebView_Click downloads and runs it when the
    /// WebView2 runtime is missing.
    /// </summary>
    private const string WebView2BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    /// <summary>
    /// One client shared by the patch-notes page scrape and the bootstrapper download. Its
    /// eight-second timeout makes a slow site fail instead of leaving the news pane waiting.
    /// </summary>
    private static readonly HttpClient PatchNotesHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Advances the carousel by one banner per tick. RefreshBannersAsync starts it only when more
    /// than one banner is loaded, and stops it otherwise.
    /// </summary>
    private readonly DispatcherTimer _bannerTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Reloads the banner set every ten minutes. It is started in Window_Loaded and stopped when
    /// the window closes.
    /// </summary>
    private readonly DispatcherTimer _bannerRefreshTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromMinutes(10)
    };
    /// <summary>
    /// Loaded once in the constructor. The constructor reads element zero as the starting game, so
    /// the catalog must hold at least one profile.
    /// </summary>
    private readonly IReadOnlyList<GameProfile> _games;
    /// <summary>
    /// Files the last check or verification found missing or changed. They feed the disk-space
    /// estimate, the size shown in the update prompt and the download itself. The list is emptied
    /// whenever the game, folder or state resets, and after a successful download.
    /// </summary>
    private IReadOnlyList<ManifestFile> _requiredFiles = Array.Empty<ManifestFile>();
    /// <summary>
    /// Times the current download session for the speed and ETA display. StartDownloadAsync
    /// restarts it and resets it in its finally block.
    /// </summary>
    private readonly Stopwatch _downloadStopwatch = new();
    private readonly BannerService _bannerService = new();
    private GameProfile _activeGame;
    /// <summary>
    /// Rebuilt in SelectGameAsync only for configured profiles. For an unconfigured profile the
    /// previous instance stays, but RefreshUpdateStateAsync returns before using it.
    /// </summary>
    private GameUpdateService _updateService;
    private readonly TranslationService _translationService = new();
    /// <summary>
    /// Null means no successful check has run for the current game and folder. StartDownloadAsync,
    /// the main button's download path and VerifyInstallationAsync all depend on it.
    /// </summary>
    private GameManifest? _remoteManifest;
    /// <summary>
    /// Decides what the main button does: Offline re-runs the check, Ready launches the game, and
    /// Download or Update start a download.
    /// </summary>
    private LauncherState _launcherState;
    /// <summary>
    /// True while an update check, download, launcher update, integrity check or language change is
    /// running. During a download, a click on the main button cancels instead of starting something
    /// new.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Non-null only while a download runs. Window_Closing uses it to tell whether closing would
    /// interrupt a transfer.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;
    /// <summary>
    /// Holds the version pair, in the form "local-&gt;remote", that the client update prompt was
    /// last shown for. A re-check of the same pair does not pop the prompt again.
    /// </summary>
    private string? _promptedUpdateKey;
    private IReadOnlyList<BitmapImage> _banners = Array.Empty<BitmapImage>();
    private int _bannerIndex;
    /// <summary>
    /// Guards RefreshBannersAsync against overlap, since both Window_Loaded and the ten-minute
    /// timer call it.
    /// </summary>
    private bool _loadingBanners;
    /// <summary>
    /// Set when the user declines or fails a launcher update, so the check skips that offer.
    /// SelectGameAsync clears it again.
    /// </summary>
    private bool _launcherUpdateDismissed;
    /// <summary>
    /// Tells the prompt buttons that the overlay currently concerns the launcher rather than the
    /// game client.
    /// </summary>
    private bool _launcherUpdatePrompt;
    /// <summary>
    /// Marks the launcher prompt as a mandatory install. In that case "Later" closes the launcher
    /// instead of hiding the prompt.
    /// </summary>
    private bool _launcherInstallRequired;
    /// <summary>
    /// The WebView2 core is set up once per window. InstallWebView_Click clears this flag after
    /// installing the runtime, so setup runs again.
    /// </summary>
    private bool _patchNotesInitialized;
    /// <summary>
    /// Async work copies this counter at its start and discards its result if the counter has moved
    /// on by the time it resumes.
    /// </summary>
    private int _gameSelectionVersion;
    /// <summary>
    /// Set just before the code closes the window itself (after a launch, a launcher update or a
    /// user confirmation), so Window_Closing does not ask about an active download.
    /// </summary>
    private bool _closingApproved;
    private readonly LauncherUpdateService _launcherUpdateService = new();
    private readonly DiscordPresenceService _discordPresence = new();
    private readonly LauncherSettings _settings = LauncherSettings.Load();
    private readonly LauncherLocalizationService _localization = new();

    public MainWindow()
    {
        // The saved launcher language is applied before any window content is created by
        // InitializeComponent.
        _localization.Apply(_settings.LauncherLanguage);
        // The catalog is read relative to the launcher's own folder. The first profile becomes the
        // active game, and its update service is built before the controls exist.
        _games = GameCatalog.Load(LauncherDirectory);
        _activeGame = _games[0];
        _updateService = new GameUpdateService(_activeGame);
        InitializeComponent();
        _updateService.DownloadLimitKbps = _settings.DownloadLimitKbps;
        UiSoundService.Enabled = _settings.SoundsEnabled;
        _discordPresence.SetEnabled(_settings.DiscordPresenceEnabled);
        _discordPresence.Initialize();
        _discordPresence.SetGame(_activeGame.Name);
        // Asks for the next index without checking bounds; ShowBanner wraps it back to zero after
        // the last banner.
        _bannerTimer.Tick += (_, _) => ShowBanner(_bannerIndex + 1);
        // The async handler needs no catch of its own, because RefreshBannersAsync catches and
        // logs its failures.
        _bannerRefreshTimer.Tick += async (_, _) => await RefreshBannersAsync();
        Closing += Window_Closing;
        // On Closed, the timers stop and the WebView and presence connection are released, so
        // nothing keeps firing into a closed window.
        Closed += (_, _) =>
        {
            _bannerTimer.Stop();
            _bannerRefreshTimer.Stop();
            PatchNotesWebView.Dispose();
            _discordPresence.Dispose();
        };
    }

    /// <summary>
    /// Asks for confirmation only when a download is active and the close was not started by the
    /// code itself. Answering No sets e.Cancel and keeps the window open. Answering Yes marks the
    /// close as approved and cancels the download token, which StartDownloadAsync reports as a
    /// pause.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closingApproved || _downloadCancellation is null)
        {
            return;
        }

        if (MessageBox.Show(
                "Há um download em andamento. Deseja pausar o download e fechar o launcher?\n\nO progresso será retomado na próxima abertura.",
                LauncherName,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        _closingApproved = true;
        _downloadCancellation.Cancel();
    }

    /// <summary>
    /// Builds candidate folders: the current game folder, the launcher folder, the default games
    /// root with the profile's data folder, and two Games-based paths on each ready drive. The list
    /// is normalised to full paths and de-duplicated case-insensitively. The first folder that
    /// contains the game wins; if none does, the default install folder is returned. With drives C:
    /// and D: ready, seven candidates are checked before de-duplication.
    /// </summary>
    private string FindExistingGameDirectory()
    {
        var candidates = new List<string>
        {
            GameDirectory,
            LauncherDirectory,
            Path.Combine(GameCatalog.DefaultGamesRoot, _activeGame.DataDirectory)
        };

        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.IsReady))
        {
            candidates.Add(Path.Combine(drive.RootDirectory.FullName, "Games", "Oblarex Games", _activeGame.DataDirectory));
            candidates.Add(Path.Combine(drive.RootDirectory.FullName, "Games", _activeGame.DataDirectory));
        }

        return candidates.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(IsExistingGameDirectory)
            ?? GameCatalog.GetDefaultInstallDirectory(_activeGame);
    }

    /// <summary>
    /// Profile paths use forward slashes and are converted to the platform separator. Because
    /// &amp;&amp; binds tighter than ||, the folder counts as an install if either the main
    /// executable exists, or a required executable is configured and exists.
    /// </summary>
    private bool IsExistingGameDirectory(string directory)
    {
        var gameExecutable = Path.Combine(directory, _activeGame.Executable.Replace('/', Path.DirectorySeparatorChar));
        var requiredExecutable = string.IsNullOrWhiteSpace(_activeGame.RequiredExecutable)
            ? null
            : Path.Combine(directory, _activeGame.RequiredExecutable.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(gameExecutable) || requiredExecutable is not null && File.Exists(requiredExecutable);
    }

    /// <summary>
    /// A previously saved folder is kept only if it already holds the game; otherwise the profile's
    /// default folder is used. The catalog is saved at once, so the choice persists even if setup
    /// is abandoned.
    /// </summary>
    private void ShowFirstRun()
    {
        var savedDirectory = string.IsNullOrWhiteSpace(_activeGame.InstallDirectory)
            ? null
            : Path.GetFullPath(_activeGame.InstallDirectory);
        _activeGame.InstallDirectory = savedDirectory is not null && IsExistingGameDirectory(savedDirectory)
            ? savedDirectory
            : GameCatalog.GetDefaultInstallDirectory(_activeGame);
        GameCatalog.Save(_games);
        FirstRunPathText.Text = _activeGame.InstallDirectory;
        UpdateFirstRunSpace();
        FirstRunOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows the free space on the drive that holds the install folder. An empty root is shown as
    /// zero bytes. Any exception, such as a malformed path or a drive that is not ready, replaces
    /// the figure with a fallback message.
    /// </summary>
    private void UpdateFirstRunSpace()
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(_activeGame.InstallDirectory));
            var available = string.IsNullOrWhiteSpace(root) ? 0 : new DriveInfo(root).AvailableFreeSpace;
            FirstRunSpaceText.Text = "Espaço disponível: " + FormatBytes(available);
        }
        catch
        {
            FirstRunSpaceText.Text = "Não foi possível consultar o espaço disponível.";
        }
    }

    /// <summary>
    /// The picker opens in the current install folder if it exists, otherwise in the default games
    /// root. The chosen folder is normalised and must pass ConfirmNonSystemDrive before it is
    /// stored and saved. It is not created until Continue is clicked.
    /// </summary>
    private void FirstRunChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Selecione a pasta do Saint Seiya Online",
            InitialDirectory = Directory.Exists(_activeGame.InstallDirectory) ? _activeGame.InstallDirectory : GameCatalog.DefaultGamesRoot
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var selected = Path.GetFullPath(dialog.FolderName);
        if (!ConfirmNonSystemDrive(selected))
        {
            return;
        }

        _activeGame.InstallDirectory = selected;
        GameCatalog.Save(_games);
        FirstRunPathText.Text = _activeGame.InstallDirectory;
        UpdateFirstRunSpace();
    }

    private async void FirstRunContinue_Click(object sender, RoutedEventArgs e)
    {
        // The drive check runs again here because ShowFirstRun may have set the default folder
        // without checking it.
        if (!ConfirmNonSystemDrive(_activeGame.InstallDirectory))
        {
            return;
        }

        // The folder is created before first-run completion is saved and the check starts, so the
        // verification sees an existing folder.
        Directory.CreateDirectory(_activeGame.InstallDirectory);
        _settings.FirstRunCompleted = true;
        _settings.Save();
        FirstRunOverlay.Visibility = Visibility.Collapsed;
        await RefreshUpdateStateAsync();
    }

    /// <summary>
    /// Treats the chosen folder as an existing install. Unlike Continue, it starts downloading
    /// whatever the check finds missing without waiting for the update prompt. It does so only when
    /// a manifest was fetched, at least one file is needed, and the state is Download or Update.
    /// </summary>
    private async void FirstRunExistingGame_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Selecione a pasta raiz do jogo já baixado",
            InitialDirectory = Directory.Exists(_activeGame.InstallDirectory) ? _activeGame.InstallDirectory : GameCatalog.GetDefaultInstallDirectory(_activeGame)
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var selected = Path.GetFullPath(dialog.FolderName);
        if (!ConfirmNonSystemDrive(selected))
        {
            return;
        }

        _activeGame.InstallDirectory = selected;
        GameCatalog.Save(_games);
        FirstRunPathText.Text = selected;
        UpdateFirstRunSpace();
        _settings.FirstRunCompleted = true;
        _settings.Save();
        FirstRunOverlay.Visibility = Visibility.Collapsed;
        GameStatusText.Text = "Baixando manifesto e verificando o jogo existente...";
        await RefreshUpdateStateAsync();
        // Nothing is downloaded if the check failed (no manifest), found nothing missing, or
        // stopped at a launcher install or update prompt.
        if (_remoteManifest is not null && _requiredFiles.Count > 0 && _launcherState is LauncherState.Download or LauncherState.Update)
        {
            await StartDownloadAsync();
        }
    }

    /// <summary>
    /// There are three outcomes. A protected folder is refused with an error. A folder on the same
    /// drive root as the Windows system directory is accepted silently. Any other drive asks Yes or
    /// No. For example, with Windows on C:\, choosing D:\Games compares "D:\" with "C:\" and shows
    /// the warning.
    /// </summary>
    private bool ConfirmNonSystemDrive(string directory)
    {
        if (GameCatalog.IsUnsafeInstallDirectory(directory, LauncherDirectory))
        {
            MessageBox.Show(
                "Essa pasta é protegida pelo Windows e não pode ser usada para instalar o jogo.\n\nUse C:\\Saint Seiya Online ou outra pasta fora de Windows e Program Files.",
                LauncherName,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }

        var selectedRoot = Path.GetPathRoot(Path.GetFullPath(directory));
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
        if (string.Equals(selectedRoot, systemRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var result = MessageBox.Show(
            "Instalar o jogo em outro local pode afetar o funcionamento. Recomendamos instalar o jogo no disco C.\n\nDeseja continuar mesmo assim?",
            LauncherName,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        return result == MessageBoxResult.Yes;
    }

    private void WindowMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void WindowMaximizeRestore_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between maximised and normal; Window_StateChanged then updates the glyph to
        // match.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void WindowClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        // Shows the restore glyph while maximised and the maximise glyph otherwise.
        if (MaximizeGlyph is not null)
        {
            MaximizeGlyph.Text = WindowState == WindowState.Maximized ? "❐" : "□";
        }
    }

    /// <summary>
    /// Rebuilds the sidebar from scratch, with one button per profile carrying the profile in its
    /// Tag. If loading the icon throws, the button shows text instead: the short name, or the first
    /// two letters of the name in upper case. A name such as "Game" gives "GA", and a one-letter
    /// name gives that letter.
    /// </summary>
    private void BuildGameLibrary()
    {
        GameLibraryItems.Children.Clear();
        foreach (var profile in _games)
        {
            UIElement face;
            try
            {
                face = new Image
                {
                    Source = LoadProfileImage(profile.Icon),
                    Stretch = Stretch.UniformToFill,
                    Width = 70,
                    Height = 70
                };
            }
            catch
            {
                face = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(profile.ShortName) ? profile.Name[..Math.Min(2, profile.Name.Length)].ToUpperInvariant() : profile.ShortName,
                    Foreground = Brushes.White,
                    FontSize = 18,
                    FontWeight = FontWeights.Bold
                };
            }

            var button = new Button
            {
                Style = (Style)FindResource("LibraryGameButton"),
                Tag = profile,
                Content = face,
                ToolTip = profile.Name,
                BorderBrush = profile.Id.Equals(_activeGame.Id, StringComparison.OrdinalIgnoreCase)
                    ? new SolidColorBrush(Color.FromRgb(170, 99, 255))
                    : new SolidColorBrush(Color.FromRgb(74, 78, 91)),
                BorderThickness = profile.Id.Equals(_activeGame.Id, StringComparison.OrdinalIgnoreCase)
                    ? new Thickness(3)
                    : new Thickness(2)
            };
            button.Click += GameLibraryButton_Click;
            GameLibraryItems.Children.Add(button);
        }
    }

    private async void GameLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while any operation is busy and when the clicked game is already
        // active.
        if (sender is Button { Tag: GameProfile profile } && !_busy && !profile.Id.Equals(_activeGame.Id, StringComparison.OrdinalIgnoreCase))
        {
            UiSoundService.Play("button");
            await SelectGameAsync(profile);
        }
    }

    /// <summary>
    /// Switches the active game and clears everything tied to the previous one: manifest, required
    /// files, state, prompt key and launcher prompt flags, including a dismissed launcher update.
    /// It redraws the header, library and language controls, then runs the update check. Patch
    /// notes load only afterwards, and only if this call is still the latest selection for the same
    /// profile.
    /// </summary>
    private async Task SelectGameAsync(GameProfile profile)
    {
        // The pre-increment gives this call its own number; any later selection or load makes the
        // number stale.
        var selectionVersion = ++_gameSelectionVersion;
        _activeGame = profile;
        if (profile.IsConfigured)
        {
            // The new service receives the saved download limit, since the limit is otherwise only
            // pushed when preferences are saved.
            _updateService = new GameUpdateService(profile)
            {
                DownloadLimitKbps = _settings.DownloadLimitKbps
            };
        }
        _discordPresence.SetGame(profile.Name);
        _remoteManifest = null;
        _requiredFiles = Array.Empty<ManifestFile>();
        _launcherState = LauncherState.Offline;
        _promptedUpdateKey = null;
        _launcherUpdatePrompt = false;
        _launcherInstallRequired = false;
        _launcherUpdateDismissed = false;
        UpdatePromptOverlay.Visibility = Visibility.Collapsed;
        LanguageMenu.Visibility = Visibility.Collapsed;
        ApplyGame();
        BuildGameLibrary();
        ConfigureLanguageControls();

        // The WebView is hidden by opacity rather than collapsed, so it keeps its state while the
        // placeholder text shows.
        PatchNotesHost.Opacity = 0;
        PatchNotesFallback.Visibility = Visibility.Visible;
        PatchNotesFallback.Text = "Carregando novidades...";
        MainAction.Visibility = Visibility.Collapsed;
        MainAction.IsEnabled = false;
        UpdateProgress.Visibility = profile.IsConfigured ? Visibility.Visible : Visibility.Collapsed;
        DownloadDetailGrid.Visibility = Visibility.Collapsed;
        GameStatusText.Text = profile.IsConfigured
            ? "Verificando atualização..."
            : "Aura Kingdom Oblarex • servidor de atualização ainda não configurado";

        await RefreshUpdateStateAsync();
        if (selectionVersion == _gameSelectionVersion && ReferenceEquals(profile, _activeGame))
        {
            await InitializePatchNotesAsync(profile, selectionVersion);
        }
    }

    private void OpenGameCatalog_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("config");
        // Opens the catalog file with its shell-associated program. If that fails, the path is
        // shown in a dialog so the user can open it by hand.
        var path = GameCatalog.CatalogPath;
        try
        {
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Abrir catálogo de jogos", ex);
            ShowInfo("Catálogo de jogos:\n" + path);
        }
    }

    /// <summary>
    /// The language button and menu exist only for profiles that support languages. For other
    /// profiles the menu is emptied and hidden, so stale entries from another game cannot be
    /// clicked.
    /// </summary>
    private void ConfigureLanguageControls()
    {
        LanguageSelectorButton.Visibility = _activeGame.SupportsLanguages ? Visibility.Visible : Visibility.Collapsed;
        if (!_activeGame.SupportsLanguages)
        {
            LanguageMenu.Visibility = Visibility.Collapsed;
            LanguageMenuItems.Children.Clear();
            return;
        }

        BuildLanguageMenu();
        UpdateLanguageUi();
    }

    /// <summary>
    /// Shows the patch notes for one profile. It checks that the WebView2 runtime is present,
    /// creates the core once, resolves the newest notes address and navigates there. Every await is
    /// followed by a check of selectionVersion and profile, so a result for a game that is no
    /// longer selected is dropped. Failures are logged and shown as placeholder text.
    /// </summary>
    private async Task InitializePatchNotesAsync(GameProfile profile, int selectionVersion)
    {
        try
        {
            LauncherLog.Info("Inicializando navegador das patch notes.");
            PatchNotesFallback.Text = "Carregando novidades...";
            InstallWebViewButton.Visibility = Visibility.Collapsed;
            OpenNewsBrowserButton.Visibility = Visibility.Collapsed;
            try
            {
                // This call throws WebView2RuntimeNotFoundException when no runtime is installed.
                // That case shows the fallback with the install button instead of failing later.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShowWebViewFallback("O componente de notícias do Windows não está instalado.", true);
                return;
            }

            if (!_patchNotesInitialized)
            {
                // The user data folder must be writable. ResolveWebViewDataDirectory throws if
                // none is, and the outer catch turns that into the fallback message.
                var webViewData = ResolveWebViewDataDirectory();
                var environment = await CoreWebView2Environment.CreateAsync(
                    null,
                    webViewData);
                await PatchNotesWebView.EnsureCoreWebView2Async(environment);
                LauncherLog.Info("WebView2 inicializado; abrindo patch notes.");
                var settings = PatchNotesWebView.CoreWebView2.Settings;
                // Context menus, dev tools, the status bar and browser shortcuts are switched off,
                // so the pane acts as a news view rather than a general browser.
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                // Both handlers are attached only inside this one-time block, so repeated game
                // switches never attach them twice.
                PatchNotesWebView.CoreWebView2.NavigationStarting += PatchNotes_NavigationStarting;
                PatchNotesWebView.CoreWebView2.NavigationCompleted += PatchNotes_NavigationCompleted;
                _patchNotesInitialized = true;
                // EnsureCoreWebView2Async can take a while on first use, so the selection is
                // checked again. The control is set up and flagged first either way, since it
                // accepts only one environment and the next call must not create another.
                if (selectionVersion != _gameSelectionVersion || !ReferenceEquals(profile, _activeGame))
                {
                    return;
                }
            }

            var latestPatchNotes = await ResolveLatestPatchNotesUrlAsync(profile);
            if (selectionVersion != _gameSelectionVersion || !ReferenceEquals(profile, _activeGame))
            {
                return;
            }

            // A null address means the profile has no patch-notes URI configured.
            if (latestPatchNotes is null)
            {
                PatchNotesHost.Opacity = 0;
                PatchNotesFallback.Visibility = Visibility.Visible;
                PatchNotesFallback.Text = "Este jogo ainda não possui notícias.";
                return;
            }

            LauncherLog.Info("Abrindo patch notes mais recente: " + latestPatchNotes);
            // Navigation goes through PatchNotes_NavigationStarting, which allows only the
            // profile's own notes path. The pane becomes visible only in NavigationCompleted.
            PatchNotesWebView.CoreWebView2.Navigate(latestPatchNotes);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Inicialização da página de patch notes", ex);
            // An error for a game that is no longer selected is only logged, so it cannot
            // overwrite the newer game's pane.
            if (selectionVersion != _gameSelectionVersion || !ReferenceEquals(profile, _activeGame))
            {
                return;
            }
            PatchNotesWebView.Visibility = Visibility.Collapsed;
            PatchNotesFallback.Text = "Não foi possível carregar as novidades.";
        }
    }

    /// <summary>
    /// Tries the per-user local application data folder first, then the launcher's storage root. A
    /// candidate counts as writable only if a probe file, named with the process id, can be written
    /// and deleted in it. IO and access errors move on to the next candidate; other exceptions
    /// propagate. If neither works, an IOException is thrown for the caller to catch.
    /// </summary>
    private static string ResolveWebViewDataDirectory()
    {
        var candidates = new[]
        {
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DraveLix",
                "WebView2"),
            Path.Combine(GameCatalog.StorageRoot, "WebView2")
        };

        foreach (var candidate in candidates)
        {
            try
            {
                Directory.CreateDirectory(candidate);
                var probe = Path.Combine(candidate, $".write-test-{Environment.ProcessId}.tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return candidate;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LauncherLog.Error("Preparar pasta do WebView2", ex);
            }
        }

        throw new IOException(
            "Não foi possível criar uma pasta gravável para os dados do WebView2.");
    }

    /// <summary>
    /// The install button appears only when the runtime is missing. The open-in-browser button
    /// appears whenever the profile has a notes address to open externally.
    /// </summary>
    private void ShowWebViewFallback(string message, bool runtimeMissing)
    {
        PatchNotesHost.Opacity = 0;
        PatchNotesFallback.Visibility = Visibility.Visible;
        PatchNotesFallback.Text = message;
        InstallWebViewButton.Visibility = runtimeMissing ? Visibility.Visible : Visibility.Collapsed;
        OpenNewsBrowserButton.Visibility = _activeGame.PatchNotesUri is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Downloads the bootstrapper into the temp folder, replacing any earlier copy, and runs it
    /// silently. A non-zero exit code counts as failure. On success, _patchNotesInitialized is
    /// cleared and the pane is initialised again for the current game and selection. The button
    /// stays disabled throughout, so a second click cannot start a parallel install.
    /// </summary>
    private async void InstallWebView_Click(object sender, RoutedEventArgs e)
    {
        InstallWebViewButton.IsEnabled = false;
        PatchNotesFallback.Text = "Baixando o componente oficial Microsoft WebView2...";
        try
        {
            var installer = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            // The response and both streams are disposed at the end of this block, so the
            // installer file is fully written and closed before Process.Start runs it.
            using (var response = await PatchNotesHttp.GetAsync(WebView2BootstrapperUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var destination = File.Create(installer);
                await source.CopyToAsync(destination);
            }

            var info = new ProcessStartInfo(installer);
            info.ArgumentList.Add("/silent");
            info.ArgumentList.Add("/install");
            info.UseShellExecute = true;
            var process = Process.Start(info) ?? throw new InvalidOperationException("O instalador do WebView2 não foi iniciado.");
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"Instalação encerrada com código {process.ExitCode}.");
            }

            _patchNotesInitialized = false;
            await InitializePatchNotesAsync(_activeGame, _gameSelectionVersion);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Instalar WebView2", ex);
            ShowWebViewFallback("Não foi possível instalar o WebView2 automaticamente.", true);
        }
        finally
        {
            InstallWebViewButton.IsEnabled = true;
        }
    }

    private void OpenNewsBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGame.PatchNotesUri is Uri uri)
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Turns the profile's notes address into the newest page URL. No URI gives null. A minimum
    /// version of zero or less returns the base address unchanged. Otherwise the base page is
    /// scraped for "/patch-notes/atualizacao-N" links, versions below the minimum are dropped, and
    /// the highest remaining version, or the minimum if none remain, is appended. With a minimum of
    /// 3 and links to 2, 5 and 4, the result is base/atualizacao-5.
    /// </summary>
    private static async Task<string?> ResolveLatestPatchNotesUrlAsync(GameProfile profile)
    {
        if (profile.PatchNotesUri is not { } uri)
        {
            return null;
        }

        if (profile.MinimumPatchNotesVersion <= 0)
        {
            return uri.AbsoluteUri;
        }

        try
        {
            var html = await PatchNotesHttp.GetStringAsync(uri);
            var maximum = Regex.Matches(html, "/patch-notes/atualizacao-(\\d+)", RegexOptions.IgnoreCase)
                .Select(match => int.TryParse(match.Groups[1].Value, out var value) ? value : 0)
                .Where(version => version >= profile.MinimumPatchNotesVersion)
                .DefaultIfEmpty(profile.MinimumPatchNotesVersion)
                .Max();
            return $"{uri.AbsoluteUri.TrimEnd('/')}/atualizacao-{maximum}";
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Descobrir patch notes mais recente", ex);
            return $"{uri.AbsoluteUri.TrimEnd('/')}/atualizacao-{profile.MinimumPatchNotesVersion}";
        }
    }

    /// <summary>
    /// Allows a navigation only if it uses https, has the configured host, and its path equals the
    /// configured path or lies beneath it. With "/patch-notes/" configured,
    /// "/patch-notes/atualizacao-5" passes, while "/patch-notes-old" fails because the prefix must
    /// end in a slash. Blocked http and https links open in the default browser, and other schemes
    /// are simply dropped. The launcher's own Navigate call passes through the same check.
    /// </summary>
    private void PatchNotes_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var expected = _activeGame.PatchNotesUri;
        var navigatedUri = Uri.TryCreate(e.Uri, UriKind.Absolute, out var parsed) ? parsed : null;
        var allowed = expected is not null
            && navigatedUri is not null
            && navigatedUri.Scheme == Uri.UriSchemeHttps
            && navigatedUri.Host.Equals(expected.Host, StringComparison.OrdinalIgnoreCase)
            && (navigatedUri.AbsolutePath.Equals(expected.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                || navigatedUri.AbsolutePath.StartsWith(expected.AbsolutePath.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase));

        if (!allowed)
        {
            e.Cancel = true;
            if (navigatedUri?.Scheme is "https" or "http")
            {
                Process.Start(new ProcessStartInfo(navigatedUri.AbsoluteUri) { UseShellExecute = true });
            }
        }
    }

    private void PatchNotes_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The pane is shown only after a page has actually finished loading, which replaces the
        // placeholder text.
        if (e.IsSuccess)
        {
            LauncherLog.Info($"Patch notes carregadas: {PatchNotesWebView.Source}");
            PatchNotesHost.Opacity = 1;
            PatchNotesWebView.Visibility = Visibility.Visible;
            PatchNotesFallback.Visibility = Visibility.Collapsed;
        }
        // A cancelled navigation, such as an outside link sent to the system browser, leaves a
        // page that is already shown in place.
        else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled || PatchNotesHost.Opacity == 0)
        {
            PatchNotesWebView.Visibility = Visibility.Collapsed;
            LauncherLog.Error("Navegação das patch notes", new InvalidOperationException($"WebView2: {e.WebErrorStatus}"));
            PatchNotesFallback.Visibility = Visibility.Visible;
            PatchNotesFallback.Text = "Novidades temporariamente indisponíveis.";
        }
    }

    private void BannerPrevious_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("button");
        ShowBanner(_bannerIndex - 1);
    }

    private void BannerNext_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("button");
        ShowBanner(_bannerIndex + 1);
    }

    /// <summary>
    /// Wraps any index into range, in both directions. With three banners, -1 gives (-1 % 3 + 3) %
    /// 3 = 2 and 3 gives 0. With no banners it does nothing, which also makes stray timer ticks
    /// harmless.
    /// </summary>
    private void ShowBanner(int index)
    {
        if (_banners.Count == 0)
        {
            return;
        }

        _bannerIndex = (index % _banners.Count + _banners.Count) % _banners.Count;
        BannerImage.Source = _banners[_bannerIndex];
        BannerCounter.Text = $"{_bannerIndex + 1} / {_banners.Count}";
    }

    /// <summary>
    /// Fetches a fresh banner set. An empty result keeps the current banners. The saved index is
    /// clamped to the new length, so four becomes two when only three banners return.
    /// </summary>
    private async Task RefreshBannersAsync()
    {
        if (_loadingBanners)
        {
            return;
        }

        _loadingBanners = true;
        try
        {
            var loaded = await _bannerService.LoadAsync();
            if (loaded.Count == 0)
            {
                return;
            }
            _banners = loaded;
            _bannerIndex = Math.Min(_bannerIndex, loaded.Count - 1);
            ShowBanner(_bannerIndex);
            BannerPanel.Visibility = Visibility.Visible;
            if (loaded.Count > 1)
            {
                _bannerTimer.Start();
            }
            else
            {
                _bannerTimer.Stop();
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Atualização dos banners", ex);
            // Consulta/network errors are non-fatal: keep stale banners if available.
        }
        finally
        {
            _loadingBanners = false;
        }
    }

    /// <summary>
    /// Copies the saved settings into the controls each time the panel opens, so edits that were
    /// never saved are discarded.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("config");
        LanguageMenu.Visibility = Visibility.Collapsed;
        SettingsStatusText.Text = _busy ? "Aguarde a operação atual terminar." : "Escolha uma opção para gerenciar o cliente.";
        LaunchAfterUpdateCheck.IsChecked = _settings.LaunchAfterUpdate;
        CloseAfterLaunchCheck.IsChecked = _settings.CloseAfterGameLaunch;
        StartWithWindowsCheck.IsChecked = _settings.StartWithWindows;
        SoundsEnabledCheck.IsChecked = _settings.SoundsEnabled;
        DiscordEnabledCheck.IsChecked = _settings.DiscordPresenceEnabled;
        DownloadLimitText.Text = _settings.DownloadLimitKbps.ToString();
        LauncherLanguageCombo.ItemsSource = LauncherLocalizationService.Languages;
        LauncherLanguageCombo.SelectedValue = _settings.LauncherLanguage;
        SettingsOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The limit must parse as an integer of zero or more; the message treats zero as unlimited.
    /// All values are saved first and then applied live: language, sounds, presence, the current
    /// update service's limit and the startup entry. Later game switches copy the limit into each
    /// new service.
    /// </summary>
    private void SavePreferences_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DownloadLimitText.Text, out var limit) || limit < 0)
        {
            SettingsStatusText.Text = "Informe um limite válido em KB/s, ou zero para ilimitado.";
            return;
        }

        _settings.LaunchAfterUpdate = LaunchAfterUpdateCheck.IsChecked == true;
        _settings.CloseAfterGameLaunch = CloseAfterLaunchCheck.IsChecked == true;
        _settings.StartWithWindows = StartWithWindowsCheck.IsChecked == true;
        _settings.SoundsEnabled = SoundsEnabledCheck.IsChecked == true;
        _settings.DiscordPresenceEnabled = DiscordEnabledCheck.IsChecked == true;
        _settings.DownloadLimitKbps = limit;
        _settings.LauncherLanguage = LauncherLocalizationService.Normalize(LauncherLanguageCombo.SelectedValue as string);
        _settings.Save();
        _localization.Apply(_settings.LauncherLanguage);
        UiSoundService.Enabled = _settings.SoundsEnabled;
        _discordPresence.SetEnabled(_settings.DiscordPresenceEnabled);
        _updateService.DownloadLimitKbps = limit;
        ConfigureStartupRegistration(_settings.StartWithWindows);
        SettingsStatusText.Text = _localization["Settings.Status"];
    }

    /// <summary>
    /// Writes or removes this launcher's value under the current user's Run key. The executable
    /// path is quoted, so a path with spaces still starts correctly. Removal passes false, so a
    /// missing value raises no error.
    /// </summary>
    private static void ConfigureStartupRegistration(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (enabled)
        {
            key.SetValue(LauncherName, '"' + Environment.ProcessPath + '"');
        }
        else
        {
            key.DeleteValue(LauncherName, false);
        }
    }

    /// <summary>
    /// Points the active game back to its default folder and creates it. The manifest and required
    /// files are cleared before the check runs again. This path skips ConfirmNonSystemDrive, but
    /// StartDownloadAsync still refuses protected folders.
    /// </summary>
    private async void RestoreDefaultGameFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            SettingsStatusText.Text = "Aguarde a operação atual terminar.";
            return;
        }

        _activeGame.InstallDirectory = GameCatalog.GetDefaultInstallDirectory(_activeGame);
        Directory.CreateDirectory(_activeGame.InstallDirectory);
        GameCatalog.Save(_games);
        SettingsStatusText.Text = "Pasta padrão restaurada: " + _activeGame.InstallDirectory;
        _remoteManifest = null;
        _requiredFiles = Array.Empty<ManifestFile>();
        await RefreshUpdateStateAsync();
    }

    private void SettingsClose_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("cancel");
        SettingsOverlay.Visibility = Visibility.Collapsed;
    }

    private async void RepairGame_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            SettingsStatusText.Text = "Aguarde a operação atual terminar.";
            return;
        }

        UiSoundService.Play("check");
        SettingsStatusText.Text = "Verificando a integridade de todos os arquivos...";
        // Runs a full verification with results shown in the settings panel instead of dialogs.
        // Missing files turn the main button into a repair action.
        await VerifyInstallationAsync(showDialog: false);
    }

    private void LanguageSelector_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("config");
        LanguageMenu.Visibility = LanguageMenu.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Applies a language from the menu by rewriting the client's configs.pck through the
    /// translation service. Choosing the installed language does nothing. _busy is held during the
    /// write, so downloads and checks wait for it. On failure, the indicator falls back to whatever
    /// language is actually installed.
    /// </summary>
    private async void LanguageOption_Click(object sender, RoutedEventArgs e)
    {
        LanguageMenu.Visibility = Visibility.Collapsed;
        if (sender is not Button { Tag: string language } || _busy)
        {
            return;
        }

        var current = _translationService.GetInstalledLanguage(GameDirectory);
        if (language == current)
        {
            return;
        }

        UiSoundService.Play("config");
        try
        {
            _busy = true;
            GameStatusText.Text = "Alterando idioma para " + language + " em configs.pck...";
            await _translationService.SetClientLanguageInPckAsync(GameDirectory, language);
            UpdateLanguageUi(language);
            GameStatusText.Text = "Idioma do jogo: " + language + ". Reinicie o cliente para aplicar.";
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Troca de idioma", ex);
            UpdateLanguageUi(null);
            MessageBox.Show(
                "Não foi possível trocar o idioma.\n\n" + ex.Message,
                LauncherName,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Lets the user pick the active game's folder from settings. The folder is created if needed,
    /// stored as a full path and saved, and the old manifest and file list are cleared before the
    /// check runs again. Invalid paths, IO errors and permission errors are logged and shown in the
    /// panel instead of crashing the handler.
    /// </summary>
    private async void ChooseGameFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            SettingsStatusText.Text = "Aguarde a operação atual terminar.";
            return;
        }

        UiSoundService.Play("config");
        var current = GameDirectory;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Selecione a pasta de " + _activeGame.Name,
            InitialDirectory = Directory.Exists(current) ? current : GameCatalog.DefaultGamesRoot,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(dialog.FolderName);
            _activeGame.InstallDirectory = Path.GetFullPath(dialog.FolderName);
            GameCatalog.Save(_games);
            SettingsStatusText.Text = "Pasta salva: " + _activeGame.InstallDirectory;
            _remoteManifest = null;
            _requiredFiles = Array.Empty<ManifestFile>();
            await RefreshUpdateStateAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            LauncherLog.Error("Alterar pasta do jogo", ex);
            SettingsStatusText.Text = "Não foi possível salvar a pasta: " + ex.Message;
        }
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("button");
        // A missing log file means nothing has been logged yet, so there is nothing to open.
        if (!File.Exists(LauncherLog.FilePath))
        {
            SettingsStatusText.Text = "Nenhum erro registrado até agora.";
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(LauncherLog.FilePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Abrir log de erros", ex);
            SettingsStatusText.Text = "Não foi possível abrir o log: " + ex.Message;
        }
    }

    /// <summary>
    /// Deletes every ".part" file under the game folder, including subfolders, and clears the
    /// verification cache. Blocked while busy, because a running download writes those files. The
    /// file list is built in full before deleting, so deletions do not disturb enumeration. A
    /// missing game folder throws, and the message is shown in the panel.
    /// </summary>
    private void ClearPartialDownloads_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            SettingsStatusText.Text = "Pause ou aguarde o download terminar.";
            return;
        }

        UiSoundService.Play("config");
        if (MessageBox.Show("O cache de verificação e os downloads incompletos serão apagados. Deseja continuar?", LauncherName, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var files = Directory.EnumerateFiles(GameDirectory, "*.part", SearchOption.AllDirectories).ToList();
            foreach (var file in files)
            {
                File.Delete(file);
            }

            FileVerificationCache.Clear(GameDirectory);
            SettingsStatusText.Text = $"Cache limpo; {files.Count} arquivo(s) parcial(is) removido(s).";
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Limpar downloads parciais", ex);
            SettingsStatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Shows the part of the language code before the first hyphen, in upper case, so "pt-BR"
    /// becomes "PT". Without an override, the language is read from the installed client.
    /// </summary>
    private void UpdateLanguageUi(string? languageOverride = null)
    {
        var language = languageOverride ?? _translationService.GetInstalledLanguage(GameDirectory);
        SelectedLanguageCode.Text = language.Split('-', StringSplitOptions.None)[0].ToUpperInvariant();
        SelectedLanguageFlag.Source = FlagSource(language);
    }

    /// <summary>
    /// Any language without a mapping shows the "us.png" flag.
    /// </summary>
    private ImageSource FlagSource(string language)
    {
        var file = language switch
        {
            "pt-BR" => "br.png",
            "en-US" => "us.png",
            "es-AR" => "ar.png",
            "fr-FR" => "fr.png",
            "pl-PL" => "pl.png",
            "th-TH" => "th.png",
            _ => "us.png"
        };
        return LoadAsset(Path.Combine("Flags", file));
    }

    /// <summary>
    /// Builds one button per language found in the game folder, each with a flag and a short code,
    /// all wired to LanguageOption_Click. The menu is disabled when no languages are found, and
    /// pinned at a fixed offset from the top of its canvas.
    /// </summary>
    private void BuildLanguageMenu()
    {
        LanguageMenuItems.Children.Clear();
        var languages = TranslationService.AvailableLanguages(GameDirectory);
        foreach (var language in languages)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Image
            {
                Source = FlagSource(language),
                Width = 28,
                Height = 20,
                Stretch = Stretch.Uniform
            });
            row.Children.Add(new TextBlock
            {
                Text = language.Split('-')[0].ToUpperInvariant(),
                FontSize = 15,
                Foreground = Brushes.White,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            var button = new Button
            {
                Style = (Style)FindResource("TinyButton"),
                Height = 38,
                Tag = language,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Content = row,
                ToolTip = language
            };
            button.Click += LanguageOption_Click;
            LanguageMenuItems.Children.Add(button);
        }
        LanguageMenu.IsEnabled = languages.Count > 0;
        Canvas.SetTop(LanguageMenu, 76);
    }

    /// <summary>
    /// While busy, the main button acts as pause and cancels the download token. During a check or
    /// verification the token is null, so the click only plays a sound. Otherwise the action
    /// follows _launcherState; Download and Update also need a fetched manifest.
    /// </summary>
    private async void MainAction_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            UiSoundService.Play("cancel");
            _downloadCancellation?.Cancel();
            return;
        }

        if (_launcherState == LauncherState.Offline)
        {
            UiSoundService.Play("check");
            await RefreshUpdateStateAsync();
            return;
        }

        if (_launcherState == LauncherState.Ready)
        {
            UiSoundService.Play("confirm");
            LaunchGame();
            return;
        }

        if (_launcherState is LauncherState.Download or LauncherState.Update && _remoteManifest is not null)
        {
            UiSoundService.Play("confirm");
            await StartDownloadAsync();
        }
    }

    /// <summary>
    /// Checks both executables again before starting, because files can disappear after
    /// verification. A ".bat" entry point runs from its own folder and anything else from the game
    /// root; "bin/start.bat" runs in the game's bin folder. After a start, the launcher either
    /// closes without the download question or minimises, depending on settings.
    /// </summary>
    private void LaunchGame()
    {
        var executable = Path.Combine(GameDirectory, _activeGame.Executable.Replace('/', Path.DirectorySeparatorChar));
        var requiredExecutable = string.IsNullOrWhiteSpace(_activeGame.RequiredExecutable)
            ? null
            : Path.Combine(GameDirectory, _activeGame.RequiredExecutable.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(executable) || requiredExecutable is not null && !File.Exists(requiredExecutable))
        {
            GameStatusText.Text = "Cliente incompleto. Use REPARAR JOGO nas configurações.";
            MessageBox.Show("O executável de " + _activeGame.Name + " não foi encontrado. Use REPARAR JOGO nas configurações.", LauncherName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var extension = Path.GetExtension(executable);
            var workingDirectory = extension.Equals(".bat", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(executable)
                : GameDirectory;
            var process = Process.Start(new ProcessStartInfo(executable)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = true
            });
            if (process is null)
            {
                throw new InvalidOperationException("O Windows não iniciou o cliente.");
            }
            GameStatusText.Text = "Cliente iniciado.";
            _discordPresence.SetState("Jogando " + _activeGame.DiscordState);
            if (_settings.CloseAfterGameLaunch)
            {
                _closingApproved = true;
                Close();
            }
            else
            {
                WindowState = WindowState.Minimized;
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Iniciar jogo", ex);
            MessageBox.Show("Não foi possível iniciar o jogo.\n\n" + ex.Message, LauncherName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Downloads and applies the required files. It first refuses to run while busy, without a
    /// manifest, outside the Download or Update state, in a protected folder, or with too little
    /// disk space. Progress reports drive the bar and details. A successful or partly successful
    /// run ends in Ready. Cancellation, reported as a pause, and failures keep the state, so the
    /// same button can resume. The finally block always releases _busy and the token.
    /// </summary>
    private async Task StartDownloadAsync()
    {
        if (_busy || _remoteManifest is null || _launcherState is not (LauncherState.Download or LauncherState.Update))
        {
            return;
        }

        if (GameCatalog.IsUnsafeInstallDirectory(GameDirectory, LauncherDirectory))
        {
            MessageBox.Show(
                "A pasta selecionada é protegida pelo Windows. Altere o local do jogo antes de continuar.",
                LauncherName,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        if (!HasEnoughDiskSpace(out var requiredBytes, out var availableBytes))
        {
            UiSoundService.Play("cancel");
            GameStatusText.Text = "Espaço insuficiente no disco selecionado.";
            MessageBox.Show(
                $"Não há espaço suficiente para concluir a instalação.\n\nNecessário: {FormatBytes(requiredBytes)}\nDisponível: {FormatBytes(availableBytes)}\n\nAltere a pasta do jogo nas configurações ou libere espaço no disco.",
                LauncherName,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        _busy = true;
        _downloadCancellation = new CancellationTokenSource();
        _downloadStopwatch.Restart();
        _discordPresence.SetState("Baixando atualização");
        MainAction.Visibility = Visibility.Visible;
        MainAction.Content = "Ⅱ     PAUSAR DOWNLOAD";
        MainAction.Background = CreateNeonBrush(true);
        UpdateProgress.Visibility = Visibility.Visible;
        DownloadDetailGrid.Visibility = Visibility.Visible;
        // When the update replaces configs.pck, the installed language is read first so it can be
        // written back into the new file afterwards. "en-US" means nothing needs restoring.
        var languageToKeep = _activeGame.SupportsLanguages && _requiredFiles.Any(file => file.Path.Replace('\\', '/').Equals("package/configs.pck", StringComparison.OrdinalIgnoreCase))
            ? _translationService.GetInstalledLanguage(GameDirectory)
            : "en-US";

        try
        {
            // Progress created on the UI thread posts its callbacks back there, so the lambda
            // updates controls directly. Speed uses only this session's bytes, so resumed data
            // does not inflate it. ETA divides the bytes still missing overall by that speed.
            // Example: 200 of 1,000 MB done, 50 MB this session in 10 s gives 5 MB/s and an ETA of
            // 160 s, shown as "02m 40s".
            var progress = new Progress<DownloadProgress>(item =>
            {
                var percent = item.TotalBytes == 0 ? 0 : (double)item.DownloadedBytes / item.TotalBytes;
                var elapsed = _downloadStopwatch.Elapsed;
                var speed = elapsed.TotalSeconds > 0.5 ? item.TransferredThisSessionBytes / elapsed.TotalSeconds : 0;
                var remaining = speed > 0 ? TimeSpan.FromSeconds((item.TotalBytes - item.DownloadedBytes) / speed) : TimeSpan.Zero;
                UpdateProgress.Value = percent;
                GameStatusText.Text = $"Baixando arquivo {item.FileIndex} de {item.FileCount} — {percent:P0}";
                CurrentFileText.Text = Path.GetFileName(item.CurrentFile);
                TransferredText.Text = FormatBytes(item.DownloadedBytes) + " / " + FormatBytes(item.TotalBytes);
                SpeedText.Text = FormatSpeed(speed);
                EtaText.Text = FormatTime(remaining);
            });
            await _updateService.DownloadAndApplyAsync(GameDirectory, GameDataDirectory, _remoteManifest, _requiredFiles, progress, _downloadCancellation.Token);
            // The saved language is restored only if the new client still offers it.
            if (languageToKeep != "en-US" && TranslationService.AvailableLanguages(GameDirectory).Contains(languageToKeep, StringComparer.OrdinalIgnoreCase))
            {
                await _translationService.SetClientLanguageInPckAsync(GameDirectory, languageToKeep, _downloadCancellation.Token);
            }
            ConfigureLanguageControls();
            _requiredFiles = Array.Empty<ManifestFile>();
            _launcherState = LauncherState.Ready;
            // After a full apply, the client version shown equals the server version.
            GameStatusText.Text = $"Versão {_remoteManifest.Version} • Cliente atualizado";
            _discordPresence.SetState("Pronto para jogar");
            VersionInfoText.Text = $"Cliente: v{_remoteManifest.Version} • Servidor: v{_remoteManifest.Version}";
            MainAction.Content = "▶     INICIAR JOGO";
            MainAction.Visibility = Visibility.Visible;
            // Auto-launch happens only on this full-success path; the path with skipped optional
            // files never starts the game.
            if (_settings.LaunchAfterUpdate)
            {
                LaunchGame();
            }
        }
        catch (OperationCanceledException)
        {
            GameStatusText.Text = "Download pausado. Clique em CONTINUAR para retomar exatamente de onde parou.";
            _discordPresence.SetState("Download pausado");
            MainAction.Content = "▶     CONTINUAR DOWNLOAD";
        }
        catch (OptionalExtraFilesSkippedException ex)
        {
            LauncherLog.Info($"Atualização principal concluída; {ex.Paths.Count} arquivo(s) extra(s) em es ficaram pendentes.");
            if (languageToKeep != "en-US" && TranslationService.AvailableLanguages(GameDirectory).Contains(languageToKeep, StringComparer.OrdinalIgnoreCase))
            {
                await _translationService.SetClientLanguageInPckAsync(GameDirectory, languageToKeep, _downloadCancellation.Token);
            }
            ConfigureLanguageControls();
            _requiredFiles = Array.Empty<ManifestFile>();
            _launcherState = LauncherState.Ready;
            GameStatusText.Text = $"Jogo atualizado • {ex.Paths.Count} arquivo(s) extra(s) em es pendente(s)";
            _discordPresence.SetState("Pronto para jogar");
            VersionInfoText.Text = $"Cliente: v{_remoteManifest.Version} • Servidor: v{_remoteManifest.Version}";
            MainAction.Content = "▶     INICIAR JOGO";
            MainAction.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Download ou atualização do jogo", ex);
            GameStatusText.Text = "Falha no download. Os arquivos .part poderão ser retomados.";
            MainAction.Content = "▶     CONTINUAR DOWNLOAD";
            _discordPresence.SetState("Atualização interrompida");
            MessageBox.Show("A atualização não foi concluída.\n\n" + ex.Message, LauncherName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            _downloadCancellation?.Dispose();
            _downloadCancellation = null;
            _downloadStopwatch.Reset();
            MainAction.Background = CreateNeonBrush(false);
            UpdateProgress.Visibility = Visibility.Collapsed;
            DownloadDetailGrid.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Required bytes are the sum of the pending file sizes, with negative sizes counted as zero,
    /// plus 512 MiB of headroom. Pending files of 1.5 GiB therefore need 2 GiB free. A path with no
    /// root, or an IO, access or argument error, returns false with zero available, which blocks
    /// the download.
    /// </summary>
    private bool HasEnoughDiskSpace(out long requiredBytes, out long availableBytes)
    {
        requiredBytes = _requiredFiles.Sum(file => Math.Max(0L, file.Size)) + 512L * 1024 * 1024;
        availableBytes = 0;

        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(GameDirectory));
            if (string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            availableBytes = new DriveInfo(root).AvailableFreeSpace;
            return availableBytes >= requiredBytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            LauncherLog.Error("Verificar espaço em disco", ex);
            return false;
        }
    }

    private void GameSelector_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("button");
        ApplyGame();
    }

    private void ApplyGame()
    {
        GameSelectorText.Text = _activeGame.Name;
        HeadlineText.Text = _activeGame.ShortName;
        HeroImage.Source = LoadProfileImage(_activeGame.Background);
    }

    /// <summary>
    /// The launcher's folder without trailing separators, taken from the running executable's path.
    /// It throws if that path cannot be determined.
    /// </summary>
    private static string LauncherDirectory => Path.GetDirectoryName(Environment.ProcessPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
        ?? throw new InvalidOperationException("Não foi possível localizar a pasta do DraveLix.");
    /// <summary>
    /// The game folder is resolved against the launcher folder, while the data folder holding the
    /// local manifest is resolved against the shared storage root.
    /// </summary>
    private string GameDirectory => _activeGame.ResolveInstallDirectory(LauncherDirectory);
    private string GameDataDirectory => _activeGame.ResolveDataDirectory(GameCatalog.StorageRoot);

    /// <summary>
    /// Moves a manifest.json left in the game folder into the data folder, but only when the data
    /// folder has none yet. An existing manifest in the data folder wins, and the old file is left
    /// in place. A failed move is logged and the check continues without it.
    /// </summary>
    private void MigrateLegacyManifest()
    {
        var legacyManifest = Path.Combine(GameDirectory, "manifest.json");
        var activeManifest = Path.Combine(GameDataDirectory, "manifest.json");
        if (!File.Exists(legacyManifest) || File.Exists(activeManifest))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(GameDataDirectory);
            File.Move(legacyManifest, activeManifest);
            LauncherLog.Info("Manifesto migrado para: " + activeManifest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Error("Migrar manifesto local", ex);
        }
    }

    /// <summary>
    /// The central state refresh, and it does nothing while busy. An unconfigured game gets a
    /// fixed, disabled "in configuration" state. Otherwise it fetches the remote manifest and may
    /// stop early at a launcher install or update prompt. It then verifies local files against the
    /// manifest and sets Ready, Download or Update. Any failure leads to Offline, whose button
    /// retries. _busy is held for the whole check and always released.
    /// </summary>
    private async Task RefreshUpdateStateAsync()
    {
        if (_busy)
        {
            return;
        }

        if (!_activeGame.IsConfigured)
        {
            _launcherState = LauncherState.Offline;
            _remoteManifest = null;
            _requiredFiles = Array.Empty<ManifestFile>();
            UpdatePromptOverlay.Visibility = Visibility.Collapsed;
            UpdateProgress.Visibility = Visibility.Collapsed;
            DownloadDetailGrid.Visibility = Visibility.Collapsed;
            GameStatusText.Text = "Aura Kingdom Oblarex • servidor de atualização ainda não configurado";
            MainAction.Content = "EM CONFIGURAÇÃO";
            MainAction.Visibility = Visibility.Visible;
            MainAction.IsEnabled = false;
            _discordPresence.SetState("Visualizando Aura Kingdom Oblarex");
            return;
        }

        _busy = true;
        MigrateLegacyManifest();
        UpdatePromptOverlay.Visibility = Visibility.Collapsed;
        _launcherUpdatePrompt = false;
        // The main button stays hidden and disabled until the check reaches a result. On the two
        // launcher-prompt paths it stays hidden, so only the prompt's own buttons can act.
        MainAction.Visibility = Visibility.Collapsed;
        MainAction.IsEnabled = false;
        UpdateProgress.Value = 0;
        UpdateProgress.Visibility = Visibility.Visible;
        DownloadDetailGrid.Visibility = Visibility.Collapsed;
        GameStatusText.Text = _localization["Status.Checking"];
        _discordPresence.SetState("Verificando arquivos");
        LauncherLog.Info("Verificando cliente em: " + GameDirectory);

        try
        {
            _remoteManifest = await _updateService.GetRemoteManifestAsync();
            // A launcher running from anywhere other than its official install folder must install
            // itself first. A manifest without a usable installer counts as a failed check and
            // ends Offline.
            if (!IsOfficialLauncherInstallation())
            {
                var installer = _remoteManifest.Launcher;
                if (installer is null || !installer.HasInstaller)
                {
                    throw new InvalidDataException("O launcher precisa ser instalado antes de baixar o jogo, mas o manifesto não contém um instalador válido.");
                }
                _launcherInstallRequired = true;
                _launcherUpdatePrompt = true;
                UpdatePromptKicker.Text = "INSTALAÇÃO DO LAUNCHER";
                UpdatePromptTitle.Text = "Instale o DraveLix para continuar";
                UpdatePromptBody.Text = "Antes de baixar ou atualizar o jogo, o DraveLix precisa ser instalado no Windows.\n\nSerá baixado o instalador oficial v" + installer.Version + ". Depois da instalação, o launcher abrirá novamente e continuará a verificação do jogo.";
                UpdatePromptLaterButton.Content = _localization["Common.Close"];
                UpdatePromptConfirmButton.Content = _localization["Common.InstallNow"];
                UpdatePromptOverlay.Visibility = Visibility.Visible;
                GameStatusText.Text = _localization["Status.InstallRequired"];
                UpdateProgress.Visibility = Visibility.Collapsed;
                return;
            }

            // A newer launcher is offered before any game file is checked, unless the user already
            // dismissed the offer for this game selection.
            if (!_launcherUpdateDismissed && _remoteManifest.Launcher is { } launcher && LauncherUpdateService.IsNewer(launcher))
            {
                _launcherInstallRequired = false;
                _launcherUpdatePrompt = true;
                UpdatePromptKicker.Text = "ATUALIZAÇÃO DO LAUNCHER";
                UpdatePromptTitle.Text = "Nova versão do launcher: v" + launcher.Version;
                UpdatePromptBody.Text = "Uma versão nova do aplicativo está disponível. Deseja baixá-la e reiniciar o launcher agora? O progresso do jogo será preservado.";
                UpdatePromptLaterButton.Content = _localization["Common.Later"];
                UpdatePromptConfirmButton.Content = _localization["Common.UpdateNow"];
                UpdatePromptOverlay.Visibility = Visibility.Visible;
                GameStatusText.Text = "Atualização do launcher disponível";
                UpdateProgress.Visibility = Visibility.Collapsed;
                return;
            }

            var localManifest = GameUpdateService.LoadLocalManifest(GameDataDirectory);
            VersionInfoText.Text = localManifest is null
                ? $"Servidor: v{_remoteManifest.Version} • Cliente não instalado"
                : $"Cliente: v{localManifest.Version} • Servidor: v{_remoteManifest.Version}";

            // The callback calls Dispatcher.Invoke, so it can update the UI from whichever thread
            // reports verification progress.
            var verificationProgress = new InlineProgress<(int Current, int Total)>(item => Dispatcher.Invoke(() =>
            {
                GameStatusText.Text = $"Verificando arquivos {item.Current} de {item.Total}...";
                UpdateProgress.Value = item.Total == 0 ? 0 : (double)item.Current / item.Total;
            }));
            _requiredFiles = await _updateService.GetRequiredFilesVerifiedAsync(_remoteManifest, localManifest, GameDirectory, verificationProgress);
            LauncherLog.Info($"Verificação concluída. Manifesto local: {(localManifest is null ? "ausente" : localManifest.Version)}; arquivos necessários: {_requiredFiles.Count}.");
            UpdateProgress.Value = 1;
            UpdateProgress.Visibility = Visibility.Collapsed;

            if (_requiredFiles.Count == 0)
            {
                // With nothing to download, the remote manifest becomes the local one whenever the
                // local manifest is missing or its version string differs, compared ordinally
                // ("1.0" and "1.00" differ).
                if (localManifest is null || !string.Equals(localManifest.Version, _remoteManifest.Version, StringComparison.Ordinal))
                {
                    await GameUpdateService.SaveLocalManifestAsync(GameDataDirectory, _remoteManifest);
                }
                _launcherState = LauncherState.Ready;
                GameStatusText.Text = $"v{_remoteManifest.Version} • {_localization["Status.Ready"]}";
                _discordPresence.SetState("Pronto para jogar");
                MainAction.Content = _localization["Action.Start"];
                MainAction.Visibility = Visibility.Visible;
                MainAction.IsEnabled = true;
                // Clearing the key means a later update to a version pair that was prompted before
                // is still announced.
                _promptedUpdateKey = null;
            }
            else
            {
                // No local manifest means a fresh install; a manifest that exists but is outdated
                // means an update.
                _launcherState = localManifest is null ? LauncherState.Download : LauncherState.Update;
                GameStatusText.Text = localManifest is null
                    ? $"Cliente não instalado • {_remoteManifest.FileCount} arquivos disponíveis"
                    : $"Atualização disponível • {_requiredFiles.Count} arquivo(s) necessário(s)";
                _discordPresence.SetState(localManifest is null ? "Cliente ainda não instalado" : "Atualização disponível");
                MainAction.Content = _launcherState == LauncherState.Download ? _localization["Action.Download"] : _localization["Action.Update"];
                MainAction.Visibility = Visibility.Visible;
                MainAction.IsEnabled = true;
                // Keys look like "1.2->1.3", or "none->1.3" when nothing is installed. The prompt
                // opens only when the key differs from the last one shown.
                var promptKey = (localManifest?.Version ?? "none") + "->" + _remoteManifest.Version;
                if (!string.Equals(_promptedUpdateKey, promptKey, StringComparison.Ordinal))
                {
                    _promptedUpdateKey = promptKey;
                    ShowUpdatePrompt();
                }
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Consulta de atualizações", ex);
            _launcherState = LauncherState.Offline;
            GameStatusText.Text = "Não foi possível consultar o servidor de atualização";
            MainAction.Content = _localization["Action.Retry"];
            MainAction.Visibility = Visibility.Visible;
            MainAction.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
            VersionInfoText.Text = _localization["Status.ServerUnavailable"];
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Fills the shared overlay with the client update offer: the file count, the total size and
    /// the target version. It clears the install-required flag, so "Later" only hides the overlay.
    /// </summary>
    private void ShowUpdatePrompt()
    {
        if (_remoteManifest is null)
        {
            return;
        }

        _launcherInstallRequired = false;
        UpdatePromptKicker.Text = "ATUALIZAÇÃO DO CLIENTE";
        UpdatePromptLaterButton.Content = _localization["Common.Later"];
        UpdatePromptConfirmButton.Content = _localization["Common.UpdateNow"];
        var title = _launcherState == LauncherState.Download ? "Instalação disponível" : "Nova atualização disponível";
        var totalBytes = _requiredFiles.Sum(x => x.Size);
        UpdatePromptTitle.Text = title + ": v" + _remoteManifest.Version;
        UpdatePromptBody.Text = $"Foram preparados {_requiredFiles.Count} arquivo(s), totalizando {FormatBytes(totalBytes)}.\n\nDeseja atualizar {_activeGame.Name} agora?";
        UpdatePromptOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// For a client update, "Later" just hides the overlay and the main button stays available. For
    /// a mandatory launcher install it closes the launcher. For an optional launcher update it
    /// records the dismissal and re-runs the check, which then continues to the game files.
    /// </summary>
    private void UpdatePromptLater_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("cancel");
        UpdatePromptOverlay.Visibility = Visibility.Collapsed;
        if (_launcherUpdatePrompt)
        {
            if (_launcherInstallRequired)
            {
                _closingApproved = true;
                Close();
                return;
            }
            _launcherUpdatePrompt = false;
            _launcherUpdateDismissed = true;
            _ = RefreshUpdateStateAsync();
        }
    }

    /// <summary>
    /// Sends the confirm click to the launcher update when the overlay was about the launcher, and
    /// to the game download otherwise.
    /// </summary>
    private async void UpdatePromptConfirm_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("confirm");
        UpdatePromptOverlay.Visibility = Visibility.Collapsed;
        if (_launcherUpdatePrompt)
        {
            _launcherUpdatePrompt = false;
            await StartLauncherUpdateAsync();
            return;
        }

        await StartDownloadAsync();
    }

    /// <summary>
    /// Downloads the launcher release named in the manifest. It then starts either its installer or
    /// an in-place replacement of the running executable, and closes the window. The download uses
    /// no cancellation token, so it cannot be paused. A failed mandatory install shows the prompt
    /// again; a failed optional update counts as dismissed. Only a dismissal triggers a fresh check
    /// in finally, after _busy is released.
    /// </summary>
    private async Task StartLauncherUpdateAsync()
    {
        if (_busy || _remoteManifest?.Launcher is not { } release)
        {
            return;
        }

        _busy = true;
        var progressStopwatch = Stopwatch.StartNew();
        UpdateProgress.Value = 0;
        UpdateProgress.Visibility = Visibility.Visible;
        DownloadDetailGrid.Visibility = Visibility.Visible;
        CurrentFileText.Text = release.HasInstaller ? "Instalador do DraveLix" : "DraveLix.exe";
        TransferredText.Text = FormatBytes(0) + " / " + FormatBytes(release.EffectiveSize);
        SpeedText.Text = "Calculando...";
        EtaText.Text = "Calculando...";
        _discordPresence.SetState("Atualizando o launcher");
        try
        {
            GameStatusText.Text = "Baixando launcher v" + release.Version + "...";
            MainAction.IsEnabled = false;
            // The percentage is clamped to the range 0 to 1 and is zero when the expected size is
            // unknown (zero). Once the bytes reach the expected size, the status changes from
            // downloading to validating.
            var progress = new InlineProgress<long>(downloaded => Dispatcher.Invoke(() =>
            {
                var percent = release.EffectiveSize > 0 ? Math.Clamp((double)downloaded / release.EffectiveSize, 0, 1) : 0;
                var speed = progressStopwatch.Elapsed.TotalSeconds > 0.5 ? downloaded / progressStopwatch.Elapsed.TotalSeconds : 0;
                UpdateProgress.Value = percent;
                GameStatusText.Text = downloaded >= release.EffectiveSize
                    ? "Validando atualização do launcher..."
                    : $"Baixando launcher v{release.Version} — {percent:P0}";
                TransferredText.Text = FormatBytes(downloaded) + " / " + FormatBytes(release.EffectiveSize);
                SpeedText.Text = FormatSpeed(speed);
                EtaText.Text = FormatTime(speed > 0 ? TimeSpan.FromSeconds(Math.Max(0, release.EffectiveSize - downloaded) / speed) : TimeSpan.Zero);
            }));
            var package = await _launcherUpdateService.DownloadAsync(release, CancellationToken.None, progress);
            GameStatusText.Text = "Atualização validada. Reiniciando launcher...";
            if (release.HasInstaller)
            {
                LauncherUpdateService.StartInstaller(package, _settings.LauncherLanguage);
            }
            else
            {
                LauncherUpdateService.StartReplacement(package, Environment.ProcessPath!);
            }
            _closingApproved = true;
            Close();
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Atualização do launcher", ex);
            MessageBox.Show("Não foi possível atualizar o launcher.\n\n" + ex.Message, LauncherName, MessageBoxButton.OK, MessageBoxImage.Error);
            if (_launcherInstallRequired)
            {
                _launcherUpdatePrompt = true;
                UpdatePromptOverlay.Visibility = Visibility.Visible;
                GameStatusText.Text = "Não foi possível instalar o launcher";
            }
            else
            {
                _launcherUpdateDismissed = true;
            }
        }
        finally
        {
            progressStopwatch.Stop();
            UpdateProgress.Visibility = Visibility.Collapsed;
            DownloadDetailGrid.Visibility = Visibility.Collapsed;
            _busy = false;
            MainAction.IsEnabled = true;
            if (_launcherUpdateDismissed)
            {
                await RefreshUpdateStateAsync();
            }
        }
    }

    /// <summary>
    /// The launcher counts as officially installed only when its executable sits directly in a
    /// fixed vendor folder under Program Files, named after LauncherName. A missing process path
    /// returns false.
    /// </summary>
    private static bool IsOfficialLauncherInstallation()
    {
        var currentExe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExe))
        {
            return false;
        }

        var officialDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Oblarex Games",
            LauncherName);
        // The comparison ignores case and trailing separators, so "C:\...\DraveLix\" and
        // "c:\...\dravelix" count as the same folder.
        return string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(Path.GetFullPath(currentExe)) ?? ""),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(officialDir)),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks every file in the manifest against the disk. Without a manifest, it runs the normal
    /// update check instead. Missing or changed files become the required set in Update state, so
    /// the main button, labelled for repair, downloads only those files. showDialog chooses between
    /// message boxes and the settings status line.
    /// </summary>
    private async Task VerifyInstallationAsync(bool showDialog = true)
    {
        if (_remoteManifest is null)
        {
            await RefreshUpdateStateAsync();
            return;
        }

        _busy = true;
        MainAction.Visibility = Visibility.Collapsed;
        MainAction.IsEnabled = false;
        UpdateProgress.Value = 0;
        UpdateProgress.Visibility = Visibility.Visible;

        try
        {
            GameStatusText.Text = "Verificando integridade dos arquivos...";
            var verificationProgress = new InlineProgress<(int Current, int Total)>(item => Dispatcher.Invoke(() =>
            {
                GameStatusText.Text = $"Verificando integridade {item.Current} de {item.Total}...";
                SettingsStatusText.Text = GameStatusText.Text;
                UpdateProgress.Value = item.Total == 0 ? 0 : (double)item.Current / item.Total;
            }));
            // The work runs on the thread pool, which is why the progress callback dispatches back
            // to the UI thread.
            var missing = await Task.Run(async () => await _updateService.VerifyFilesAsync(GameDirectory, GameDataDirectory, _remoteManifest, verificationProgress));
            UpdateProgress.Value = 1;
            UpdateProgress.Visibility = Visibility.Collapsed;

            if (missing.Count == 0)
            {
                _launcherState = LauncherState.Ready;
                MainAction.Content = "▶     INICIAR JOGO";
                MainAction.Visibility = Visibility.Visible;
                MainAction.IsEnabled = true;
                if (showDialog)
                {
                    MessageBox.Show("Todos os arquivos do cliente estão íntegros.", LauncherName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SettingsStatusText.Text = "Verificação concluída: todos os arquivos estão íntegros.";
                }
            }
            else
            {
                _requiredFiles = missing;
                _launcherState = LauncherState.Update;
                MainAction.Content = "⌕     REPARAR JOGO";
                MainAction.Visibility = Visibility.Visible;
                MainAction.IsEnabled = true;
                if (showDialog)
                {
                    MessageBox.Show($"Foram encontrados {missing.Count} arquivo(s) ausente(s) ou alterado(s). Clique em REPARAR JOGO para baixar somente o necessário.", LauncherName, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    SettingsStatusText.Text = $"{missing.Count} arquivo(s) precisam de reparação. Feche este painel e clique em REPARAR JOGO.";
                }
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Verificação de integridade", ex);
            if (showDialog)
            {
                ShowInfo("Não foi possível verificar os arquivos.\n\n" + ex.Message);
            }
            else
            {
                SettingsStatusText.Text = "Não foi possível verificar: " + ex.Message;
            }
            MainAction.Content = "↻     TENTAR NOVAMENTE";
            MainAction.Visibility = Visibility.Visible;
            MainAction.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Sizes under 1 GiB show as megabytes with one decimal, larger ones as gigabytes with two
    /// decimals. 1,572,864 bytes gives "1.5 MB" and 1.5 GiB gives "1.50 GB", with separators set by
    /// the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / 1024d / 1024:N1} MB";
        }
        return $"{bytes / 1024d / 1024 / 1024:N2} GB";
    }

    /// <summary>
    /// The brighter gradient marks the main button while a download is running; the darker one is
    /// its idle look.
    /// </summary>
    private static LinearGradientBrush CreateNeonBrush(bool active) => active ? new LinearGradientBrush(
        Color.FromRgb(79, 59, 29),
        Color.FromRgb(159, 119, 42),
        new Point(0, 0),
        new Point(1, 1)
    ) : new LinearGradientBrush(
        Color.FromRgb(22, 19, 15),
        Color.FromRgb(56, 45, 24),
        new Point(0, 0),
        new Point(1, 1)
    );

    /// <summary>
    /// A speed of zero or less shows placeholder text instead of "0.0 MB/s".
    /// </summary>
    private static string FormatSpeed(double bytesPerSecond) => bytesPerSecond > 0
        ? FormatBytes((long)bytesPerSecond) + "/s"
        : "calculando velocidade";

    /// <summary>
    /// One hour or more shows as hours and minutes, so 3,725 s is "1h 02m". Shorter spans show
    /// minutes and seconds, so 160 s is "02m 40s". Zero or negative shows a placeholder.
    /// </summary>
    private static string FormatTime(TimeSpan value) => value <= TimeSpan.Zero
        ? "calculando"
        : value.TotalHours >= 1
            ? $"{(int)value.TotalHours}h {value.Minutes:D2}m"
            : $"{value.Minutes:D2}m {value.Seconds:D2}s";

    private void RegionSelector_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Play("button");
        MessageBox.Show("Seleção de região será conectada aos presets portados da source do Collapse.", "Região");
    }

    /// <summary>
    /// Each social button carries its link in Tag. The link opens in the default browser, and a
    /// failure is logged and shown.
    /// </summary>
    private void Social_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string url })
        {
            return;
        }

        UiSoundService.Play("button");
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Abrir link externo", ex);
            ShowInfo("Não foi possível abrir o link.\n\n" + ex.Message);
        }
    }

    private static void ShowInfo(string message) => MessageBox.Show(message, LauncherName);

    /// <summary>
    /// Loads an image packed into the application under its reference-asset folder, with
    /// backslashes turned into URI slashes. OnLoad reads the data during EndInit instead of keeping
    /// the source open.
    /// </summary>
    private static BitmapImage LoadAsset(string filename)
    {
        var uri = new Uri("pack://application:,,,/Assets/CollapseReference/" + filename.Replace('\\', '/'), UriKind.Absolute);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = uri;
        image.EndInit();
        return image;
    }

    /// <summary>
    /// An absolute source, such as a web address or a full file path, is used as given. Anything
    /// else is read relative to the launcher folder. The bitmap is frozen after loading, which
    /// makes it read-only.
    /// </summary>
    private static BitmapImage LoadProfileImage(string source)
    {
        var uri = Uri.TryCreate(source, UriKind.Absolute, out var remoteUri)
            ? remoteUri
            : new Uri(Path.GetFullPath(Path.Combine(LauncherDirectory, source)), UriKind.Absolute);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = uri;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Runs once the window is shown. The shared counter is bumped for the initial game, and patch
    /// notes and banners start without being awaited, so they never delay the update check. A first
    /// run shows the setup overlay and leaves the check to its Continue or existing-game buttons.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var selectionVersion = ++_gameSelectionVersion;
        ApplyGame();
        BuildGameLibrary();
        ConfigureLanguageControls();
        _ = InitializePatchNotesAsync(_activeGame, selectionVersion);
        _ = RefreshBannersAsync();
        _bannerRefreshTimer.Start();
        if (!_settings.FirstRunCompleted)
        {
            ShowFirstRun();
            return;
        }
        await RefreshUpdateStateAsync();
    }
}
