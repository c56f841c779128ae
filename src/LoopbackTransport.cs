using System.Diagnostics;

namespace Cross_platform.Net;

/// Conditions applied when a packet is sent through the loopback link, so ping and
/// prediction can be tested on one machine. `LatencyMs` is one way.
public sealed class LinkConditions
{
    /// <summary>
    /// Defaults give instant, lossless delivery. Perfect is one shared instance, so mutating it
    /// affects every hub that uses it.
    /// </summary>
    public int LatencyMs { get; set; } = 0;
    public int JitterMs { get; set; } = 0;
    /// 0..1 probability that a packet not sent reliable-ordered is dropped.
    public float Loss { get; set; } = 0f;

    public static readonly LinkConditions Perfect = new();
}

/// In-process link pair. No sockets and no threads, so server and client tick in
/// lockstep, and loss and jitter are drawn from a seeded random.
public sealed class LoopbackHub
{
    private readonly Random _rng;
    public LoopbackServer Server { get; }
    public LinkConditions Conditions { get; set; } = LinkConditions.Perfect;

    // One lock guards all hub state.
    private readonly object _lock = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _nextConn = 1;

    internal readonly List<Packet> ToServer = new();
    internal readonly Dictionary<int, List<Packet>> ToClient = new();
    internal readonly Queue<int> PendingConnects = new();
    internal readonly Queue<(int, string)> PendingDisconnects = new();
    internal readonly Dictionary<int, LoopbackClient> Clients = new();

    public LoopbackHub(int seed = 1) { _rng = new Random(seed); Server = new LoopbackServer(this); }

    internal long Now => _clock.ElapsedMilliseconds;

    public LoopbackClient CreateClient()
    {
        lock (_lock)
        {
            var id = _nextConn++;
            var client = new LoopbackClient(this, id);
            Clients[id] = client;
            ToClient[id] = new List<Packet>();
            return client;
        }
    }

    internal void Connect(int id) { lock (_lock) PendingConnects.Enqueue(id); }

    internal void Disconnect(int id, string reason)
    {
        lock (_lock)
        {
            if (!Clients.Remove(id, out var client)) return;
            PendingDisconnects.Enqueue((id, reason));
            client.MarkDisconnected(reason);
        }
    }

    internal void Enqueue(List<Packet> queue, int conn, ReadOnlySpan<byte> data, Channel ch, bool toServer)
    {
        lock (_lock)
        {
            var c = Conditions;
            // Reliable-ordered is never dropped, which matches the retransmission a real link
            // would do. The loss roll is drawn before the jitter roll, so changing Loss shifts the
            // random sequence.
            if (ch != Channel.ReliableOrdered && c.Loss > 0 && _rng.NextDouble() < c.Loss) return;

            // Jitter is uniform over 0..JitterMs inclusive. Example: latency 50 and jitter 20 give
            // a delivery time 50 to 70 ms from now.
            var deliverAt = Now + c.LatencyMs + (c.JitterMs > 0 ? _rng.Next(c.JitterMs + 1) : 0);

            // Reliable-ordered must not reorder behind itself even under jitter, so a
            // later packet can never leapfrog an earlier one. Unreliable is left free
            // to arrive in whatever order it likes.
            if (ch == Channel.ReliableOrdered)
            {
                // Tracked per connection and direction, so client-to-server and server-to-client
                // ordering are independent.
                var key = (conn, toServer);
                if (_lastReliableAt.TryGetValue(key, out var last) && deliverAt < last) deliverAt = last;
                _lastReliableAt[key] = deliverAt;
            }

            // The payload is copied because the caller's span may be reused right after Send
            // returns.
            queue.Add(new Packet(deliverAt, conn, data.ToArray()));
        }
    }

    internal void Drain(List<Packet> queue, List<Packet> ready)
    {
        ready.Clear();
        lock (_lock)
        {
            var now = Now;
            // Compact in place, stably, then sort out-of-order stragglers by deliver
            // time so a held-over packet cannot be handed over after a newer one.
            int keep = 0;
            // Packets not yet due keep their relative order. Due packets move to ready in queue
            // order.
            for (int i = 0; i < queue.Count; i++)
                if (queue[i].DeliverAt <= now) ready.Add(queue[i]);
                else queue[keep++] = queue[i];
            queue.RemoveRange(keep, queue.Count - keep);
        }
        // Sorting runs outside the lock on the caller's own list. OrderBy is stable, so packets
        // with equal DeliverAt keep their queue order.
        if (ready.Count > 1) { var sorted = ready.OrderBy(p => p.DeliverAt).ToArray(); ready.Clear(); ready.AddRange(sorted); }
    }

    internal readonly struct Packet
    {
        public readonly long DeliverAt;
        public readonly int Conn;
        public readonly byte[] Data;
        public Packet(long at, int conn, byte[] data) { DeliverAt = at; Conn = conn; Data = data; }
    }

    private readonly Dictionary<(int, bool), long> _lastReliableAt = new();
    internal object Lock => _lock;
}

