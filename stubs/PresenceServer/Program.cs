// A STAND-IN for the presence server, which can't be had here; it is not the real server.
// It serves only what the client's transports call, from an accounts file read on every request:
// GET/HEAD /api/v1/state and the /ws WebSocket. Start it bound to loopback, for example
//   dotnet run --project stubs/PresenceServer -- --urls http://127.0.0.1:5080 [--accounts FILE] [--interval SECONDS] [--block-websocket]
// --block-websocket refuses every WebSocket upgrade with a plain HTTP answer, as a network that
// blocks WebSocket does, while /api/v1/state keeps answering.
using System.Net.WebSockets;
using System.Text.Json;

namespace SydeVex.Stubs.PresenceServer;

public static class PresenceServerApp
{
    private const string BlockWebSocket = "--block-websocket";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        bool block = args.Contains(BlockWebSocket);
        var app = WebApplication.CreateBuilder(args.Where(arg => arg != BlockWebSocket).ToArray()).Build();
        string accounts = app.Configuration["accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
        var interval = TimeSpan.FromSeconds(app.Configuration.GetValue("interval", 15.0));
        app.UseWebSockets();

        app.MapMethods("/api/v1/state", new[] { "GET", "HEAD" }, async context =>
        {
            var (status, account) = Check(context, accounts);
            context.Response.StatusCode = status;
            if (account != null && HttpMethods.IsGet(context.Request.Method))
                await context.Response.WriteAsJsonAsync(Snapshot(account, context), Json);
        });

        app.Map("/ws", async context =>
        {
            if (block)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync("WebSocket is blocked on this network");
                return;
            }

            var (status, account) = Check(context, accounts);
            if (account == null || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = account == null ? status : StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var stopping = app.Lifetime.ApplicationStopping;
            // The client sends nothing; this receive ends when it closes the socket or goes away.
            var closed = socket.ReceiveAsync(new ArraySegment<byte>(new byte[1024]), CancellationToken.None);
            while (account != null && !closed.IsCompleted && !stopping.IsCancellationRequested)
            {
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(Snapshot(account, context), Json),
                    WebSocketMessageType.Text, true, CancellationToken.None);
                await Task.WhenAny(closed, Task.Delay(interval, stopping));
                account = Check(context, accounts).Account;
            }

            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        });

        return app;
    }

    /// <summary>401 for a missing or unknown bearer token, 400 for a bad device or machine, else 200.</summary>
    private static (int Status, Account? Account) Check(HttpContext context, string accountsFile)
    {
        var accounts = JsonSerializer.Deserialize<Dictionary<string, Account>>(File.ReadAllText(accountsFile), Json) ?? new();
        string authorization = context.Request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal)
            || !accounts.TryGetValue(authorization.Substring(7).Trim(), out var account))
            return (StatusCodes.Status401Unauthorized, null);
        if (!Guid.TryParse(context.Request.Headers["X-Torrorex-Device"].ToString(), out var device) || device == Guid.Empty
            || string.IsNullOrWhiteSpace(context.Request.Headers["X-Torrorex-Machine"].ToString()))
            return (StatusCodes.Status400BadRequest, null);
        return (StatusCodes.Status200OK, account);
    }

    private static object Snapshot(Account account, HttpContext context) => new
    {
        user = account.User,
        servers = account.Servers,
        access = new { ip = context.Connection.RemoteIpAddress?.ToString(), confirmed = true }
    };

    private sealed record Account(string User, List<Server> Servers);

    private sealed record Server(string Title, string Name, bool Access, int? Version);
}
