namespace Cross_platform.Net;

/// <summary>
/// Network transport for the game server.
/// </summary>
public interface IServerTransport : IDisposable
{
    /// <summary>Fires when a client establishes a connection. The argument is the connection id.</summary>
    event Action<int> Connected;

    /// <summary>Fires when a client disconnects, with the connection id and a reason.</summary>
    event Action<int, string> Disconnected;

    /// <summary>Fires for each received message.</summary>
    event ReceiveHandler Received;

    /// <summary>Dispatches queued inbound messages to subscribers.</summary>
    void Poll();

    /// <summary>Sends a message to one connection.</summary>
    void Send(int connection, ReadOnlySpan<byte> data, Channel channel);

    /// <summary>Disconnects one connection.</summary>
    void Disconnect(int connection);

    /// <summary>Round-trip time to one connection in milliseconds.</summary>
    int RoundTripMs(int connection);
}