public sealed class LoopbackServer : IServerTransport
{
    private readonly LoopbackHub _hub;
    private readonly List<int> _connects = new();
    private readonly List<(int, string)> _disconnects = new();
    private readonly List<LoopbackHub.Packet> _ready = new();

    internal LoopbackServer(LoopbackHub hub) => _hub = hub;

    public event Action<int>? Connected;
    public event Action<int, string>? Disconnected;
    public event ReceiveHandler? Received;

    public void Poll()
    {
        lock (_hub.Lock)
        {
            _connects.Clear();
            while (_hub.PendingConnects.Count > 0) _connects.Add(_hub.PendingConnects.Dequeue());
            _disconnects.Clear();
            while (_hub.PendingDisconnects.Count > 0) _disconnects.Add(_hub.PendingDisconnects.Dequeue());
        }
        foreach (var id in _connects)
        {
            Connected?.Invoke(id);
            LoopbackClient? c;
            // The client may have been removed between connect and now. Then no mark is set, but
            // Connected has already fired for it.
            lock (_hub.Lock) _hub.Clients.TryGetValue(id, out c);
            // Marked only after the server has seen Connected, so the client never sends before
            // the server knows its id.
            c?.MarkConnected();
        }

        _hub.Drain(_hub.ToServer, _ready);
        foreach (var p in _ready) Received?.Invoke(p.Conn, p.Data);
        // Disconnects are raised after this poll's packets, and one whose packets are not yet due
        // waits for a later poll, so data from a departing client is still delivered first.
        foreach (var (id, reason) in _disconnects)
        {
            bool underWay;
            lock (_hub.Lock)
            {
                underWay = _hub.ToServer.Exists(p => p.Conn == id);
                if (underWay) _hub.PendingDisconnects.Enqueue((id, reason));
            }
            if (!underWay) Disconnected?.Invoke(id, reason);
        }
    }

    public void Send(int connection, ReadOnlySpan<byte> data, Channel channel)
    {
        // Sends to an unknown or removed connection are silently dropped. The check and the
        // enqueue share the hub's lock, so a send cannot slip in behind a disconnect.
        lock (_hub.Lock)
            if (_hub.Clients.ContainsKey(connection) && _hub.ToClient.TryGetValue(connection, out var queue))
                _hub.Enqueue(queue, connection, data, channel, toServer: false);
    }

    public void Disconnect(int connection) => _hub.Disconnect(connection, "Kicked");

    // Round trip, matching LiteNet's RoundTripTime: one-way delay both ways.
    public int RoundTripMs(int connection) => _hub.Conditions.LatencyMs * 2;

    public void Dispose() { }
}

public sealed class LoopbackClient : IClientTransport
{
    private readonly LoopbackHub _hub;
    private readonly int _id;
    private volatile bool _connected;
    private volatile bool _connectedRaised;
    private volatile string? _disconnectReason;
    private bool _disconnectRaised;
    private readonly List<LoopbackHub.Packet> _ready = new();

    internal LoopbackClient(LoopbackHub hub, int id) { _hub = hub; _id = id; }

    public event Action? Connected;
    public event Action<string>? Disconnected;
    public event ReceiveHandler? Received;

    /// <summary>
    /// The disconnect reason wins, so the client stops sending as soon as the hub removes it, even
    /// before Disconnected is raised.
    /// </summary>
    public bool IsConnected => _connected && _disconnectReason is null;
    public int RoundTripMs => _hub.Conditions.LatencyMs * 2;

    public void Connect() => _hub.Connect(_id);

    // The hub and server only set the marks; the events themselves are raised
    // from this client's own Poll.
    internal void MarkConnected() => _connected = true;
    internal void MarkDisconnected(string reason) => _disconnectReason = reason;

    public void Poll()
    {
        // Connected is raised at most once, and always before any received packet in the same
        // poll.
        if (_connected && !_connectedRaised) { _connectedRaised = true; Connected?.Invoke(); }

        List<LoopbackHub.Packet>? queue;
        // Once disconnected, the queue still hands over what was sent before the removal, but
        // gets nothing new, because the server only enqueues while the hub holds this client.
        lock (_hub.Lock) _hub.ToClient.TryGetValue(_id, out queue);
        if (queue is not null)
        {
            _hub.Drain(queue, _ready);
            foreach (var p in _ready) Received?.Invoke(0, p.Data);
        }
        if (_disconnectReason is not null && !_disconnectRaised)
        {
            // Disconnected waits until what was sent before the removal has been handed over.
            lock (_hub.Lock) if (queue is { Count: > 0 }) return;
            _disconnectRaised = true;
            Disconnected?.Invoke(_disconnectReason);
        }
    }

    public void Send(ReadOnlySpan<byte> data, Channel channel)
    {
        // Packets sent before the server's Poll has accepted the connection are dropped.
        if (IsConnected) _hub.Enqueue(_hub.ToServer, _id, data, channel, toServer: true);
    }

    public void Disconnect() => _hub.Disconnect(_id, "Client left");
    /// <summary>
    /// Dispose and Disconnect both go through the hub. A second call is ignored because the client
    /// is already removed.
    /// </summary>
    public void Dispose() => Disconnect();
}
