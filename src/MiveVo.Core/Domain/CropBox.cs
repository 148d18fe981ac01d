namespace MiveVo.Core.Domain;

/// <summary>
/// A rectangle in normalised image coordinates (0..1).
/// </summary>
/// <remarks>
/// The service reports detections in the coordinate space of the image it was
/// given, possibly downscaled (full-size stills rarely survive the upload
/// budget). Normalising at this boundary keeps every later step — cropping for
/// vision, OCR, rendering the overlay — independent of whatever resolution the
/// camera or the service happened to use.
/// </remarks>
public sealed record CropBox(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Covers the whole image in normalised coordinates, so it stays valid at any resolution.
    /// </summary>
    public static readonly CropBox Full = new(0, 0, 1, 1);
}
