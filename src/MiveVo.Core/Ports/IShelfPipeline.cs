using MiveVo.Core.Domain;

namespace MiveVo.Core.Ports;

/// <summary>
/// Queues shelf photos for detection and reports the results per photo.
/// </summary>
public interface IShelfPipeline
{
    /// <summary>Queue a photo for detection.</summary>
    void Enqueue(ShelfCapture shelf, ShelfPhoto photo);

    /// <summary>
    /// Fires once per analyzed photo with its detected items.
    /// </summary>
    event Action<ShelfCapture, ShelfPhoto, IReadOnlyList<DetectedItem>>? PhotoAnalyzed;

    /// <summary>
    /// Counterpart to PhotoAnalyzed for photos that were not analyzed; it carries a string instead
    /// of detected items.
    /// </summary>
    event Action<ShelfCapture, ShelfPhoto, string>? PhotoFailed;

    /// <summary>Photos accepted but not yet analyzed.</summary>
    int QueueDepth { get; }
}
