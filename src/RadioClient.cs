using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace Bisim;

/// <summary>
/// The app's connection to its radio server: JSON commands and events as text messages, voice
/// frames as binary messages.
/// </summary>
public sealed class RadioClient : IDisposable
{
    private readonly ClientWebSocket socket = new();
    /// <summary>
    /// Sends come from the capture thread and the main thread; one loop drains this queue so two
    /// sends never overlap and commands keep their order.
    /// </summary>
    private readonly Channel<(byte[] Data, WebSocketMessageType Kind)> outgoing =
        Channel.CreateUnbounded<(byte[], WebSocketMessageType)>(new UnboundedChannelOptions { SingleReader = true });
    private volatile bool disposed;

    public event Action<JsonElement>? Message;
    public event Action<byte[]>? Audio;
    public event Action<string>? Closed;

    public RadioClient() => _ = Task.Run(SendLoop);

    public async Task Connect(string address, string username, string token, bool allowLan)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("نام کاربری و کلید ورود را وارد کنید");
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss"))
            throw new ArgumentException("آدرس سرور باید با ws:// یا wss:// شروع شود");
        // Without TLS the login key and the voice travel in the clear, so ws:// is only for a
        // network the user trusts and has said so.
        if (uri.Scheme == "ws" && !(allowLan && IsLocal(uri)))
            throw new ArgumentException("اتصال ws:// فقط در شبکه محلی و با روشن‌کردن گزینه آن ممکن است؛ از wss:// استفاده کنید");
        // The login key goes in a header, never in the URL, so it stays out of server and proxy logs.
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token.Trim());
        await socket.ConnectAsync(new UriBuilder(uri) { Query = "name=" + Uri.EscapeDataString(username.Trim()) }.Uri, default);
        _ = Task.Run(ReceiveLoop);
    }

    private static bool IsLocal(Uri uri) => uri.IsLoopback || IPAddress.TryParse(uri.DnsSafeHost, out var ip)
        && (ip.IsIPv6UniqueLocal || ip.AddressFamily == AddressFamily.InterNetwork
            && ip.GetAddressBytes() is [10, ..] or [172, >= 16 and <= 31, ..] or [192, 168, ..]);

    public void Command(string type, string? channel = null) =>
        outgoing.Writer.TryWrite((JsonSerializer.SerializeToUtf8Bytes(new { type, channel }), WebSocketMessageType.Text));

    public void SendAudio(byte[] frame) => outgoing.Writer.TryWrite((frame, WebSocketMessageType.Binary));

    private async Task SendLoop()
    {
        try
        {
            await foreach (var (data, kind) in outgoing.Reader.ReadAllAsync())
                await socket.SendAsync(data, kind, true, default);
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        }
        catch (Exception)
        {
            // A failed send ends the connection; the receive loop reports it.
        }
        finally
        {
            socket.Dispose();
        }
    }

    private async Task ReceiveLoop()
    {
        var buffer = new byte[16384];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, default);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var data = message.ToArray();
                message.SetLength(0);
                if (result.MessageType == WebSocketMessageType.Binary) Audio?.Invoke(data);
                else Message?.Invoke(JsonSerializer.Deserialize<JsonElement>(data));
            }
        }
        catch (Exception)
        {
            // A broken connection ends like a closed one.
        }
        if (!disposed) Closed?.Invoke("ارتباط با سرور قطع شد؛ دوباره متصل شوید");
    }

    /// <summary>
    /// Commands queued before this still go out; then the connection closes without raising Closed.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        outgoing.Writer.TryComplete();
    }
}
