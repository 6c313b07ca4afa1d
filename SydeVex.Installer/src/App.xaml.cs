/*
 * Turns any exception that reaches the top of the UI thread or the process into an error message
 * box telling the user to restart the installer. The handlers are attached in the constructor,
 * before startup creates and shows the main window, so failures during window creation are also
 * reported.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace SydeVex.Installer;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Report(e.Exception);
        // Marking the exception handled keeps the installer running after the message instead of
        // letting WPF end the process.
        e.Handled = true;
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object and may not be an Exception, in which case nothing is
        // shown.
        if (e.ExceptionObject is Exception ex) Report(ex);
    }

    private static void Report(Exception ex)
    {
        MessageBox.Show(
            ex.Message + "\n\nЗакройте программу и запустите установщик снова.",
            "ELTENO Access — непредвиденная ошибка",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
