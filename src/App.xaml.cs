using System.Windows;

namespace DraveLix.Wpf;

public partial class App : Application
{
    private SingleInstanceService? _singleInstance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The old launcher still holds the single-instance lock while it closes, so the
        // replacement runs before that lock is ever asked for.
        if (e.Args is ["--apply-launcher-update", var installedExe, var processId])
        {
            try
            {
                await LauncherUpdateService.ApplyReplacementAsync(installedExe, int.Parse(processId));
            }
            catch (Exception ex)
            {
                LauncherLog.Error("Aplicar atualização do launcher", ex);
                MessageBox.Show("Não foi possível aplicar a atualização do launcher.\n\n" + ex.Message, "DraveLix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Shutdown();
            return;
        }

        // The installer hands over the language chosen in it and waits for this process to end.
        if (e.Args is ["--set-language", var code])
        {
            LauncherSettings.SetLauncherLanguage(code);
            Shutdown();
            return;
        }

        _singleInstance = new SingleInstanceService();
        if (!_singleInstance.IsPrimary)
        {
            SingleInstanceService.ActivatePrimary();
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        // The listener calls back on a pool thread, so the window is reached through its Dispatcher.
        _singleInstance.StartListening(() => window.Dispatcher.Invoke(() =>
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
        }));
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
