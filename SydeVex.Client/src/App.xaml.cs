/*
 * Starts the WPF client in one of two ways: any command-line argument runs a one-shot command and
 * exits, otherwise it enforces a single running instance. A second instance only signals the first
 * one and quits, while the first creates the main window and listens for those signals to restore
 * it from the tray. Unhandled exceptions from both the UI dispatcher and the app domain are
 * written to the critical error log.
 */
using System;
using System.Windows;
using SydeVex.Client.Services;

namespace SydeVex.Client;

public partial class App : Application
{
    private SingleInstanceService? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Both handlers are attached before any branching, so command mode and startup failures
        // are covered too.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        // Command mode returns before single-instance setup, so it never blocks on or signals a
        // running instance.
        if (e.Args.Length > 0)
        {
            RunCommandMode(e.Args);
            return;
        }

        try
        {
            _singleInstance = SingleInstanceService.Create();
        }
        catch (Exception ex)
        {
            CriticalErrorLog.Write("Could not initialize single-instance coordination", ex);
            Shutdown(1);
            return;
        }

        if (!_singleInstance.IsPrimaryInstance)
        {
            try
            {
                _singleInstance.SignalPrimaryInstance();
            }
            catch (Exception ex)
            {
                CriticalErrorLog.Write("Could not activate the primary application instance", ex);
            }
            // This exits with the default code, so a failed signal still ends this instance
            // normally.
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        try
        {
            // The callback can fire from the listener rather than the UI thread, so
            // DispatchActivation marshals the restore onto the dispatcher.
            _singleInstance.StartListening(() => DispatchActivation(window));
        }
        catch (Exception ex)
        {
            CriticalErrorLog.Write("Could not start the application activation listener", ex);
            Shutdown(1);
            return;
        }
        window.Show();
    }

    private void DispatchActivation(MainWindow window)
    {
        try
        {
            // Skips queuing work once the dispatcher is shutting down, where BeginInvoke would
            // have no effect.
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
            {
                Dispatcher.BeginInvoke(new Action(window.RestoreFromTray));
            }
        }
        catch (Exception ex)
        {
            CriticalErrorLog.Write("Could not dispatch application activation", ex);
        }
    }

    private void RunCommandMode(string[] args)
    {
        const string cleanupCommand = "--cleanup-torrorex";
        // Only exactly one argument equal to the cleanup flag is accepted; extra or unknown
        // arguments exit with code 1.
        if (args.Length == 1 && args[0] == cleanupCommand)
        {
            using var provisioning = new TorrorexIniProvisioningService();
            // Blocks the startup thread until cleanup finishes; the exit code is 0 on success and
            // 1 otherwise.
            var success = provisioning.CleanupAllAsync().GetAwaiter().GetResult();
            Shutdown(success ? 0 : 1);
            return;
        }

        CriticalErrorLog.Write("Unknown client command mode", null);
        Shutdown(1);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Remains null in command mode or when Create threw, hence the null-conditional call.
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        CriticalErrorLog.Write("Unhandled dispatcher exception", e.Exception);
        MessageBox.Show("Приложение столкнулось с критической ошибкой. Подробности записаны рядом с программой.", "RSNBIM Access", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message box
        // instead of terminating.
        e.Handled = true;
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
        {
            CriticalErrorLog.Write("Unhandled application exception", exception);
        }
    }
}
