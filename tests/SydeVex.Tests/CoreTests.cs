/*
 * Unit tests for the presence state machine and the core rules beneath it: retry backoff, client
 * identity checks, the stored device id and endpoint address derivation. PresenceControllerTests
 * record every Changed event, so whole state sequences can be compared exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SydeVex.Core;
using SydeVex.Core.Contracts;
using SydeVex.Core.Transport;
using Xunit;

namespace SydeVex.Tests;

public class PresenceControllerTests
{
    private readonly List<PresenceChangedEventArgs> _events = new();
    /// <summary>
    /// Zero jitter makes retry delays exact, so a reset can be checked against exactly 1 second.
    /// </summary>
    private readonly PresenceController _controller = new(backoff: new Backoff(jitterFraction: 0));

    public PresenceControllerTests() => _controller.Changed += (_, e) => _events.Add(e);

    [Fact]
    public void RepeatedStateRaisesNoChangedButEverySnapshotDoes()
    {
        _controller.TokenProvided();
        // The second call leaves the state at Connecting and raises no event.
        _controller.TokenProvided();
        var first = new StateSnapshot { User = "a" };
        var second = new StateSnapshot { User = "b" };
        _controller.SnapshotReceived(first);
        // Going from Online to Online still raises Changed because the event carries a new
        // snapshot.
        _controller.SnapshotReceived(second);
        _controller.ConnectionLost(null);
        // The repeated loss raises no event but still replaces LastReason.
        _controller.ConnectionLost("again");

        // Six calls give four events: the repeated token and the repeated loss add nothing.
        Assert.Equal(new[] { PresenceState.Connecting, PresenceState.Online, PresenceState.Online, PresenceState.Offline },
            _events.ConvertAll(e => e.Current));
        Assert.Same(first, _events[1].Snapshot);
        Assert.Same(second, _events[2].Snapshot);
        Assert.True(_controller.ShouldReconnect);
        Assert.Equal("again", _controller.LastReason);
    }

    [Fact]
    public void TokenClearedDropsSnapshotAndResetsBackoff()
    {
        _controller.SnapshotReceived(new StateSnapshot());
        _controller.NextRetryDelay();
        // Two delays take the backoff to its 4-second step; TokenCleared must bring it back to 1
        // second.
        _controller.NextRetryDelay();
        _controller.TokenCleared();

        Assert.Equal(PresenceState.NotConfigured, _controller.State);
        Assert.Null(_controller.Snapshot);
        // The event raised by clearing also carries a null snapshot.
        Assert.Null(_events[^1].Snapshot);
        Assert.Equal(TimeSpan.FromSeconds(1), _controller.NextRetryDelay());
    }

    [Fact]
    public void RejectionsAreFinal()
    {
        _controller.ConnectionRejected(null);
        Assert.Equal(PresenceState.Rejected, _controller.State);
        Assert.False(_controller.ShouldReconnect);
        // Rejections stop reconnecting, yet a later rejection still changes the state.
        _controller.ClientIdentityRejected(null);
        Assert.Equal(PresenceState.InvalidIdentity, _controller.State);
        Assert.Throws<ArgumentNullException>(() => _controller.SnapshotReceived(null));
    }
}

public class CoreRulesTests
{
    [Fact]
    public void BackoffDoublesUpToTheCapAndResets()
    {
        var backoff = new Backoff(jitterFraction: 0);
        var seconds = new List<double>();
        for (int i = 0; i < 8; i++) seconds.Add(backoff.NextDelay().TotalSeconds);
        // Starts at 1 second and doubles; the step after 32 would be 64, which the 60-second cap
        // cuts down.
        Assert.Equal(new double[] { 1, 2, 4, 8, 16, 32, 60, 60 }, seconds);
        // Many more calls must stay at the cap without overflowing.
        for (int i = 0; i < 2000; i++) backoff.NextDelay();
        Assert.Equal(TimeSpan.FromSeconds(60), backoff.NextDelay());
        backoff.Reset();
        Assert.Equal(TimeSpan.FromSeconds(1), backoff.NextDelay());
    }

    [Fact]
    public void BackoffJitterStaysAroundTheBaseAndUnderTheCap()
    {
        // Base 4 s, cap 60 s, jitter 0.3, and a fixed seed so the sequence repeats on every run.
        var backoff = new Backoff(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(60), 0.3, new Random(7));
        for (int i = 0; i < 200; i++)
        {
            backoff.Reset();
            double first = backoff.NextDelay().TotalSeconds;
            // 4 seconds plus or minus 30% gives the 2.8 to 5.2 range.
            Assert.InRange(first, 2.8, 5.2);
            for (int j = 0; j < 6; j++) Assert.InRange(backoff.NextDelay().TotalSeconds, 0, 60);
        }
        // A jitter fraction of 1 is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => new Backoff(jitterFraction: 1));
    }

    [Theory]
    [InlineData("", "pc")]
    [InlineData("not-a-guid", "pc")]
    [InlineData("00000000-0000-0000-0000-000000000000", "pc")]
    [InlineData("3f2504e04f8941d39a0c0305e82c3301", "pc")]
    [InlineData("3f2504e0-4f89-41d3-9a0c-0305e82c3301", " ")]
    public void ClientIdentityRejectsBadDeviceOrMachine(string deviceId, string machine)
    {
        // Each row breaks one rule. The device id must be a hyphenated GUID, so the unhyphenated
        // one fails too, and the machine name must not be blank.
        Assert.Throws<ArgumentException>(() => new ClientIdentity(deviceId, machine));
    }

    [Fact]
    public void ClientIdentityNormalizesAndLimitsTheMachineName()
    {
        var identity = new ClientIdentity("3F2504E0-4F89-41D3-9A0C-0305E82C3301", "  " + new string('m', 150) + " ");
        // The device id is stored in lowercase.
        Assert.Equal("3f2504e0-4f89-41d3-9a0c-0305e82c3301", identity.DeviceId);
        // Surrounding spaces are trimmed before the 150-character limit applies, and 151
        // characters throw.
        Assert.Equal(150, identity.MachineName.Length);
        Assert.Throws<ArgumentException>(() => new ClientIdentity(identity.DeviceId, new string('m', 151)));
    }

    [Fact]
    public void DeviceIdIsKeptAcrossCallsAndADamagedFileIsReplaced()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "device.id");
        // The first call creates the folder and the file; later calls return the stored id.
        string id = DeviceId.LoadOrCreate(path);
        Assert.Equal(id, DeviceId.LoadOrCreate(path));

        File.WriteAllText(path, "broken");
        // Unparseable content is replaced by a new GUID in D format, which is written back to the
        // same file.
        string replaced = DeviceId.LoadOrCreate(path);
        Assert.NotEqual(id, replaced);
        Assert.True(Guid.TryParseExact(replaced, "D", out _));
        Assert.Equal(replaced, File.ReadAllText(path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void ServerEndpointDerivesEveryAddressFromTheBase()
    {
        var secure = new ServerEndpoint("https://cp.example.ru");
        // https becomes wss and http becomes ws, and both paths are appended to the base path.
        Assert.Equal("https://cp.example.ru/api/v1/state", secure.StateUri.ToString());
        Assert.Equal("wss://cp.example.ru/ws", secure.SocketUri.ToString());

        var plain = new ServerEndpoint("http://127.0.0.1:8080/base/");
        Assert.Equal("http://127.0.0.1:8080/base/api/v1/state", plain.StateUri.ToString());
        Assert.Equal("ws://127.0.0.1:8080/base/ws", plain.SocketUri.ToString());

        // Other schemes and strings without a scheme are refused.
        Assert.Throws<ArgumentException>(() => new ServerEndpoint("ftp://cp.example.ru"));
        Assert.Throws<ArgumentException>(() => new ServerEndpoint("cp.example.ru"));
    }
}
