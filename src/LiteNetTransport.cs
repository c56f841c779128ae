/*
 * Wraps LiteNetLib as the UDP transport behind the program's server and client transport
 * interfaces. LiteNetMapping turns each channel into a delivery method. For each packet, it swaps
 * in reliable-unordered when a payload on an unordered channel is too big for one datagram. The
 * server numbers each accepted peer, keeps it in a table keyed by that number and stores the
 * number in the peer's Tag, so listener callbacks can map a peer back to it. Both ends raise their
 * events from inside Poll, where PollEvents runs the listener callbacks, and pass received bytes
 * on as a span that is only valid during the callback.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace Cross_platform.Net;

/// Maps the program's channels onto LiteNetLib delivery methods in one place.
internal static class LiteNetMapping
{
    public static DeliveryMethod ToDelivery(Channel ch) => ch switch
    {
        Channel.Unreliable => DeliveryMethod.Unreliable,
        Channel.Sequenced => DeliveryMethod.Sequenced,
        _ => DeliveryMethod.ReliableOrdered,
    };

    public const string ConnectionKey = "weather-veins/1";

    /// A packet that does not fit a single datagram on a non-reliable-ordered
    /// channel is sent reliable-unordered instead, so LiteNetLib can fragment it.
    public static DeliveryMethod Fit(NetPeer peer, ReadOnlySpan<byte> data, Channel ch)
    {
        var method = ToDelivery(ch);
        // For example, on Unreliable with a payload larger than GetMaxSinglePacketSize the result
        // is ReliableUnordered, while a reliable-ordered send is returned unchanged at any size.
        return method != DeliveryMethod.ReliableOrdered
            && data.Length > peer.GetMaxSinglePacketSize(method)
                ? DeliveryMethod.ReliableUnordered
                : method;
    }
}

/// UDP server over LiteNetLib. Connections are keyed, so a connection attempt
/// from another app is rejected before a peer object exists.
public sealed class LiteNetServer : IServerTransport
{
    private readonly NetManager _net;
    private readonly Dictionary<int, NetPeer> _peers = new();
    private int _nextId = 1;

    /// <summary>
    /// A peer whose Tag is not an int maps to -1. No peer is given -1 because ids start at 1, so
    /// table lookups for such a peer fail.
    /// </summary>
    private static int IdOf(NetPeer peer) => peer.Tag is int id ? id : -1;

    public LiteNetServer(int port, int maxConnections = 200)
    {
        var listener = new EventBasedNetListener();
        listener.ConnectionRequestEvent += req =>
        {
            // Only peers already connected are counted against the limit. A request carrying a
            // different key is turned down by AcceptIfKey.
            if (_peers.Count < maxConnections) req.AcceptIfKey(LiteNetMapping.ConnectionKey);
            else req.Reject();
        };
        listener.PeerConnectedEvent += peer =>
        {
            var id = _nextId++;
            peer.Tag = id;
            // Ids only grow within one server, so a number freed by a disconnect is not handed out
            // again.
            _peers[id] = peer;
            Connected?.Invoke(id);
        };
        listener.PeerDisconnectedEvent += (peer, info) =>
        {
            var id = IdOf(peer);
            // A peer that never made it into the table raises no Disconnected.
            if (!_peers.Remove(id)) return;
            Disconnected?.Invoke(id, info.Reason.ToString());
        };
        listener.NetworkReceiveEvent += (peer, reader, _, _) =>
        {
            var id = IdOf(peer);
            // The span points into the reader's buffer, which is recycled on the next line, so a
            // handler must copy anything it wants to keep.
            if (_peers.ContainsKey(id)) Received?.Invoke(id, reader.RawData.AsSpan(reader.Position, reader.AvailableBytes));
            reader.Recycle();
        };

        // AutoRecycle is off; the receive handler recycles the reader itself.
        _net = new NetManager(listener) { AutoRecycle = false, UnconnectedMessagesEnabled = false, MtuDiscovery = true };
        if (!_net.Start(port)) throw new InvalidOperationException($"Could not bind UDP port {port}.");
        // Reads back the port actually bound, which differs from the argument when 0 lets the
        // system choose.
        Port = _net.LocalPort;
    }

    public int Port { get; }
    public event Action<int>? Connected;
    public event Action<int, string>? Disconnected;
    public event ReceiveHandler? Received;

    public void Poll() => _net.PollEvents();

    public void Send(int connection, ReadOnlySpan<byte> data, Channel channel)
    {
        // Sends to an unknown or already removed connection are dropped silently, and RoundTripMs
        // likewise reports 0 for them.
        if (_peers.TryGetValue(connection, out var peer))
            peer.Send(data, LiteNetMapping.Fit(peer, data, channel));
    }

    public void Disconnect(int connection)
    {
        if (_peers.TryGetValue(connection, out var peer)) peer.Disconnect();
    }

    public int RoundTripMs(int connection)
        => _peers.TryGetValue(connection, out var peer) ? peer.RoundTripTime : 0;

    public void Dispose() => _net.Stop();
}

public sealed class LiteNetClient : IClientTransport
{
    private readonly NetManager _net;
    private NetPeer? _server;

    public event Action? Connected;
    public event Action<string>? Disconnected;
    public event ReceiveHandler? Received;

    public LiteNetClient()
    {
        var listener = new EventBasedNetListener();
        listener.PeerConnectedEvent += peer => { _server = peer; Connected?.Invoke(); };
        listener.PeerDisconnectedEvent += (peer, info) =>
        {
            _server = null;
            Disconnected?.Invoke(info.Reason.ToString());
        };
        listener.NetworkReceiveEvent += (_, reader, _, _) =>
        {
            // The client has a single peer, so it always reports connection 0.
            Received?.Invoke(0, reader.RawData.AsSpan(reader.Position, reader.AvailableBytes));
            reader.Recycle();
        };
        _net = new NetManager(listener) { AutoRecycle = false, MtuDiscovery = true };
        _net.Start();
    }

    public void Connect(string host, int port) => _net.Connect(host, port, LiteNetMapping.ConnectionKey);

    /// <summary>
    /// This is false before the first connect and after a disconnect, because _server is null then.
    /// </summary>
    public bool IsConnected => _server is { ConnectionState: ConnectionState.Connected };
    public int RoundTripMs => _server?.RoundTripTime ?? 0;

    public void Poll() => _net.PollEvents();

    public void Send(ReadOnlySpan<byte> data, Channel channel)
    {
        // Sends made before the connection is up or after it drops are discarded.
        if (_server is not null) _server.Send(data, LiteNetMapping.Fit(_server, data, channel));
    }

    public void Disconnect() => _server?.Disconnect();
    public void Dispose() => _net.Stop();
}
