namespace Cross_platform.Net;

/// <summary>
/// Delegate for handling received network data.
/// The span data is only valid during this callback — consumers must copy if retaining beyond the handler scope.
/// </summary>
public delegate void ReceiveHandler(int connection, ReadOnlySpan<byte> data);
