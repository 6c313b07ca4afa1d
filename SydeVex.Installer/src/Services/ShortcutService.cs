/*
 * Creates and removes the client's per-user shortcuts: one .lnk on the desktop and one in a folder
 * under the Start menu Programs folder. Shortcuts are written through the Windows Shell link COM
 * object, and RunSta runs those calls on a dedicated STA thread. If any step fails, Install rolls
 * back only the shortcut files it newly created and then rethrows. Uninstall attempts every
 * deletion even after a failure and then raises one InvalidOperationException that wraps the first
 * error.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SydeVex.Installer.Services;

public sealed class ShortcutService
{
    private const string ShortcutFileName = "ELTENO Access.lnk";
    private const string StartMenuDirectoryName = "ELTENO";

    public void Install(string clientPath, string workingDirectory)
    {
        var desktopShortcut = GetDesktopShortcutPath();
        var startMenuDirectory = GetStartMenuDirectory();
        var startMenuShortcut = Path.Combine(startMenuDirectory, ShortcutFileName);
        // Captured before any writes so a rollback can tell existing shortcuts from ones this call
        // made; an existing shortcut that Save overwrote is left in place on rollback.
        var desktopShortcutExisted = File.Exists(desktopShortcut);
        var startMenuShortcutExisted = File.Exists(startMenuShortcut);
        // Both folders are created up front so Save can write into them; CreateDirectory does
        // nothing when a folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(desktopShortcut)!);
        Directory.CreateDirectory(startMenuDirectory);

        try
        {
            // Both shortcuts are written in one STA call; if the desktop one succeeds and the
            // Start menu one fails, the catch below also removes the desktop one when it is new.
            RunSta(() =>
            {
                CreateShortcut(desktopShortcut, clientPath, workingDirectory);
                CreateShortcut(startMenuShortcut, clientPath, workingDirectory);
            });
        }
        catch
        {
            DeleteNewShortcut(desktopShortcut, desktopShortcutExisted);
            DeleteNewShortcut(startMenuShortcut, startMenuShortcutExisted);
            // Removes the Start menu folder only if it ended up empty. Cleanup errors are
            // swallowed so the original exception is the one that propagates.
            TryDeleteStartMenuDirectoryIfEmpty(startMenuDirectory);
            throw;
        }
    }

    public void Uninstall()
    {
        var desktopShortcut = GetDesktopShortcutPath();
        var startMenuDirectory = GetStartMenuDirectory();
        var startMenuShortcut = Path.Combine(startMenuDirectory, ShortcutFileName);
        // Keeps only the first error; later errors are dropped so every step still runs.
        Exception? failure = null;

        TryDeleteShortcut(desktopShortcut, ref failure);
        TryDeleteShortcut(startMenuShortcut, ref failure);
        try
        {
            // Runs after both deletes so the folder counts as empty when the Start menu shortcut
            // was its only entry.
            DeleteStartMenuDirectoryIfEmpty(startMenuDirectory);
        }
        catch (Exception exception)
        {
            failure ??= exception;
        }

        if (failure is not null)
        {
            // The first failure becomes the inner exception.
            throw new InvalidOperationException("Не удалось удалить пользовательские ярлыки ELTENO Access.", failure);
        }
    }

    private static void CreateShortcut(string shortcutPath, string clientPath, string workingDirectory)
    {
        // With throwOnError, a missing class registration fails here instead of returning null.
        var shellType = Type.GetTypeFromCLSID(ShellLinkClassId, throwOnError: true);
        var shellObject = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException("Не удалось создать системный объект ярлыка Windows.");

        try
        {
            // The cast performs a QueryInterface for IShellLinkW; the IPersistFile cast below does
            // the same for saving.
            var link = (IShellLinkW)shellObject;
            link.SetPath(clientPath);
            link.SetWorkingDirectory(workingDirectory);
            link.SetDescription("ELTENO Access");
            // Icon index 0 selects the first icon embedded in the client executable.
            link.SetIconLocation(clientPath, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcutPath, fRemember: true);
        }
        finally
        {
            // Releases the COM object at once rather than at finalization, on both success and
            // failure.
            Marshal.FinalReleaseComObject(shellObject);
        }
    }

    private static string GetDesktopShortcutPath() =>
        Path.Combine(
            GetRequiredFolder(Environment.SpecialFolder.DesktopDirectory),
            ShortcutFileName);

    private static string GetStartMenuDirectory() =>
        Path.Combine(
            GetRequiredFolder(Environment.SpecialFolder.Programs),
            StartMenuDirectoryName);

    private static string GetRequiredFolder(Environment.SpecialFolder folder)
    {
        var path = Environment.GetFolderPath(folder);
        // An empty path means the folder could not be resolved; Path.Combine with it would produce
        // a bare relative file name, so this throws instead.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new DirectoryNotFoundException(
                $"Windows не вернула путь к пользовательской папке {folder}.");
        }

        return path;
    }

    /// <summary>
    /// Runs the action on a new STA thread and blocks the caller until it finishes, because the
    /// Shell link object is apartment-threaded COM.
    /// </summary>
    private static void RunSta(Action action)
    {
        Exception? failure = null;
        using var completed = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                // Stored rather than thrown because an exception escaping a thread would end the
                // process.
                failure = exception;
            }
            finally
            {
                completed.Set();
            }
        })
        {
            // A background thread won't keep the process alive if the process exits while the
            // thread is still running.
            IsBackground = true,
            Name = "ELTENO Shortcut STA"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits for the finally block above to signal, so failure is set before it is read.
        completed.Wait();

        if (failure is not null)
        {
            // Rethrows on the caller's thread and keeps the original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static void DeleteNewShortcut(string path, bool existedBeforeInstall)
    {
        // Shortcuts that existed before Install are kept on rollback.
        if (existedBeforeInstall)
        {
            return;
        }

        // Errors are ignored so rollback goes on to the next item and the original exception is
        // still rethrown.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteShortcut(string path, ref Exception? failure)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            failure ??= exception;
        }
    }

    private static void TryDeleteStartMenuDirectoryIfEmpty(string path)
    {
        try
        {
            DeleteStartMenuDirectoryIfEmpty(path);
        }
        catch
        {
        }
    }

    private static void DeleteStartMenuDirectoryIfEmpty(string path)
    {
        // Any remaining file or subfolder keeps the directory; a non-recursive Directory.Delete
        // would also refuse a non-empty one.
        if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
        {
            Directory.Delete(path);
        }
    }

    /// <summary>
    /// Class ID of the Windows Shell link object, which CreateShortcut instantiates.
    /// </summary>
    private static readonly Guid ShellLinkClassId = new("00021401-0000-0000-C000-000000000046");

    /// <summary>
    /// The methods follow the COM vtable order, and calls are dispatched by slot position, so
    /// reordering or removing declarations, including unused getters, would call the wrong native
    /// method.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath(
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file,
            int fileLength,
            nint findData,
            uint flags);

        void GetIdList(out nint itemIdList);
        void SetIdList(nint itemIdList);

        void GetDescription(
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description,
            int descriptionLength);

        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);

        void GetWorkingDirectory(
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory,
            int directoryLength);

        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);

        void GetArguments(
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments,
            int argumentsLength);

        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCommand(out int showCommand);
        void SetShowCommand(int showCommand);

        void GetIconLocation(
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath,
            int iconPathLength,
            out int iconIndex);

        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint windowHandle, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}
