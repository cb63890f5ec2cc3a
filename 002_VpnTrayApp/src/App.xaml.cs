using System.ComponentModel;
using System.Windows;
using VpnTrayApp.Services;
using VpnTrayApp.ViewModels;

namespace VpnTrayApp;

/// <summary>
/// Creates the real services and the main view model, and keeps the program in the tray: closing
/// the window hides it, and Exit stops the tunnel before the program ends.
/// </summary>
public partial class App : Application
{
    private readonly List<IDisposable> _disposables = [];
    private IAgentClient _agentClient = null!;
    private MainViewModel _viewModel = null!;
    private MainWindow _mainWindow = null!;
    private bool _exiting;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var options = AppClientOptions.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        var apiClient = new ApiClient(options);
        var queue = new ClientDiagnosticQueue();
        var clientDiagnostics = new ClientDiagnosticsService(queue, apiClient);
        _agentClient = new AgentClient(options);
        _viewModel = new MainViewModel(
            apiClient,
            _agentClient,
            new LocalSessionStore(),
            new LocalizationService(new LocalClientSettingsStore()),
            new ClientUpdateService(apiClient),
            new InstallerLaunchHelper(),
            Quit,
            new DiagnosticsFolderService(),
            clientDiagnostics,
            new FailureDiagnosticsPublisher(queue, clientDiagnostics));

        var openItem = new System.Windows.Forms.ToolStripMenuItem(_viewModel.OpenMenuLabel, null, (_, _) => ShowMainWindow());
        var exitItem = new System.Windows.Forms.ToolStripMenuItem(_viewModel.ExitMenuLabel, null, async (_, _) => await ExitAsync());
        var trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Shield,
            Text = _viewModel.AppTitle,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
            Visible = true
        };
        trayIcon.ContextMenuStrip.Items.AddRange([openItem, exitItem]);
        trayIcon.ContextMenuStrip.Opening += (_, _) =>
        {
            openItem.Text = _viewModel.OpenMenuLabel;
            exitItem.Text = _viewModel.ExitMenuLabel;
        };
        trayIcon.DoubleClick += (_, _) => ShowMainWindow();
        _disposables.AddRange([trayIcon, clientDiagnostics, apiClient]);

        _mainWindow = new MainWindow { DataContext = _viewModel };
        _mainWindow.Closing += OnMainWindowClosing;
        _mainWindow.Show();
        await _viewModel.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _disposables.ForEach(disposable => disposable.Dispose());
        base.OnExit(e);
    }

    private void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            _mainWindow.Hide();
        }
    }

    private void ShowMainWindow()
    {
        _mainWindow.Show();
        _mainWindow.Activate();
    }

    /// <summary>
    /// The program ends only once the agent no longer runs a tunnel.
    /// </summary>
    private async Task ExitAsync()
    {
        _viewModel.SetExitPending(true);
        bool stopped;
        try
        {
            stopped = !(await _agentClient.GetStatusAsync()).IsRunning ||
                      !(await _agentClient.DisconnectAsync()).IsRunning;
        }
        catch (Exception)
        {
            stopped = false;
        }

        if (stopped)
        {
            Quit();
            return;
        }

        _viewModel.SetExitPending(false);
        _viewModel.SetSafeExitFailedMessage();
        ShowMainWindow();
    }

    private void Quit()
    {
        _exiting = true;
        Shutdown();
    }
}
