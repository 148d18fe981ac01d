using MiveVo.Core.Ai;
using MiveVo.Core.Domain;
using MiveVo.Core.Ports;
using MiveVo.Core.Services;

namespace MiveVo.Application.Pipeline;

/// <summary>
/// The local half of the ritual: detect items, crop them, match each crop against the catalog
/// snapshot. Nothing leaves the device — the snapshot, the models and every candidate stay
/// on-phone, which is the whole point of carrying a snapshot at all.
///
/// Matching alone is what drives the three tiers, so this works the same whichever detector
/// and matcher are plugged in.
/// </summary>
public sealed class AnalyzerOrchestrator : IImageAnalyzer
{
    private readonly IReadOnlyList<IObjectDetector> detectors;
    private readonly IBarcodeDetector barcodeDetector;
    private readonly IOcrEngine ocrEngine;
    private readonly IInventoryMatcher matcher;
    private readonly IImageCropper cropper;
    private readonly string cropsDirectory;

    public AnalyzerOrchestrator(
        IEnumerable<IObjectDetector> detectors,
        IBarcodeDetector barcodeDetector,
        IOcrEngine ocrEngine,
        IInventoryMatcher matcher,
        IImageCropper cropper,
        string cropsDirectory)
    {
        this.detectors = detectors.ToList();
        this.barcodeDetector = barcodeDetector;
        this.ocrEngine = ocrEngine;
        this.matcher = matcher;
        this.cropper = cropper;
        this.cropsDirectory = cropsDirectory;
    }

    public async Task<IReadOnlyList<DetectedItem>> AnalyzeAsync(
        ShelfCapture shelf,
        ShelfPhoto photo,
        CatalogIndex catalog,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Detectors are tried in registration order, and the first available one is the only one
        // used.
        var detector = detectors.FirstOrDefault(d => d.IsAvailable);
        IReadOnlyList<CropBox> boxes;
        if (detector is null)
        {
            // With no detector, or no boxes found, the whole photo becomes a single item.
            boxes = [CropBox.Full];
        }
        else
        {
            progress?.Report($"Поиск товаров на фото ({detector.Name})…");
            boxes = await detector.DetectAsync(photo.FilePath, cancellationToken);
            if (boxes.Count == 0)
            {
                boxes = [CropBox.Full];
            }
        }

        // Barcodes are shelf-wide properties too; assigned to a box below by their centre point.
        progress?.Report($"Найдено позиций: {boxes.Count}. Чтение штрихкодов…");
        // Barcodes are read once from the full photo, not per crop. Each box then takes a barcode
        // by centre point.
        var barcodes = await barcodeDetector.DetectAsync(photo.FilePath, cancellationToken);

        Directory.CreateDirectory(cropsDirectory);

        var items = new List<DetectedItem>(boxes.Count);
        for (var i = 0; i < boxes.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report($"Распознавание позиции {i + 1} из {boxes.Count}…");

            var box = boxes[i];
            // The name is derived from photo id and box index, so re-analysing the same photo
            // overwrites the same crop files.
            var cropPath = Path.Combine(cropsDirectory, $"{photo.Id:N}-{i}.jpg");
            if (!await cropper.CropAsync(photo.FilePath, box, cropPath, cancellationToken))
            {
                // If cropping fails, the full photo path stands in for the crop. It is then used
                // for OCR and matching, and stored as CropImagePath.
                cropPath = photo.FilePath;
            }

            // OCR is a best-effort second opinion; it stays empty when no engine is available.
            IReadOnlyList<OcrBlock> ocr = Array.Empty<OcrBlock>();
            if (ocrEngine.IsAvailable)
            {
                ocr = await ocrEngine.ReadAsync(cropPath, cancellationToken);
            }

            var barcode = AssignBarcode(box, barcodes);
            var evidence = new ProductEvidence(barcode?.Value, ocr, cropPath);
            var candidates = await matcher.MatchAsync(evidence, catalog, cancellationToken);

            // The first candidate's score is taken as the item's confidence; with no candidates it
            // is 0.
            var confidence = candidates.Count > 0 ? candidates[0].Score : 0d;
            items.Add(new DetectedItem
            {
                Id = Guid.NewGuid(),
                ShelfId = shelf.Id,
                PhotoId = photo.Id,
                Box = box,
                CropImagePath = cropPath,
                Ocr = ocr,
                Barcode = barcode,
                Candidates = candidates,
                Confidence = confidence,
                Status = ConfidencePolicy.Classify(confidence, candidates.Count > 0),
                EstimatedQuantity = 1m
            });
        }

        // Try to recognise quantity per product and group identical repeats. A corner
        // shelf photo of ten jars must not become ten rows the operator retypes one by one.
        var clustered = ClusterQuantities(items);

        progress?.Report($"Готово: карточек для проверки — {clustered.Count}.");
        return clustered;
    }

