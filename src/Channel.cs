namespace Cross_platform.Net;

/// <summary>Delivery guarantees for a message.</summary>
public enum Channel : byte
{
    /// <summary>Fire-and-forget. No delivery guarantee, no ordering.</summary>
    Unreliable = 0,

    /// <summary>Unreliable, but late arrivals are dropped rather than applied.</summary>
    Sequenced = 1,

    /// <summary>Delivered exactly once, in order.</summary>
    ReliableOrdered = 2,
}
