/*
 * Every test runs against an in-process relay that sends each whole message back to all clients,
 * the sender included, so a test sends packets and reads them back on its own connection.
 * InitializeAsync starts the relay on loopback and connects before each test, and DisposeAsync
 * tears both down afterwards. Packets are a big-endian action, a big-endian length, then the
 * payload, and ReadPackets turns each one read into "action:bytes" text so that expectations are
 * plain strings.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Xunit;

public class WebSocketFactoryTests : IAsyncLifetime
{
    WebApplication app = null!;
    WebSocketFactory ws = null!;
    string uri = "";

    // Starts the relay stand-in in-process; uri is its address with the token as user info.
    async Task StartRelay(params string[] args)
    {
        app = Relay.Build([.. args, "--token", "secret"]);
        await app.StartAsync();
        uri = app.Urls.First().Replace("http", "ws").Replace("//", "//secret@");
    }

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick any free port.
        await StartRelay("--urls", "http://127.0.0.1:0");
        ws = await WebSocketFactory.ConnectAsync(uri);
    }

    public async Task DisposeAsync()
    {
        ws.Dispose();
        await app.DisposeAsync();
    }

    /// <summary>
    /// The length field is written separately from the payload, so tests can build headers that
    /// disagree with their payload.
    /// </summary>
    static ArraySegment<byte> Packet(int action, int length, params byte[] payload)
    {
        var bytes = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(bytes, action);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(4), length);
        payload.CopyTo(bytes, 8);
        return bytes;
    }

    async Task<List<string>> ReadPackets(int count) =>
        [.. (await ws.ReadAllPacketAsync().Take(count).ToListAsync()).Select(p => $"{p.Action}:{string.Join(",", p.Data.ToArray())}")];

    [Fact]
    public async Task ConnectsOnlyWithTheRightToken()
    {
        Assert.Equal(WebSocketState.Open, ws.State);
        // The first URI carries the wrong token and the second carries none.
        foreach (var bad in new[] { uri.Replace("secret@", "wrong@"), uri.Replace("secret@", "") })
            await Assert.ThrowsAsync<WebSocketException>(async () => await WebSocketFactory.ConnectAsync(bad));
    }

    [Fact]
    public async Task ReadsPacketsInOrder()
    {
        await ws.SendAsync(Packet(1, 2, 10, 11), WebSocketMessageType.Binary, true);
        await ws.SendAsync(Packet(2, 1, 20), WebSocketMessageType.Binary, true);
        Assert.Equal(["1:10,11", "2:20"], await ReadPackets(2));
    }

    [Fact]
    public async Task ReadsLongFragmentedMessageWhole()
    {
        var message = RandomNumberGenerator.GetBytes(200_000);
        // Four 50,000-byte fragments with end-of-message set only on the last, which the relay
        // joins into one 200,000-byte message that must be read back whole.
        for (var offset = 0; offset < message.Length; offset += 50_000)
            await ws.SendAsync(new ArraySegment<byte>(message, offset, 50_000), WebSocketMessageType.Binary, offset + 50_000 == message.Length);
        Assert.Equal(message, await ws.ReadAllAsync().Select(data => data.ToArray()).FirstAsync());
    }

    [Fact]
    public async Task WorksAsWebSocket()
    {
        await ws.SendAsync(new ArraySegment<byte>([1, 2, 3]), WebSocketMessageType.Binary, true);
        var buffer = new byte[16];
        var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), default);
        Assert.Equal([1, 2, 3], buffer[..result.Count]);
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye");
        Assert.Equal((WebSocketState.Closed, WebSocketCloseStatus.NormalClosure, "bye"), (ws.State, ws.CloseStatus, ws.CloseStatusDescription));
    }

    [Fact]
    public async Task ReadingEndsAtClose()
    {
        // The relay answers a close with a close of its own, so reading is expected to finish
        // without yielding anything.
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye");
        Assert.Empty(await ws.ReadAllAsync().ToListAsync());
    }

    [Fact]
    public void DisposesOnce()
    {
        ws.Dispose();
        Assert.NotEqual(WebSocketState.Open, ws.State);
        // A second Dispose must not throw.
        ws.Dispose();
    }

    [Fact]
    public async Task DropsMalformedPacketsAndSlicesPayload()
    {
        // The first three are expected to be dropped: too short for a header, a negative length,
        // and a length of 5 with only 1 byte. The last two check that the payload is cut to the
        // declared length, 3 of 5 bytes and 0 of 1.
        foreach (var message in new[] { new byte[] { 0, 0, 0, 9 }, Packet(9, -1), Packet(9, 5, 1), Packet(3, 3, 1, 2, 3, 4, 5), Packet(4, 0, 7) })
            await ws.SendAsync(message, WebSocketMessageType.Binary, true);
        Assert.Equal(["3:1,2,3", "4:"], await ReadPackets(2));
    }

    [Fact]
    public async Task CancellingAfterAMessageEndsQuietly()
    {
        await ws.SendAsync(Packet(1, 0), WebSocketMessageType.Binary, true);
        using var cancel = new CancellationTokenSource();
        // Cancelling inside the loop, once a message has arrived, must end the enumeration without
        // an exception.
        await foreach (var data in ws.ReadAllAsync(cancel.Token))
            cancel.Cancel();
    }

    [Fact]
    public async Task RefusesSelfSignedCertificate()
    {
        var request = new CertificateRequest("CN=127.0.0.1", ECDsa.Create(), HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx));
        // The relay is restarted over https with the self-signed certificate, and connecting to it
        // must fail.
        await app.DisposeAsync();
        await StartRelay("--urls", "https://127.0.0.1:0", "--Kestrel:Certificates:Default:Path", path);
        await Assert.ThrowsAsync<WebSocketException>(async () => await WebSocketFactory.ConnectAsync(uri));
        File.Delete(path);
    }
}
