/*
 * Drives the installer window through three panels (idle, busy and result) and runs an install or
 * uninstall of the client on a thread-pool thread through InstallationService. RunAsync uses
 * _isRunning to stop overlapping runs, shows the busy panel, and then shows the result panel with
 * success or failure text; any exception from the service becomes the failure result. The
 * service's log messages are marshalled to the UI thread into StatusBox. After success the result
 * button closes the window, after failure it returns to the idle panel, and closing is refused
 * while an operation runs.
 */
using System.Threading.Tasks;
using System.Windows;
using SydeVex.Installer.Services;

namespace SydeVex.Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// One service instance handles both operations and the log subscription made in the
    /// constructor.
    /// </summary>
    private readonly InstallationService _service = new();
    /// <summary>
    /// Set only while RunAsync is in progress; it blocks re-entry and window closing.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Recorded by ShowResult so OnResultButton knows whether to close the window or go back.
    /// </summary>
    private bool _lastOperationSucceeded;

    public MainWindow()
    {
        InitializeComponent();
        // The service runs inside Task.Run, so its messages can arrive off the UI thread;
        // BeginInvoke queues the update on the dispatcher. Each message replaces the box's text
        // rather than appending to it.
        _service.LogMessage += message => Dispatcher.BeginInvoke(() => StatusBox.Text = message);
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        await RunAsync(uninstall: false);
    }

    private async void OnUninstall(object sender, RoutedEventArgs e)
    {
        var answer = MessageBox.Show(
            "Удалить клиент, его токены и настройки автозапуска?",
            "ELTENO Access",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);

        // Cancel, or closing the box, leaves the installation untouched.
        if (answer == MessageBoxResult.OK)
        {
            await RunAsync(uninstall: true);
        }
    }

    private async Task RunAsync(bool uninstall)
    {
        // A second click before the first run finishes is ignored, not queued.
        if (_isRunning)
        {
            return;
        }

        _isRunning = true;
        ShowBusy(uninstall);
        try
        {
            // The work runs on the thread pool so the window keeps repainting; the await resumes
            // on the UI thread, so the code after it can touch controls.
            await Task.Run(() =>
            {
                if (uninstall)
                {
                    _service.Uninstall();
                }
                else
                {
                    _service.Install();
                }
            });
            ShowResult(
                succeeded: true,
                title: uninstall ? "Клиент удалён" : "Установка завершена",
                message: uninstall
                    ? "ELTENO Access и сохранённые токены удалены с этого компьютера."
                    : "ELTENO Access установлен и уже запущен в системном трее.");
        }
        catch
        {
            // The exception itself is not shown; StatusBox still holds the last message the
            // service logged.
            ShowResult(
                succeeded: false,
                title: "Операция не завершена",
                message: "Не удалось изменить установку ELTENO Access. Вернитесь назад и повторите попытку.");
        }
        finally
        {
            // Runs on both paths so the buttons, disabled in ShowBusy, are enabled again even
            // after a failure.
            _isRunning = false;
            InstallButton.IsEnabled = true;
            UninstallButton.IsEnabled = true;
        }
    }

    private void ShowBusy(bool uninstall)
    {
        IdlePanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Collapsed;
        BusyPanel.Visibility = Visibility.Visible;
        InstallButton.IsEnabled = false;
        UninstallButton.IsEnabled = false;
        // Cleared so messages from a previous run don't show during this one.
        StatusBox.Clear();
        BusyTitle.Text = uninstall ? "Удаление" : "Установка";
    }

    private void ShowResult(bool succeeded, string title, string message)
    {
        _lastOperationSucceeded = succeeded;
        BusyPanel.Visibility = Visibility.Collapsed;
        IdlePanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;
        ResultTitle.Text = title;
        ResultMessage.Text = message;

        // Success takes a brush from the window's resources, where FindResource throws if the key
        // is missing; failure uses a brush built here from fixed RGB values.
        ResultIconBorder.Background = succeeded
            ? (System.Windows.Media.Brush)FindResource("EltenoBlueLight")
            : new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(254, 226, 226));
        ResultIcon.Foreground = (System.Windows.Media.Brush)FindResource(succeeded ? "EltenoSuccess" : "EltenoError");
        ResultIcon.Text = succeeded ? "\uE73E" : "\uE711";
        ResultButton.Content = succeeded ? "Закрыть" : "Назад";
    }

    private void OnResultButton(object sender, RoutedEventArgs e)
    {
        if (_lastOperationSucceeded)
        {
            Close();
            return;
        }

        // After a failure the user goes back to the idle panel to retry.
        ResultPanel.Visibility = Visibility.Collapsed;
        IdlePanel.Visibility = Visibility.Visible;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isRunning)
        {
            // Stops the window closing mid-operation; it can close once the finally block in
            // RunAsync clears the flag.
            e.Cancel = true;
        }
    }
}