    /// <summary>
    /// Collapses spatial duplicates: the same catalog product detected at several boxes on the
    /// same shelf means those are repeats of one product, not distinct stock lines. The kept
    /// (representative) card carries the summed estimate; the dropped cards' evidence is
    /// folded into it, and the operator can correct the quantity before save.
    /// </summary>
    private static IReadOnlyList<DetectedItem> ClusterQuantities(List<DetectedItem> items)
    {
        var result = new List<DetectedItem>(items.Count);
        var representative = new Dictionary<Guid, DetectedItem>();

        foreach (var item in items)
        {
            var best = item.BestCandidate;
            // Only matches scoring at least 0.8 are grouped. Example: three boxes matching product
            // A at 0.9, 0.85 and 0.95 become one card with quantity 3 and confidence 0.95, while a
            // 0.7 match stays a separate card.
            if (best is null || best.Score < ConfidencePolicy.SuggestFloor)
            {
                result.Add(item); // unknown / unmatched stay as distinct cards for verification
                continue;
            }

            if (representative.TryGetValue(best.Product.Id, out var owner))
            {
                MergeIntoRepresentative(owner, item);
            }
            else
            {
                // The first box in detection order becomes the representative. Its Box, crop path
                // and Id are kept for the merged card.
                representative[best.Product.Id] = item;
                result.Add(item);
            }
        }

        return result;
    }

    private static void MergeIntoRepresentative(DetectedItem representative, DetectedItem duplicate)
    {
        // Each box starts at quantity 1, so the sum is the number of boxes grouped so far.
        representative.EstimatedQuantity += duplicate.EstimatedQuantity;
        // Keep the strongest evidence source visible: prefer a card that has a barcode.
        representative.Barcode ??= duplicate.Barcode;
        // If the duplicate was a stronger observation of the same product, prefer its match.
        if (duplicate.Confidence > representative.Confidence)
        {
            representative.Candidates = duplicate.Candidates;
            representative.Confidence = duplicate.Confidence;
            // Candidates come from the duplicate, whose best candidate is the same product by the
            // grouping key. The status is recomputed so it agrees with the new confidence.
            representative.Status = ConfidencePolicy.Classify(duplicate.Confidence, duplicate.Candidates.Count > 0);
        }
    }

    private static BarcodeHit? AssignBarcode(CropBox box, IReadOnlyList<BarcodeHit> hits)
    {
        foreach (var hit in hits)
        {
            // A barcode belongs to a box when its centre falls inside it, edges included. In
            // overlapping boxes the same barcode can go to several boxes. When several barcodes
            // fall in one box, the first in the list wins.
            var cx = hit.Box.X + hit.Box.Width / 2d;
            var cy = hit.Box.Y + hit.Box.Height / 2d;
            if (cx >= box.X && cx <= box.X + box.Width && cy >= box.Y && cy <= box.Y + box.Height)
            {
                return hit;
            }
        }

        return null;
    }
}
