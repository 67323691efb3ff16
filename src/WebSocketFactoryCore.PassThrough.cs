/*
 * The rest of WebSocketFactoryCore: close status, subprotocol, close and send pass straight
 * through to the wrapped WebSocket.
 */
using System.Net.WebSockets;

public partial class WebSocketFactoryCore
{
    public override WebSocketCloseStatus? CloseStatus => inner.CloseStatus;

    public override string? CloseStatusDescription => inner.CloseStatusDescription;

    public override string? SubProtocol => inner.SubProtocol;

    public override Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken = default)
        => inner.CloseAsync(closeStatus, statusDescription, cancellationToken);

    public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken = default)
        => inner.SendAsync(buffer, messageType, endOfMessage, cancellationToken);
}
