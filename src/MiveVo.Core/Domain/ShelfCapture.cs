namespace MiveVo.Core.Domain;

/// <summary>
/// Aggregate root for one scan session: a set of shelf photos, the detections found on them, and
/// the named state the session moves through. <see cref="AnalyzedPhotoCount"/> lets a capture
/// be analyzed in pieces instead of all at once.
/// </summary>
public sealed class ShelfCapture
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public ShelfStatus Status { get; set; } = ShelfStatus.Capturing;
    public List<ShelfPhoto> Photos { get; } = new();
    /// <summary>
    /// Photos at index AnalyzedPhotoCount or later have no detections here yet; add photos at the
    /// end so that count stays correct.
    /// </summary>
    public List<DetectedItem> Detections { get; } = new();

    /// <summary>How many leading photos are already reflected in <see cref="Detections"/>.</summary>
    public int AnalyzedPhotoCount { get; set; }
}
