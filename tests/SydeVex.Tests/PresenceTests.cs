/*
 * Integration tests that run PresenceService end to end over real HTTP and WebSocket against
 * PresenceServerApp on a loopback port. Each test writes an accounts file for one token and starts
 * the server. It then runs the service until a Changed handler or the injected delay cancels the
 * shared token. The recorded states and the number of delay calls show which path the service
 * took. The delay callback counts retries and cancels at once, so no test waits out a real
 * backoff.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using SydeVex.Core;
using SydeVex.Core.Transport;
using SydeVex.Stubs.PresenceServer;
using Xunit;

namespace SydeVex.Tests;

/// <summary>PresenceService as the client joins it, against the stand-in presence server.</summary>
public class PresenceServiceTests : IAsyncDisposable
{
    private const string Token = "valid-token-123";
    private readonly string _accounts = Path.GetTempFileName();
    private readonly ClientIdentity _identity = new(Guid.NewGuid().ToString("D"), "test-pc");
    private readonly List<PresenceState> _states = new();
    /// <summary>
    /// A 30-second limit ends any test that never reaches its own cancel point.
    /// </summary>
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(30));
    private WebApplication _server = null!;
    private int _delays;

    private async Task<string> StartServerAsync(params string[] args)
    {
        // The token maps to one user and two servers; the second has no access and no version.
        File.WriteAllText(_accounts, "{\"" + Token + "\":{\"user\":\"Иванов\",\"servers\":[" +
            "{\"title\":\"Главный\",\"name\":\"rs1.example\",\"access\":true,\"version\":2024}," +
            "{\"title\":\"Архив\",\"name\":\"rs2.example\",\"access\":false,\"version\":null}]}}");
        // Port 0 lets the system choose a free port, and the actual address is read back from
        // Urls.
        _server = PresenceServerApp.Build(args.Concat(new[] { "--urls", "http://127.0.0.1:0", "--accounts", _accounts }).ToArray());
        await _server.StartAsync();
        return _server.Urls.Single();
    }

    private async Task<PresenceService> RunAsync(string baseUrl, string token, ClientIdentity? identity, Action<PresenceChangedEventArgs>? onChanged = null)
    {
        var endpoint = new ServerEndpoint(baseUrl);
        using var http = new HttpClient();
        var probe = new HttpEndpointProbe(http, endpoint);
        var controller = new PresenceController();
        controller.Changed += (_, e) =>
        {
            _states.Add(e.Current);
            onChanged?.Invoke(e);
        };
        // The factory builds a transport for the kind the service asks for, and the choice is
        // later seen through CurrentTransport.
        var service = new PresenceService(kind => kind == TransportKind.WebSocket
                ? new WebSocketPresenceTransport(endpoint, probe, identity: identity)
                : new PollingPresenceTransport(endpoint, http, identity: identity), controller,
            delay: (_, _) =>
            {
                _delays++;
                _cts.Cancel();
                return Task.CompletedTask;
            });
        // Cancellation is the normal way out of the run, so OperationCanceledException is
        // swallowed.
        try { await service.RunAsync(token, _cts.Token); }
        catch (OperationCanceledException) { }
        return service;
    }

    private void CancelWhenOnline(PresenceChangedEventArgs e)
    {
        if (e.Current == PresenceState.Online) _cts.Cancel();
    }

    [Fact]
    public async Task ValidTokenOverWebSocketGoesOnlineWithTheServers()
    {
        string url = await StartServerAsync();
        PresenceChangedEventArgs? online = null;
        var service = await RunAsync(url, Token, _identity, e =>
        {
            if (e.Current == PresenceState.Online) online = e;
            CancelWhenOnline(e);
        });

        Assert.Equal(TransportKind.WebSocket, service.CurrentTransport);
        Assert.NotNull(online);
        Assert.Equal("Иванов", online!.Snapshot.User);
        Assert.Equal(new[] { "rs1.example", "rs2.example" }, online.Snapshot.Servers.Select(s => s.Name));
        Assert.Equal(new int?[] { 2024, null }, online.Snapshot.Servers.Select(s => s.Version));
        Assert.True(online.Snapshot.Access.Confirmed);
        // No delay means the service never scheduled a retry.
        Assert.Equal(0, _delays);
    }

    [Fact]
    public async Task BlockedUpgradeSwitchesToPollingWhichGoesOnline()
    {
        // The server refuses the upgrade while HTTP still answers, so the service falls back to
        // polling.
        string url = await StartServerAsync("--block-websocket");
        var service = await RunAsync(url, Token, _identity, CancelWhenOnline);

        Assert.Equal(TransportKind.Polling, service.CurrentTransport);
        // The fallback shows no Offline state between Connecting and Online.
        Assert.Equal(new[] { PresenceState.Connecting, PresenceState.Online }, _states);
        Assert.Equal(0, _delays);
    }

    [Fact]
    public async Task UnknownTokenIsRejectedWithoutRetry()
    {
        string url = await StartServerAsync();
        await RunAsync(url, "unknown-token", _identity);

        Assert.Equal(new[] { PresenceState.Connecting, PresenceState.Rejected }, _states);
        Assert.Equal(0, _delays);
    }

    [Fact]
    public async Task MissingDeviceIdIsAnInvalidIdentityWithoutRetry()
    {
        string url = await StartServerAsync();
        // Without an identity no device headers are sent, and the server answers with an invalid
        // identity.
        await RunAsync(url, Token, identity: null);

        Assert.Equal(new[] { PresenceState.Connecting, PresenceState.InvalidIdentity }, _states);
        Assert.Equal(0, _delays);
    }

    [Fact]
    public async Task StoppedServerGivesOfflineAndARetry()
    {
        string url = await StartServerAsync();
        await RunAsync(url, Token, _identity, e =>
        {
            // The task is discarded so the handler does not wait for shutdown; the dropped link
            // then leads to Offline and one retry delay.
            if (e.Current == PresenceState.Online) _ = _server.StopAsync();
        });

        Assert.Equal(new[] { PresenceState.Connecting, PresenceState.Online, PresenceState.Offline }, _states);
        Assert.Equal(1, _delays);
    }

    public async ValueTask DisposeAsync()
    {
        // Every test calls StartServerAsync first, so _server is set by the time this runs.
        await _server.DisposeAsync();
        File.Delete(_accounts);
    }
}
