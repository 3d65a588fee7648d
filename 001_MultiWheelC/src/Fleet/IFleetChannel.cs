namespace MultiWheelC.Fleet;

/// <summary>
/// The link between the two vehicles' transports: the peer's requests are answered by the
/// receive callback given to Start, and ExchangeAsync sends one request and returns the reply.
/// </summary>
public interface IFleetChannel : IDisposable
{
    string Description { get; }

    bool IsRunning { get; }

    event Action<Exception>? Faulted;

    void Start(Func<byte[], byte[]> receive);

    Task<byte[]> ExchangeAsync(byte[] payload, CancellationToken cancellationToken = default);
}
