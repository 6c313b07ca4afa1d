using System;
using System.ComponentModel;
using System.Windows;
using SydeVex.Client.Services;

namespace SydeVex.Client;

/// <summary>
/// The token list with each token's state and servers, the TORROREX.ini writer with its preview,
/// and the tray icon. Closing the window hides it to the tray; only the tray's "Выйти" exits.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MultiTokenConnectionManager _manager = new();
    private readonly TrayController _tray;
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        _tray = new TrayController(RestoreFromTray, AddTokenFromTray, Exit);
        TokenList.ItemsSource = _manager.Tokens;
        _manager.AggregateStateChanged += (_, state) => _tray.SetState(state);
        _manager.TokenChanged += (_, _) => WriteButton.IsEnabled = _manager.CanWriteTorrorexIni;
        // The write may raise this on a pool thread, so the message box is queued on the UI thread.
        _manager.TorrorexProvisioningFailed += (_, e) => Dispatcher.BeginInvoke(() =>
            MessageBox.Show(this, e.UserMessage, "ELTENO Access", MessageBoxButton.OK, MessageBoxImage.Warning));
        _manager.Start();
    }

    public void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void AddTokenFromTray()
    {
        RestoreFromTray();
        TokenBox.Focus();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        _manager.Add(TokenBox.Text);
        TokenBox.Clear();
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        _manager.Remove(((TokenViewModel)((FrameworkElement)sender).DataContext).Id);
    }

    private void OnWrite(object sender, RoutedEventArgs e)
    {
        // Null when writing is not allowed yet or the files could not be found; the failure is
        // already reported through TorrorexProvisioningFailed.
        var preview = _manager.CreateTorrorexIniPreview();
        if (preview == null) return;
        PreviewList.ItemsSource = preview.Items;
        PreviewPanel.Visibility = Visibility.Visible;
    }

    private void OnPreviewCancel(object sender, RoutedEventArgs e)
    {
        PreviewPanel.Visibility = Visibility.Collapsed;
    }

    private async void OnPreviewConfirm(object sender, RoutedEventArgs e)
    {
        PreviewPanel.Visibility = Visibility.Collapsed;
        WriteButton.IsEnabled = false;
        int result = await _manager.WriteTorrorexIniAsync();
        WriteButton.IsEnabled = _manager.CanWriteTorrorexIni;
        // -1 is reported through TorrorexProvisioningFailed.
        if (result >= 0)
            MessageBox.Show(this, $"TORROREX.ini обновлены. Проверено версий Revit Server: {result}.", "ELTENO Access");
        else if (result == -2)
            MessageBox.Show(this, "Дождитесь, пока все токены получат список серверов.", "ELTENO Access");
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_exiting) return;
        e.Cancel = true;
        Hide();
    }

    private void Exit()
    {
        _exiting = true;
        _manager.Dispose();
        _tray.Dispose();
        Application.Current.Shutdown();
    }
}
