namespace Cross_platform.Net;

/// <summary>
/// Network transport for the game client.
/// </summary>
public interface IClientTransport : IDisposable
{
    /// <summary>Fires when the connection to the server is established.</summary>
    event Action Connected;

    /// <summary>Fires when the connection is closed, with a reason.</summary>
    event Action<string> Disconnected;

    /// <summary>Fires for each received message. The span is only valid during the call.</summary>
    event ReceiveHandler Received;

    /// <summary>True while connected.</summary>
    bool IsConnected { get; }

    /// <summary>Round-trip time to the server in milliseconds.</summary>
    int RoundTripMs { get; }

    /// <summary>Dispatches queued inbound messages to subscribers.</summary>
    void Poll();

    /// <summary>Sends a message on the specified channel.</summary>
    void Send(ReadOnlySpan<byte> data, Channel channel);

    /// <summary>Closes the connection.</summary>
    void Disconnect();
}
