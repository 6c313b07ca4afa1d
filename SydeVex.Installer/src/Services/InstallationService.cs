/*
 * Installs the client into a per-user folder under local application data, and removes it again.
 * Install stops running client processes and unpacks a zip embedded as a manifest resource. It
 * then checks that the client executable is present, creates shortcuts through ShortcutService and
 * starts the client. Uninstall stops the client and has the client itself clean up its
 * TORROREX.ini entries. It then removes the shortcuts, the Run autostart value, the token files
 * and the install folder. Progress text goes out through LogMessage, raised on the calling thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace SydeVex.Installer.Services;

public sealed class InstallationService
{
    private const string PayloadResourceName = "PayloadZip";
    private static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ELTENO",
        "Access");
    private static string ClientPath => Path.Combine(InstallDirectory, "SydeVex.Client.exe");
    private readonly ShortcutService _shortcuts = new();

    public event Action<string>? LogMessage;

    public void Install()
    {
        Log("Подготовка файлов клиента");
        // A running client would hold its files open, so it is stopped first and the overwriting
        // extraction below can replace them.
        StopClient();
        Directory.CreateDirectory(InstallDirectory);

        using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResourceName)
            ?? throw new InvalidOperationException("В установщике нет payload клиента."))
        using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            // The trailing separator makes the prefix check exact: a sibling such as
            // "...\ELTENO\Access2\x" does not start with "...\ELTENO\Access\" and is rejected.
            var destinationRoot = Path.GetFullPath(InstallDirectory + Path.DirectorySeparatorChar);
            foreach (var entry in archive.Entries)
            {
                // Directory entries have an empty Name and are skipped, because folders are
                // created from each file's own path.
                if (string.IsNullOrEmpty(entry.Name)) continue;
                var target = Path.GetFullPath(Path.Combine(InstallDirectory, entry.FullName));
                // Entries whose resolved path leaves the install folder, for example "..\x.dll",
                // stop the whole install.
                if (!target.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Payload содержит недопустимый путь.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
            // This check runs after extraction, so on failure the extracted files stay on disk.
            if (!File.Exists(ClientPath)) throw new FileNotFoundException("В payload нет SydeVex.Client.exe.", ClientPath);
            Log("Создание ярлыков");
            _shortcuts.Install(ClientPath, InstallDirectory);
            Log("Клиент установлен");
            Process.Start(new ProcessStartInfo(ClientPath) { UseShellExecute = true })?.Dispose();
        }
    }

    public void Uninstall()
    {
        Log("Остановка клиента");
        StopClient();
        // This must run before the install folder is deleted, because it needs the installed
        // client executable.
        CleanupTorrorexEntries();
        _shortcuts.Uninstall();
        // CreateSubKey opens the key or creates it, and DeleteValue with false does not throw when
        // the value is absent.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            key.DeleteValue("SydeVex", false);
        DeleteFile(Path.Combine(InstallDirectory, "tokens.dat"));
        DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SydeVex", "token.dat"));
        if (Directory.Exists(InstallDirectory)) Directory.Delete(InstallDirectory, recursive: true);
        Log("Клиент удалён");
    }

    private static void StopClient()
    {
        foreach (var process in Process.GetProcessesByName("SydeVex.Client"))
        {
            process.CloseMainWindow();
            // The client gets 5000 ms to close on its own before it is killed.
            if (!process.WaitForExit(5000))
            {
                process.Kill();
                process.WaitForExit();
            }

            process.Dispose();
        }
    }

    private static void DeleteFile(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    private void Log(string message) => LogMessage?.Invoke(message);

    private static void CleanupTorrorexEntries()
    {
        // Without an installed client there is nothing to run, so cleanup is silently skipped.
        if (!File.Exists(ClientPath)) return;
        var psi = new ProcessStartInfo(ClientPath, "--cleanup-torrorex") { UseShellExecute = true };
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить очистку TORROREX.ini.");
        process.WaitForExit();
        // A nonzero exit code aborts Uninstall before shortcuts, registry value and files are
        // removed.
        if (process.ExitCode != 0) throw new InvalidOperationException("Не удалось удалить управляемые записи из TORROREX.ini. Повторите удаление.");
    }
}
