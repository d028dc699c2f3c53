using System.Windows;
using Alvofen.App.Services;
using Alvofen.App.Services.Api;
using Alvofen.App.Views;

namespace Alvofen.App;

/// <summary>
/// One instance runs at a time: a second start hands its file to the first over the pipe and exits.
/// Started with a file, the app opens the send dialog for it; without one, the bulk import window.
/// </summary>
public partial class App : Application
{
    private Mutex? _instanceMutex;
    private IpcService? _ipc;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var file = e.Args.Length > 0 ? e.Args[0] : null;

        _instanceMutex = new Mutex(true, "alvofen_single_instance", out var firstInstance);
        if (!firstInstance)
        {
            if (file is not null)
            {
                await IpcService.TrySendAsync(file);
            }
            Shutdown();
            return;
        }

        _ipc = new IpcService();
        _ipc.FileReceived += path =>
        {
            ShowSendDialog(path);
            ShutdownIfNoWindows();
        };
        _ipc.StartServer();

        if (file is not null)
        {
            ShowSendDialog(file);
        }
        else if (EnsureSignedIn())
        {
            new BulkImportTemplatesWindow().Show();
        }
        // From here the app ends with its last window; the login dialog, shown before any other
        // window, doesn't end it.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        ShutdownIfNoWindows();
    }

    /// <summary>
    /// Signs in first when needed; after a sign-out from the dialog, sign-in comes again and then
    /// the dialog again.
    /// </summary>
    private void ShowSendDialog(string file)
    {
        var mode = ShutdownMode;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            while (EnsureSignedIn())
            {
                var dialog = new PropertyWindow(file);
                dialog.ShowDialog();
                if (!dialog.LoggedOut) break;
            }
        }
        finally
        {
            ShutdownMode = mode;
        }
    }

    /// <summary>
    /// False when the login window was closed without signing in.
    /// </summary>
    private static bool EnsureSignedIn()
    {
        while (AuthService.GetProfile() is null)
        {
            if (new LoginWindow().ShowDialog() != true) return false;
        }
        return true;
    }

    private void ShutdownIfNoWindows()
    {
        if (ShutdownMode == ShutdownMode.OnLastWindowClose && Windows.Count == 0)
        {
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _ipc?.Dispose();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
