/*
 * Wraps a WebSocket and passes receives, state, abort and close-output straight through to it.
 * ReadAllAsync adds reassembly: it joins fragmented frames into whole messages in one growable
 * buffer held by the instance.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;

public partial class WebSocketFactoryCore : WebSocket
{
    private readonly WebSocket inner;

    private bool _disposed;

    private readonly ArrayBufferWriter<byte> _buffer = new();

    public WebSocketFactoryCore(WebSocket inner) => this.inner = inner;

    public override ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => inner.ReceiveAsync(buffer, cancellationToken);

    public override WebSocketState State => inner.State;

    public override void Abort() => inner.Abort();

    public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken = default)
        => inner.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);

    public override void Dispose()
    {
        // The atomic exchange means repeated or concurrent Dispose calls dispose the inner socket
        // once, and exceptions thrown by that disposal are swallowed.
        if (Interlocked.Exchange(ref _disposed, true))
            return;

        try
        {
            inner.Dispose();
        }
        catch (Exception)
        {
        }

        _buffer.Clear();
    }

    public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken = default)
        => inner.ReceiveAsync(buffer, cancellationToken);

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Each receive reads at most 64 KiB into this pooled block; longer messages arrive over
        // several iterations and are appended to _buffer.
        using var memory = MemoryPool<byte>.Shared.Rent(65536);
        var block = memory.Memory;

        // The loop ends quietly if the token is cancelled between receives; cancellation during a
        // receive surfaces as an exception from ReceiveAsync.
        while (!cancellationToken.IsCancellationRequested)
        {
            var result = await inner.ReceiveAsync(block, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (inner.State == WebSocketState.CloseReceived)
                    await inner.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken).ConfigureAwait(false);
                yield break;
            }
            _buffer.Write(block.Span[..result.Count]);

            if (result.EndOfMessage)
            {
                try
                {
                    // The yielded memory aliases _buffer and is cleared once the consumer resumes
                    // or disposes the enumerator, so it is only valid until then.
                    yield return _buffer.WrittenMemory;
                }
                finally
                {
                    _buffer.Clear();
                }
            }
        }
    }
}
