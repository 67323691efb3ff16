using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Xunit;

public class WebSocketFactoryTests
{
    // Starts the relay stand-in in-process and gives its address with the token as user info.
    static async Task<(WebApplication App, string Uri)> StartRelay(string token = "secret", params string[] extra)
    {
        var app = Relay.Build(["--urls", "http://127.0.0.1:0", "--token", "secret", .. extra]);
        await app.StartAsync();
        var address = app.Urls.First().Replace("http", "ws");
        return (app, token == "" ? address : address.Replace("//", $"//{token}@"));
    }

    static ArraySegment<byte> Packet(int action, int length, params byte[] payload)
    {
        var bytes = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(bytes, action);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(4), length);
        payload.CopyTo(bytes, 8);
        return bytes;
    }

    [Fact]
    public async Task ConnectsOnlyWithTheRightToken()
    {
        var (app, uri) = await StartRelay();
        await using var _ = app;
        using var ws = await WebSocketFactory.ConnectAsync(uri);
        Assert.Equal(WebSocketState.Open, ws.State);
        foreach (var bad in new[] { uri.Replace("secret@", "wrong@"), uri.Replace("secret@", "") })
            await Assert.ThrowsAsync<WebSocketException>(async () => await WebSocketFactory.ConnectAsync(bad));
    }

    [Fact]
    public async Task ReadsPacketsInOrder()
    {
        var (app, uri) = await StartRelay();
        await using var _ = app;
        using var ws = await WebSocketFactory.ConnectAsync(uri);
        await ws.SendAsync(Packet(1, 2, 10, 11), WebSocketMessageType.Binary, true);
        await ws.SendAsync(Packet(2, 1, 20), WebSocketMessageType.Binary, true);
        var read = new List<string>();
        await foreach (var packet in ws.ReadAllPacketAsync())
        {
            read.Add($"{packet.Action}:{string.Join(",", packet.Data.ToArray())}");
            if (read.Count == 2)
                break;
        }
        Assert.Equal(["1:10,11", "2:20"], read);
    }

    [Fact]
    public async Task ReadsLongFragmentedMessageWhole()
    {
        var (app, uri) = await StartRelay();
        await using var _ = app;
        using var ws = await WebSocketFactory.ConnectAsync(uri);
        var message = new byte[200_000];
        Random.Shared.NextBytes(message);
        for (var offset = 0; offset < message.Length; offset += 50_000)
            await ws.SendAsync(new ArraySegment<byte>(message, offset, 50_000), WebSocketMessageType.Binary, offset + 50_000 == message.Length);
        await foreach (var data in ws.ReadAllAsync())
        {
            Assert.Equal(message, data.ToArray());
            break;
        }
    }

    [Fact]
    public async Task WorksAsWebSocket()
    {
        var (app, uri) = await StartRelay();
        await using var _ = app;
        using var ws = await WebSocketFactory.ConnectAsync(uri);
        await ws.SendAsync(new ArraySegment<byte>([1, 2, 3]), WebSocketMessageType.Binary, true);
        var buffer = new byte[16];
        var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), default);
        Assert.Equal([1, 2, 3], buffer[..result.Count]);
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye");
        Assert.Equal(WebSocketState.Closed, ws.State);
        Assert.Equal(WebSocketCloseStatus.NormalClosure, ws.CloseStatus);
        Assert.Equal("bye", ws.CloseStatusDescription);
    }

    [Fact]
    public async Task DisposesOnce()
    {
        var (app, uri) = await StartRelay();
        await using var _ = app;
        var ws = await WebSocketFactory.ConnectAsync(uri);
        ws.Dispose();
        Assert.NotEqual(WebSocketState.Open, ws.State);
        ws.Dispose();
    }

    [Fact]
    public async Task DropsMalformedPacketsAndSlicesPayload()
    {
        var (app, uri) = await StartRelay();
        await using var _ = app;
        using var ws = await WebSocketFactory.ConnectAsync(uri);
        foreach (var message in new[] { new byte[] { 0, 0, 0, 9 }, Packet(9, -1), Packet(9, 5, 1), Packet(3, 3, 1, 2, 3, 4, 5), Packet(4, 0, 7) })
            await ws.SendAsync(message, WebSocketMessageType.Binary, true);
        var read = new List<string>();
        await foreach (var packet in ws.ReadAllPacketAsync())
        {
            read.Add($"{packet.Action}:{string.Join(",", packet.Data.ToArray())}");
            if (read.Count == 2)
                break;
        }
        Assert.Equal(["3:1,2,3", "4:"], read);
    }

    [Fact]
    public async Task CancellingAfterAMessageEndsQuietly()
    {
        var (app, uri) = await StartRelay();
        await using var _ = app;
        using var ws = await WebSocketFactory.ConnectAsync(uri);
        await ws.SendAsync(Packet(1, 0), WebSocketMessageType.Binary, true);
        using var cancel = new CancellationTokenSource();
        var count = 0;
        await foreach (var data in ws.ReadAllAsync(cancel.Token))
        {
            count++;
            cancel.Cancel();
        }
        Assert.Equal(1, count);
    }

    [Fact]
    public async Task RefusesSelfSignedCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, "p"));
        var (app, uri) = await StartRelay("secret", "--urls", "https://127.0.0.1:0", "--Kestrel:Certificates:Default:Path", path, "--Kestrel:Certificates:Default:Password", "p");
        await using var _ = app;
        await Assert.ThrowsAsync<WebSocketException>(async () => await WebSocketFactory.ConnectAsync(uri));
        File.Delete(path);
    }
}
