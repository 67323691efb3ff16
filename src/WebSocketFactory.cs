/*
 * Connects a ClientWebSocket to a relay and wraps it in the buffering base class. It then turns
 * each whole message from ReadAllAsync into an action code and a payload, both read from an 8-byte
 * big-endian header.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;

public class WebSocketFactory : WebSocketFactoryCore
{
    public WebSocketFactory(WebSocket websocket) : base(websocket)
    {
    }

    public static ValueTask<WebSocketFactory> ConnectAsync(string uri, CancellationToken cancellationToken = default)
        => ConnectAsync(new Uri(uri), cancellationToken);

    public static async ValueTask<WebSocketFactory> ConnectAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        var ws = new ClientWebSocket();
        if (!string.IsNullOrWhiteSpace(uri.UserInfo))
            ws.Options.SetRequestHeader("Authorization", $"Bearer {uri.UserInfo}");

        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(30);
        ws.Options.Proxy = null;
        ws.Options.RemoteCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None;

        try
        {
            await ws.ConnectAsync(uri, cancellationToken);
            return new WebSocketFactory(ws);
        }
        catch (Exception)
        {
            // No wrapper owns the socket yet, so a failed or cancelled connect must dispose it
            // here.
            ws.Dispose();
            throw;
        }
    }

    public readonly record struct WebSocketPacketResult(int Action, ReadOnlyMemory<byte> Data);

    public async IAsyncEnumerable<WebSocketPacketResult> ReadAllPacketAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var data in ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (data.Length < 8)
                continue;

            var action = BinaryPrimitives.ReadInt32BigEndian(data.Span[..4]);

            var length = BinaryPrimitives.ReadInt32BigEndian(data.Span[4..8]);
            // Messages whose declared length is negative or runs past the message are dropped;
            // e.g. a 13-byte message declaring 3 yields bytes 8 to 10 and ignores the last two.
            if (length < 0 || length > data.Length - 8)
                continue;

            // Data is copied out of the shared receive buffer, so it stays valid after the next
            // packet.
            yield return new WebSocketPacketResult(action, length switch
            {
                0 => ReadOnlyMemory<byte>.Empty,
                var size => data.Slice(8, size).ToArray(),
            });
        }
    }
}
