/*
 * Finds and decodes barcodes and 2D codes of six formats in an image file, returning each code's
 * trimmed text, format name and approximate box as fractions of the image. Detect decodes the
 * image and runs ZXing with auto-rotation, a harder search and inverted-image attempts, then ToBox
 * turns each result's points into a box. Any failure other than cancellation gives an empty list.
 */
using MiveVo.Core.Ai;
using MiveVo.Core.Domain;
using SkiaSharp;
using ZXing;
using ZXing.SkiaSharp;

namespace MiveVo.Infrastructure.Ai;

public sealed class ZXingBarcodeDetector : IBarcodeDetector
{
    private const double MinBoxSize = 0.02;

    private static readonly List<BarcodeFormat> Formats =
    [
        BarcodeFormat.EAN_13,
        BarcodeFormat.EAN_8,
        BarcodeFormat.UPC_A,
        BarcodeFormat.CODE_128,
        BarcodeFormat.DATA_MATRIX,
        BarcodeFormat.QR_CODE
    ];

    public Task<IReadOnlyList<BarcodeHit>> DetectAsync(string imagePath, CancellationToken cancellationToken)
        => Task.Run(() => Detect(imagePath, cancellationToken), cancellationToken);

    private static IReadOnlyList<BarcodeHit> Detect(string imagePath, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using SKBitmap bitmap = SKBitmap.Decode(imagePath);
            if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
            {
                return Array.Empty<BarcodeHit>();
            }

            // A new reader is built on every call, so concurrent calls share no reader state.
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options =
                {
                    TryHarder = true,
                    TryInverted = true,
                    PossibleFormats = Formats
                }
            };
            Result[]? results = reader.DecodeMultiple(new SKBitmapLuminanceSource(bitmap));
            if (results is null || results.Length == 0)
            {
                return Array.Empty<BarcodeHit>();
            }

            var hits = new List<BarcodeHit>(results.Length);
            foreach (Result result in results)
            {
                if (string.IsNullOrWhiteSpace(result?.Text))
                {
                    continue;
                }

                // The format is reported by its enum name, for example "EAN_13".
                hits.Add(new BarcodeHit(result.Text.Trim(), result.BarcodeFormat.ToString(), ToBox(result.ResultPoints, bitmap.Width, bitmap.Height)));
            }

            return hits;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return Array.Empty<BarcodeHit>();
        }
    }

    private static CropBox ToBox(ResultPoint[]? points, int width, int height)
    {
        // With no points to place it, the code is given the whole image as its box.
        if (points is null || points.Length == 0 || width <= 0 || height <= 0)
        {
            return CropBox.Full;
        }

        // Null points are skipped. If every point is null, the minimums stay above the maximums
        // and the check below returns the whole image.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (ResultPoint point in points)
        {
            if (point is null)
            {
                continue;
            }

            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        if (minX > maxX || minY > maxY)
        {
            return CropBox.Full;
        }

        double nx = Math.Clamp(minX / width, 0, 1);
        double ny = Math.Clamp(minY / height, 0, 1);
        double nw = Math.Clamp(maxX / width, 0, 1) - nx;
        double nh = Math.Clamp(maxY / height, 0, 1) - ny;
        // Linear barcodes can report points along a single line, which gives a zero height or
        // width. That side is widened to 2% and centred on the line. Example: ny 0.5 with nh 0
        // becomes ny 0.49 with nh 0.02. The 0.98 cap keeps the widened box inside the image.
        if (nw < MinBoxSize)
        {
            nx = Math.Clamp(nx + nw / 2 - 0.01, 0, 0.98);
            nw = MinBoxSize;
        }

        if (nh < MinBoxSize)
        {
            ny = Math.Clamp(ny + nh / 2 - 0.01, 0, 0.98);
            nh = MinBoxSize;
        }

        return new CropBox(nx, ny, nw, nh);
    }
}
