using MiveVo.Core.Domain;

namespace MiveVo.Core.Ai;

/// <summary>
/// Runs over one image and returns crops, nothing about where they came from or what they show.
/// </summary>
public interface IObjectDetector
{
    string Name { get; }

    bool IsAvailable { get; }

    Task<IReadOnlyList<CropBox>> DetectAsync(string imagePath, CancellationToken cancellationToken);
}

/// <summary>Reads text blocks off one image; whole image or a single crop.</summary>
public interface IOcrEngine
{
    string Name { get; }

    bool IsAvailable { get; }

    Task<IReadOnlyList<OcrBlock>> ReadAsync(string imagePath, CancellationToken cancellationToken);
}

/// <summary>Reads the machine-readable barcode on one image (a crop or the whole photo).</summary>
public interface IBarcodeDetector
{
    /// <summary>
    /// A list, since one image may show several codes; DetectedItem keeps only one BarcodeHit.
    /// </summary>
    Task<IReadOnlyList<BarcodeHit>> DetectAsync(string imagePath, CancellationToken cancellationToken);
}

/// <summary>Turns "what we read off an item" into ranked candidates against the loaded catalog.</summary>
public interface IInventoryMatcher
{
    /// <summary>
    /// Results are stored as DetectedItem.Candidates, which is read best-first, so order them by
    /// descending Score (0–1).
    /// </summary>
    Task<IReadOnlyList<MatchCandidate>> MatchAsync(ProductEvidence evidence, CatalogIndex catalog, CancellationToken cancellationToken);
}

/// <summary>
/// Analyzes one shelf photo into detected items.
/// </summary>
public interface IImageAnalyzer
{
    /// <summary>
    /// Returned items need ShelfId and PhotoId, hence both shelf and photo are passed in.
    /// </summary>
    Task<IReadOnlyList<DetectedItem>> AnalyzeAsync(
        ShelfCapture shelf,
        ShelfPhoto photo,
        CatalogIndex catalog,
        IProgress<string>? progress,
        CancellationToken cancellationToken);
}
