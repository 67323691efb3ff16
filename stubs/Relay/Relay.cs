/*
 * A stand-in for the relay, for running and testing this library. It accepts WebSocket clients
 * that send "Authorization: Bearer <token>" with the configured token, and sends each whole
 * message it receives, unchanged, to every open client, the sender included.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;

Relay.Build(args).Run();

public static class Relay
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        // Each open client with the lock that keeps sends to it from overlapping.
        var clients = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
        app.UseWebSockets();
        app.Run(async context =>
        {
            if (context.Request.Headers.Authorization != $"Bearer {app.Configuration["token"]}")
            {
                context.Response.StatusCode = 401;
                return;
            }

            using var ws = await context.WebSockets.AcceptWebSocketAsync();
            var gate = clients[ws] = new SemaphoreSlim(1);
            var message = new ArrayBufferWriter<byte>();
            try
            {
                while (true)
                {
                    var result = await ws.ReceiveAsync(message.GetMemory(65536), default);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        clients.TryRemove(ws, out _);
                        await Locked(gate, () => ws.CloseOutputAsync(ws.CloseStatus!.Value, ws.CloseStatusDescription, default));
                        return;
                    }
                    message.Advance(result.Count);
                    if (!result.EndOfMessage)
                        continue;

                    foreach (var (client, lockOf) in clients)
                        await Locked(lockOf, () => client.SendAsync(message.WrittenMemory, result.MessageType, true, default).AsTask());
                    message.Clear();
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                clients.TryRemove(ws, out _);
            }
        });
        return app;
    }

    // Runs one send under the client's lock; a client that has gone away is skipped.
    static async Task Locked(SemaphoreSlim gate, Func<Task> send)
    {
        await gate.WaitAsync();
        try
        {
            await send();
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            gate.Release();
        }
    }
}
