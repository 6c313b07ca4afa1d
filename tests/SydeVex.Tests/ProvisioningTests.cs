/*
 * Tests the rules of TORROREX.ini provisioning and the parts around them: line reconciliation,
 * name validation, finding per-year files and the ownership record store. Reconcile takes a file's
 * lines, the wanted names and the names owned so far. It returns the new lines, the names now
 * owned and whether anything changed, and its name comparisons ignore case and surrounding spaces.
 */
using System;
using System.IO;
using System.Linq;
using SydeVex.Client.Services;
using SydeVex.Core.Provisioning;
using Xunit;

namespace SydeVex.Tests;

public class TorrorexIniSyncTests
{
    private static readonly string[] None = Array.Empty<string>();

    [Fact]
    public void ReconcileAppendsKeepsUserLinesAndNeverClaimsThem()
    {
        var lines = new[] { "; мои серверы", "user.local", "", "Shared.example" };
        // Shared.example is already the user's line, so shared.example matches it regardless of
        // case and is neither added nor claimed.
        var result = TorrorexIniSync.Reconcile(lines, new[] { "new.example", "shared.example" }, None);

        Assert.True(result.Changed);
        // New names go at the end, and comments and blank lines stay where they were.
        Assert.Equal(new[] { "; мои серверы", "user.local", "", "Shared.example", "new.example" }, result.Lines);
        Assert.Equal(new[] { "new.example" }, result.OwnedNames);
    }

    [Fact]
    public void ReconcileRemovesOnlyOwnedNamesNoLongerDesired()
    {
        var lines = new[] { "user.local", " OLD.example ", "kept.example" };
        // OLD.example is owned and no longer wanted, so it goes despite its case and spaces.
        // gone.example is owned but not in the file, so it is simply dropped from the owned list.
        var result = TorrorexIniSync.Reconcile(lines, new[] { "kept.example" }, new[] { "old.example", "kept.example", "gone.example" });

        Assert.Equal(new[] { "user.local", "kept.example" }, result.Lines);
        Assert.Equal(new[] { "kept.example" }, result.OwnedNames);

        // Cleanup is a Reconcile with no wanted names.
        var cleanup = TorrorexIniSync.Reconcile(result.Lines, None, result.OwnedNames);
        Assert.Equal(new[] { "user.local" }, cleanup.Lines);
        Assert.Empty(cleanup.OwnedNames);
    }

    [Fact]
    public void ReconcileReportsNoChangeWhenNothingMoves()
    {
        var lines = new[] { "a.example", "b.example" };
        // A.example matches the already owned a.example, so the lines come back unchanged.
        var result = TorrorexIniSync.Reconcile(lines, new[] { "A.example" }, new[] { "a.example" });
        Assert.False(result.Changed);
        Assert.Equal(lines, result.Lines);
        Assert.Equal(new[] { "a.example" }, result.OwnedNames);
    }

    [Fact]
    public void ValidNamesTrimsDropsUnsafeAndDuplicateNames()
    {
        // Trims names and drops null or blank ones, names containing a line break, space or
        // semicolon, and repeats that differ only in case, keeping the first spelling.
        var names = TorrorexIniSync.ValidNames(new[] { " rs1.example ", "", null, "  ", "bad\nline", "two words", "x;y", "RS1.EXAMPLE", "10.0.0.5", "rs_2-a" });
        Assert.Equal(new[] { "rs1.example", "10.0.0.5", "rs_2-a" }, names);
    }
}

public class TorrorexIniLocatorTests
{
    [Fact]
    public void FindsYearsByTheirFileOrTheirRevitFolder()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string programData = Path.Combine(root, "ProgramData"), programFiles = Path.Combine(root, "Program Files");
        var locator = new TorrorexIniLocator(new PhysicalTorrorexFileSystem());
        // Nothing is found while neither root folder exists.
        Assert.Empty(locator.FindLocations(programData, programFiles));

        string file2019 = Path.Combine(programData, "Autodesk", "Revit Server 2019", "Config", "TORROREX.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(file2019)!);
        File.WriteAllText(file2019, "");
        // A year counts when its config file exists or when only a program folder for that year
        // exists.
        Directory.CreateDirectory(Path.Combine(programFiles, "Autodesk", "Revit 2024"));

        var found = locator.FindLocations(programData, programFiles);
        Assert.Equal(new[] { 2019, 2024 }, found.Select(l => l.Year));
        Assert.Equal(file2019, found[0].Path);
        // For a year found through its program folder, the returned path names a file that does
        // not exist yet.
        Assert.False(File.Exists(found[1].Path));
        Assert.True(TorrorexIniLocator.TryGetYear(found[1].Path, out int year));
        Assert.Equal(2024, year);
        // The year is read only from the config-folder layout, not from a program folder name.
        Assert.False(TorrorexIniLocator.TryGetYear(Path.Combine(root, "Revit 2024", "TORROREX.ini"), out _));
        Directory.Delete(root, true);
    }
}

[Collection("DataFolder")]
public class ManagedTorrorexStateStoreTests : IDisposable
{
    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void RoundTripsAndRefusesADamagedFile()
    {
        var store = new ManagedTorrorexStateStore();
        Assert.Empty(store.Load().Files);

        var state = new ManagedTorrorexState();
        state.Files[@"C:\ProgramData\Autodesk\Revit Server 2024\Config\TORROREX.ini"] = new ManagedTorrorexFile { OwnedNames = new[] { "a.example", "b.example" } };
        store.Save(state);

        var loaded = store.Load();
        // A lowercase spelling of the saved path finds the same entry.
        Assert.Equal(new[] { "a.example", "b.example" }, loaded.Files[@"c:\programdata\autodesk\revit server 2024\config\torrorex.ini"].OwnedNames);

        File.WriteAllText(Path.Combine(_data.Access, "torrorex-state.json"), "{ broken");
        // A damaged file throws instead of loading as empty, unlike a missing one.
        Assert.ThrowsAny<Exception>(() => store.Load());
    }
}

/// <summary>Points the per-user data folder (XDG_DATA_HOME here) at a temporary one.</summary>
public sealed class DataFolder : IDisposable
{
    /// <summary>
    /// Captured before the constructor changes the variable, so Dispose can restore it, including
    /// when it was unset.
    /// </summary>
    private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public DataFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    /// <summary>
    /// The folder that holds the ownership record file under the redirected root.
    /// </summary>
    public string Access => Path.Combine(Root, "ELTENO", "Access");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // Deletes the whole temporary tree, including any record file written during the test.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
