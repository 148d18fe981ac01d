namespace MiveVo.Core.Ports;

/// <summary>
/// Receipt of photos sent from the phone.
/// </summary>
public interface IPhotoInbox
{
    /// <summary>Connects and starts listening; returns the receiving session's short code.</summary>
    Task<string> StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Ends the listening begun by StartAsync; it takes no token, so it cannot be cancelled.
    /// </summary>
    Task StopAsync();

    /// <summary>(staged image path, original file name) for each arriving photo.</summary>
    event Action<string, string> PhotoReceived;
}
