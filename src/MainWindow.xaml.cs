/*
 * The setup's window. It takes the install folder, the scope and the shortcut choices and runs the
 * install with its progress shown. Started with --uninstall it runs the uninstall as soon as it is
 * loaded; with --quiet as well it asks nothing and ends the application when done, with exit code
 * 0 on success and 1 on failure.
 */
using System.Windows;

namespace HexaguardPro.Setup;

public partial class MainWindow : Window
{
    private readonly InstallerService _installer = new();

    public MainWindow()
    {
        InitializeComponent();
        // Set here rather than in XAML so that OnScopeChanged, which prefills the folder, finds
        // every control already created.
        CurrentUserOption.IsChecked = true;
    }

    private InstallationScope SelectedScope =>
        AllUsersOption.IsChecked == true ? InstallationScope.AllUsers : InstallationScope.CurrentUser;

    private void OnScopeChanged(object sender, RoutedEventArgs e)
    {
        InstallDirectoryBox.Text = InstallerService.GetDefaultInstallDirectory(SelectedScope);
    }

    private async void OnInstallClick(object sender, RoutedEventArgs e)
    {
        var options = new InstallOptions(
            InstallDirectoryBox.Text,
            SelectedScope,
            DesktopShortcutBox.IsChecked == true,
            StartMenuShortcutBox.IsChecked == true);
        await RunAsync(() => _installer.InstallAsync(options, ReportProgress));
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var arguments = App.StartupArguments;
        if (!arguments.Contains("--uninstall"))
        {
            return;
        }

        OptionsPanel.Visibility = Visibility.Collapsed;
        InstallButton.Visibility = Visibility.Collapsed;
        var quiet = arguments.Contains("--quiet");
        if (!quiet &&
            MessageBox.Show(this, "Soll Hexaguard Pro entfernt werden?", Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            Application.Current.Shutdown();
            return;
        }

        var succeeded = await RunAsync(() => _installer.UninstallAsync(ReportProgress));
        // Without --quiet the window stays open so the result can be read.
        if (quiet)
        {
            Application.Current.Shutdown(succeeded ? 0 : 1);
        }
    }

    private async Task<bool> RunAsync(Func<Task> run)
    {
        // Off while a run goes on, so a second click cannot start another one beside it.
        InstallButton.IsEnabled = false;
        try
        {
            await run();
            return true;
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
            return false;
        }
        finally
        {
            InstallButton.IsEnabled = true;
        }
    }

    private void ReportProgress(InstallerProgress progress)
    {
        // InstallerService reports from a pool thread, and controls may only be changed on the
        // window's own thread.
        Dispatcher.BeginInvoke(() =>
        {
            ProgressIndicator.Value = progress.Percent;
            StatusText.Text = progress.Message;
        });
    }
}
