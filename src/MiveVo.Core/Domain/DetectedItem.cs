namespace MiveVo.Core.Domain;

/// <summary>
/// One thing the cameras saw, plus everything the recognizers could read off it and the
/// candidates they matched it to. <see cref="Status"/> moves from Pending through detection
/// and then review.
/// </summary>
public sealed class DetectedItem
{
    public required Guid Id { get; init; }
    public required Guid ShelfId { get; init; }
    public required Guid PhotoId { get; init; }
    public required CropBox Box { get; init; }
    public required string CropImagePath { get; init; }

    /// <summary>Decoded from the crop (or the full photo); null when no barcode was readable.</summary>
    public BarcodeHit? Barcode { get; set; }

    /// <summary>
    /// Starts empty rather than null, so an item with nothing read can be enumerated without a null
    /// check.
    /// </summary>
    public IReadOnlyList<OcrBlock> Ocr { get; set; } = Array.Empty<OcrBlock>();

    /// <summary>Best-first, from <see cref="Ai.IInventoryMatcher"/>.</summary>
    public IReadOnlyList<MatchCandidate> Candidates { get; set; } = Array.Empty<MatchCandidate>();

    public double Confidence { get; set; }          // overall match confidence, 0..1
    /// <summary>
    /// Starts at one: a detection stands for a single unit until something estimates more.
    /// </summary>
    public decimal EstimatedQuantity { get; set; } = 1;
    public DetectionStatus Status { get; set; } = DetectionStatus.Pending;

    // ---- filled in at review time ----
    public CatalogProduct? ConfirmedProduct { get; set; }   // existing product, once the engineer picks one
    /// <summary>
    /// Stays zero until review sets it; unlike EstimatedQuantity it has no default of one.
    /// </summary>
    public decimal ConfirmedQuantity { get; set; }
    public DateOnly? ConfirmedExpiration { get; set; }
    public NewProductDraft? NewProduct { get; set; }        // set when Status is Unknown → "add as new"

    /// <summary>The candidate the program would pick if left alone. Null when nothing matched.</summary>
    public MatchCandidate? BestCandidate => Candidates.Count > 0 ? Candidates[0] : null;
}
