/*
 * Runs one connect, two-way send and disconnect scenario against both the in-memory loopback
 * transport and the LiteNet transport, polling both ends with short sleeps until a condition
 * holds. A longer loopback test sets simulated link conditions: full loss that spares
 * reliable-ordered traffic, latency and jitter that delay delivery but keep reliable-ordered
 * order, and packets in flight that still arrive before the disconnect events.
 */
using Cross_platform.Net;
using Xunit;

namespace Cross_platform.Net.Tests;

public class TransportTests
{
    /// <summary>Polls both ends until the condition holds, for a bounded number of rounds.</summary>
    internal static void Pump(IServerTransport server, IClientTransport client, Func<bool> done, int rounds = 400)
    {
        for (int i = 0; i < rounds && !done(); i++)
        {
            server.Poll();
            client.Poll();
            // The 5 ms sleep lets real time pass for latency and sockets; 400 rounds allow about
            // two seconds.
            Thread.Sleep(5);
        }
        Assert.True(done());
    }

    private static void ConnectSendBothWaysDisconnect(IServerTransport server, IClientTransport client, Action connect)
    {
        int conn = 0;
        string? serverGot = null, clientGot = null, serverGone = null;
        // conn records the server's id for the client, which server.Send needs.
        server.Connected += id => conn = id;
        server.Received += (_, data) => serverGot = System.Text.Encoding.UTF8.GetString(data);
        server.Disconnected += (_, reason) => serverGone = reason;
        client.Received += (_, data) => clientGot = System.Text.Encoding.UTF8.GetString(data);
        connect();
        // Waits until both sides see the connection.
        Pump(server, client, () => client.IsConnected && conn != 0);

        // The client sends reliable-ordered and the server unreliable; on a clean link both
        // arrive.
        client.Send("up"u8, Channel.ReliableOrdered);
        server.Send(conn, "down"u8, Channel.Unreliable);
        Pump(server, client, () => serverGot == "up" && clientGot == "down");

        client.Disconnect();
        Pump(server, client, () => serverGone != null && !client.IsConnected);
    }

    [Fact]
    public void LoopbackConnectsCarriesBothWaysAndDisconnects()
    {
        var hub = new LoopbackHub();
        var client = hub.CreateClient();
        ConnectSendBothWaysDisconnect(hub.Server, client, client.Connect);
    }

    [Fact]
    public void LiteNetConnectsCarriesBothWaysAndDisconnects()
    {
        // Port 0 lets the system choose a free port, which server.Port then reports to the client.
        using var server = new LiteNetServer(0);
        using var client = new LiteNetClient();
        ConnectSendBothWaysDisconnect(server, client, () => client.Connect("127.0.0.1", server.Port));
    }

    [Fact]
    public void LoopbackLossSparesReliableOrderedAndLatencyDelays()
    {
        // The seed fixes the random choices; a loss of 1 drops every unreliable packet.
        var hub = new LoopbackHub(seed: 3) { Conditions = new LinkConditions { Loss = 1f } };
        var client = hub.CreateClient();
        var got = new List<byte>();
        hub.Server.Received += (_, data) => got.Add(data[0]);
        client.Connect();
        Pump(hub.Server, client, () => client.IsConnected);

        for (byte i = 1; i <= 5; i++)
        {
            client.Send([i], Channel.Unreliable);
            client.Send([(byte)(i + 100)], Channel.ReliableOrdered);
        }
        Pump(hub.Server, client, () => got.Count == 5);
        // Only the five reliable-ordered packets arrive, in the order sent.
        Assert.Equal(new byte[] { 101, 102, 103, 104, 105 }, got);

        hub.Conditions = new LinkConditions { LatencyMs = 200, JitterMs = 50 };
        client.Send([9], Channel.ReliableOrdered);
        // An immediate poll delivers nothing, because 200 ms has not yet passed.
        hub.Server.Poll();
        Assert.Equal(5, got.Count);
        // The reported round trip is twice the set latency, 2 × 200 = 400, without jitter.
        Assert.Equal(400, client.RoundTripMs);
        Pump(hub.Server, client, () => got.Count == 6);

        // Under jitter, reliable-ordered arrives in the order sent, also when the packets fall due
        // in one poll; what is sent after the server drops the connection never arrives.
        var down = new List<byte>();
        client.Received += (_, data) => down.Add(data[0]);
        hub.Conditions = new LinkConditions { LatencyMs = 30, JitterMs = 10 };
        // With jitter, these 40 packets could fall due out of order; the order they are delivered
        // in must still be 0 to 39.
        for (byte i = 0; i < 40; i++) hub.Server.Send(1, [i], Channel.ReliableOrdered);
        // Packets queued before the disconnect still arrive; the packet 99 sent after it does not.
        hub.Server.Disconnect(1);
        hub.Server.Send(1, [99], Channel.ReliableOrdered);
        // Waiting 60 ms lets the packets fall due together, so the order is kept even within one
        // poll.
        Thread.Sleep(60);
        Pump(hub.Server, client, () => !client.IsConnected && down.Count >= 40);
        Assert.Equal(Enumerable.Range(0, 40).Select(i => (byte)i), down);

        // Packets still under way when a client leaves arrive before Disconnected, at both ends.
        var serverSide = new List<string>();
        var clientSide = new List<string>();
        var other = hub.CreateClient();
        // The second client is connection 2; filtering on it leaves out events from the first
        // client.
        hub.Server.Received += (id, data) => { if (id == 2) serverSide.Add("got " + data[0]); };
        hub.Server.Disconnected += (id, _) => serverSide.Add("lost " + id);
        other.Received += (_, data) => clientSide.Add("got " + data[0]);
        other.Disconnected += _ => clientSide.Add("lost");
        other.Connect();
        Pump(hub.Server, other, () => other.IsConnected);
        other.Send([7], Channel.ReliableOrdered);
        hub.Server.Send(2, [8], Channel.ReliableOrdered);
        // Disconnecting right after both sends still lets each message come before its side's
        // disconnect event.
        other.Disconnect();
        Pump(hub.Server, other, () => serverSide.Count == 2 && clientSide.Count == 2);
        Assert.Equal(new[] { "got 7", "lost 2" }, serverSide);
        Assert.Equal(new[] { "got 8", "lost" }, clientSide);
    }
}
