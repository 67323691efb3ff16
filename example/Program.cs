// Sends each "action:text" argument through the relay as one packet and prints the packets that come back.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;

var packets = args.Skip(1).Select(arg => arg.Split(':', 2)).ToList();
using var ws = await WebSocketFactory.ConnectAsync(args[0]);
foreach (var parts in packets)
{
    var packet = new byte[8 + Encoding.UTF8.GetByteCount(parts[1])];
    BinaryPrimitives.WriteInt32BigEndian(packet, int.Parse(parts[0]));
    BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(4), packet.Length - 8);
    Encoding.UTF8.GetBytes(parts[1], packet.AsSpan(8));
    await ws.SendAsync(packet, WebSocketMessageType.Binary, true);
}
await foreach (var packet in ws.ReadAllPacketAsync().Take(packets.Count))
    Console.WriteLine($"{packet.Action}: {Encoding.UTF8.GetString(packet.Data.Span)}");
await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done");
