// Working replacement of the app's radio server, for running and testing the app here: WebSockets
// on 127.0.0.1 with the login key check, channels, the floor and the relay of the floor holder's
// voice frames. Start: dotnet run --project stubs/RadioServer -- PORT TOKEN CHANNEL...
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

if (args.Length < 3 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: PORT TOKEN CHANNEL...");
    return 1;
}
await using var server = await RadioServer.Start(port, args[1], args[2..]);
Console.WriteLine($"radio server on ws://127.0.0.1:{server.Port}/ • channels: {string.Join(", ", args[2..])}");
await server.Stopped();
return 0;

public sealed class RadioServer : IAsyncDisposable
{
    // The app tells the user a turn lasts at most 30 seconds.
    private static readonly TimeSpan FloorLimit = TimeSpan.FromSeconds(30);
    private readonly WebApplication app;
    private readonly string token;
    private readonly Dictionary<string, List<Member>> channels;
    private readonly Dictionary<string, (Member Holder, int Turn)> floors = [];
    private readonly object gate = new();
    private int lastId, lastTurn;

    private RadioServer(WebApplication app, string token, string[] channels)
    {
        (this.app, this.token) = (app, token);
        this.channels = channels.ToDictionary(name => name, _ => new List<Member>());
        app.UseWebSockets();
        app.Run(Serve);
    }

    public int Port => new Uri(app.Urls.First()).Port;

    /// <summary>Port 0 takes a free port; Port tells which.</summary>
    public static async Task<RadioServer> Start(int port, string token, params string[] channels)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var server = new RadioServer(builder.Build(), token, channels);
        await server.app.StartAsync();
        return server;
    }

    public Task Stopped() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    private async Task Serve(HttpContext context)
    {
        if (context.Request.Headers.Authorization != "Bearer " + token) { context.Response.StatusCode = 401; return; }
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        var member = new Member(await context.WebSockets.AcceptWebSocketAsync(), Interlocked.Increment(ref lastId).ToString(),
            context.Request.Query["name"].ToString());
        var sending = member.SendLoop();
        member.Send(new { type = "welcome", id = member.Id, channels = channels.Keys });
        try
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            while (true)
            {
                // Stopping the server aborts the socket, so members see it go away.
                var result = await member.Socket.ReceiveAsync(buffer, app.Lifetime.ApplicationStopping);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var data = message.ToArray();
                message.SetLength(0);
                lock (gate)
                {
                    if (result.MessageType == WebSocketMessageType.Binary) Relay(member, data);
                    else Handle(member, JsonSerializer.Deserialize<JsonElement>(data));
                }
            }
        }
        catch (Exception)
        {
            // A broken or aborted connection: the member leaves as after a close.
        }
        lock (gate) Leave(member);
        member.Outbox.Writer.TryComplete();
        await sending;
    }

    private void Handle(Member member, JsonElement json)
    {
        var channel = json.TryGetProperty("channel", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        switch (json.GetProperty("type").GetString())
        {
            case "join" when channel is null || !channels.ContainsKey(channel):
                member.Send(new { type = "error", message = $"کانال «{channel}» وجود ندارد" });
                break;
            case "join":
                Leave(member);
                member.Joined = channel;
                channels[channel].Add(member);
                Announce(channel);
                break;
            // Outside any channel there is no floor to have.
            case "request" when member.Joined is null || floors.ContainsKey(member.Joined):
                member.Send(new { type = "busy" });
                break;
            case "request":
                var (room, turn) = (member.Joined, ++lastTurn);
                floors[room] = (member, turn);
                Announce(room);
                _ = Task.Delay(FloorLimit).ContinueWith(_ =>
                {
                    lock (gate) if (floors.GetValueOrDefault(room).Turn == turn && floors.Remove(room)) Announce(room);
                });
                break;
            case "release":
                if (FreeFloor(member)) Announce(member.Joined!);
                break;
            case "presence_off":
                Leave(member);
                break;
        }
    }

    private bool FreeFloor(Member member) =>
        member.Joined is { } room && floors.GetValueOrDefault(room).Holder == member && floors.Remove(room);

    private void Leave(Member member)
    {
        if (member.Joined is not { } room) return;
        FreeFloor(member);
        channels[room].Remove(member);
        member.Joined = null;
        Announce(room);
    }

    private void Relay(Member member, byte[] frame)
    {
        if (member.Joined is not { } room || floors.GetValueOrDefault(room).Holder != member) return;
        foreach (var other in channels[room].Where(other => other != member))
            other.Outbox.Writer.TryWrite((frame, WebSocketMessageType.Binary));
    }

    private void Announce(string room)
    {
        var holder = floors.GetValueOrDefault(room).Holder;
        var state = new
        {
            type = "state", channel = room, speakerId = holder?.Id, speakerName = holder?.Name,
            members = channels[room].Select(m => new { name = m.Name }),
        };
        foreach (var member in channels[room]) member.Send(state);
    }

    private sealed class Member(WebSocket socket, string id, string name)
    {
        public WebSocket Socket => socket;
        public string Id => id;
        public string Name => name;
        public string? Joined;
        /// <summary>One loop sends, so the sends of several connections' threads never overlap.</summary>
        public readonly Channel<(byte[] Data, WebSocketMessageType Kind)> Outbox =
            Channel.CreateUnbounded<(byte[], WebSocketMessageType)>();

        public void Send(object message) => Outbox.Writer.TryWrite((JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text));

        public async Task SendLoop()
        {
            try
            {
                await foreach (var (data, kind) in Outbox.Reader.ReadAllAsync())
                    await socket.SendAsync(data, kind, true, default);
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
            }
            catch (Exception)
            {
                // The member is gone.
            }
        }
    }
}
