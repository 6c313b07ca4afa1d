/*
 * Tests the client's TORROREX.ini provisioning service on temporary per-year config folders, and
 * tests the critical error log. Each provisioning test starts with two files, one with CRLF line
 * endings and one with LF line endings. Each has its own byte prefix, and both are already listed
 * in the ownership record, so the service treats them as its files. Failures reach the test
 * through the service's Failed event and are collected in _failures. The DataFolder collection
 * keeps these tests from running in parallel with other tests that redirect the per-user data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SydeVex.Client.Services;
using SydeVex.Core.Diagnostics;
using SydeVex.Core.Provisioning;
using Xunit;

namespace SydeVex.Tests;

/// <summary>
/// The client's TorrorexIniProvisioningService as the client calls it. Its files are found through
/// the ownership record, in temporary folders named like Revit Server ones.
/// </summary>
[Collection("DataFolder")]
public class TorrorexIniProvisioningServiceTests : IDisposable
{
    /// <summary>
    /// Prefixes written before the text and expected back unchanged, which shows that the service
    /// keeps each file's byte-order mark.
    /// </summary>
    private static readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };
    private static readonly byte[] Utf16Bom = { 0xFF, 0xFE };
    /// <summary>
    /// Field initializers run before the constructor body, so the redirected data folder is already
    /// in place when the ownership record is saved.
    /// </summary>
    private readonly DataFolder _data = new();
    private readonly string _file2023, _file2024;
    private readonly List<string> _failures = new();

    public TorrorexIniProvisioningServiceTests()
    {
        _file2023 = IniPath(2023);
        _file2024 = IniPath(2024);
        // Line endings differ per file; the assertions below check that appended names follow each
        // file's own ending.
        File.WriteAllBytes(_file2023, Utf8Bom.Concat(Encoding.UTF8.GetBytes("user.local\r\n")).ToArray());
        File.WriteAllBytes(_file2024, Utf16Bom.Concat(Encoding.Unicode.GetBytes("мой-сервер\n")).ToArray());
        var state = new ManagedTorrorexState();
        // Empty entries put both paths in the ownership record with no owned names, which is how
        // the service finds them.
        state.Files[_file2023] = new ManagedTorrorexFile();
        state.Files[_file2024] = new ManagedTorrorexFile();
        new ManagedTorrorexStateStore().Save(state);
    }

    public void Dispose() => _data.Dispose();

    private string IniPath(int year)
    {
        // Builds the path under the temporary root, and creates only the folder, not the file.
        string path = Path.Combine(_data.Root, "ProgramData", "Autodesk", "Revit Server " + year, "Config", "TORROREX.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    private TorrorexIniProvisioningService CreateService()
    {
        var service = new TorrorexIniProvisioningService();
        // Every message is kept so tests can check both how many failures there were and what they
        // say.
        service.Failed += (_, e) => _failures.Add(e.UserMessage);
        return service;
    }

    private static TorrorexServerTarget[] Targets(params (string Name, int? Version)[] servers)
        => servers.Select(s => new TorrorexServerTarget(s.Name, s.Version)).ToArray();

    private static void AssertContent(string path, byte[] bom, Encoding encoding, string text)
        => Assert.Equal(bom.Concat(encoding.GetBytes(text)), File.ReadAllBytes(path));

    [Fact]
    public async Task SynchronizeWritesEachYearKeepsTheFormatAndLaterRunsRemoveOnlyItsNames()
    {
        using (var service = CreateService())
        {
            // Returns 2, one per file written. The name with a space is dropped, and unversioned
            // names go to both years in target order. So 2023 gets any.example then
            // rs2023.example, and 2024 gets rs2024.example then any.example.
            Assert.Equal(2, await service.SynchronizeAsync(Targets(("rs2024.example", 2024), ("any.example", null), ("rs2023.example", 2023), ("bad name", null))));
            AssertContent(_file2023, Utf8Bom, Encoding.UTF8, "user.local\r\nany.example\r\nrs2023.example\r\n");
            AssertContent(_file2024, Utf16Bom, Encoding.Unicode, "мой-сервер\nrs2024.example\nany.example\n");

            // The names added earlier but no longer wanted are removed. In 2023, user.local
            // already exists as the user's line and is not appended, while 2024 gains it, so both
            // files change again.
            Assert.Equal(2, await service.SynchronizeAsync(Targets(("rs2024.example", 2024), ("user.local", null))));
            AssertContent(_file2023, Utf8Bom, Encoding.UTF8, "user.local\r\n");
            AssertContent(_file2024, Utf16Bom, Encoding.Unicode, "мой-сервер\nrs2024.example\nuser.local\n");
        }

        // A new start reads the ownership record back, as the cleanup command does.
        using (var cleanup = CreateService())
        {
            // A new instance has no memory of the first, so cleanup works only from the saved
            // record.
            Assert.True(await cleanup.CleanupAllAsync());
        }
        AssertContent(_file2023, Utf8Bom, Encoding.UTF8, "user.local\r\n");
        // user.local leaves 2024, where the service appended it, but stays in 2023, where it was
        // the user's own line.
        AssertContent(_file2024, Utf16Bom, Encoding.Unicode, "мой-сервер\n");
        // After cleanup the record holds no files at all.
        Assert.Empty(new ManagedTorrorexStateStore().Load().Files);
        Assert.Empty(_failures);
    }

    [Fact]
    public async Task AFileThatFailsIsReportedWithItsPathWhileTheOthersAreWritten()
    {
        using var service = CreateService();
        // An exclusive lock holds for root too.
        using (new FileStream(_file2024, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // With one file locked the result is -1 rather than a count, yet the other file is
            // still written.
            Assert.Equal(-1, await service.SynchronizeAsync(Targets(("any.example", null))));
        }

        // The single failure message names the year folder together with the full path of the
        // locked file.
        Assert.Contains("- Revit Server 2024: " + _file2024, Assert.Single(_failures));
        AssertContent(_file2023, Utf8Bom, Encoding.UTF8, "user.local\r\nany.example\r\n");
        // The failed file stays in the record, so its names can still be removed on a later run.
        Assert.True(new ManagedTorrorexStateStore().Load().Files.ContainsKey(_file2024));
    }

    [Fact]
    public async Task ADamagedOwnershipRecordDisablesTheServiceAndTouchesNoFile()
    {
        // An unparseable ownership record; every operation must then refuse to run.
        File.WriteAllText(Path.Combine(_data.Access, "torrorex-state.json"), "[");
        using var service = CreateService();

        Assert.Null(service.CreatePreview(Targets(("any.example", null))));
        Assert.Equal(-1, await service.SynchronizeAsync(Targets(("any.example", null))));
        Assert.False(await service.CleanupAllAsync());
        Assert.Equal(2, _failures.Count);
        // The 2023 file keeps its original bytes, so no write happened.
        AssertContent(_file2023, Utf8Bom, Encoding.UTF8, "user.local\r\n");
    }

    [Fact]
    public async Task PreviewListsEachYearsNamesAndWhatWillBeRemoved()
    {
        using var service = CreateService();
        var first = service.CreatePreview(Targets(("rs2024.example", 2024), ("any.example", null))).Items;
        // One item per recorded file, ordered by year.
        Assert.Equal(new[] { "Revit Server 2023", "Revit Server 2024" }, first.Select(i => i.VersionText));
        Assert.Equal(_file2024, first[1].Path);
        // The 2024 list keeps target order: the versioned name first, then the unversioned one.
        Assert.Equal(new[] { "rs2024.example", "any.example" }, first[1].ServerNames);
        Assert.Equal("Серверов к записи: 2", first[1].CountText);
        // Nothing is owned yet, so no item removes anything.
        Assert.False(first[0].RemovesManagedEntries);

        await service.SynchronizeAsync(Targets(("any.example", 2023)));
        // 2024 holds no name of the service's any more, so only 2023 is still its file.
        var emptied = Assert.Single(service.CreatePreview(Targets()).Items);
        Assert.False(emptied.HasServers);
        Assert.True(emptied.RemovesManagedEntries);
        Assert.StartsWith("Ранее добавленные", emptied.EmptyText);
    }
}

public class CriticalErrorLogTests
{
    [Fact]
    public void WritesDatedEntriesAndTheSinksWarningsBesideTheProgram()
    {
        // A fresh marker keeps this run's lines apart from older ones in the same shared log file.
        string marker = Guid.NewGuid().ToString("N");
        CriticalErrorLog.Write("entry " + marker, new InvalidOperationException("boom " + marker));
        CriticalErrorLog.Sink.Write(LogLevel.Warn, "warn " + marker);
        CriticalErrorLog.Sink.Write(LogLevel.Debug, "debug " + marker);

        // The log file sits beside the test assembly, under AppContext.BaseDirectory.
        string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SydeVex.Client.log"));
        // Each entry starts with a four-digit year, a time to the second and a signed
        // hours:minutes offset.
        Assert.Matches(@"\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} [+-]\d{2}:\d{2} entry " + marker, log);
        Assert.Contains("InvalidOperationException: boom " + marker, log);
        Assert.Contains("Warn: warn " + marker, log);
        // The sink writes Warn messages but not Debug ones.
        Assert.DoesNotContain("debug " + marker, log);
    }
}
