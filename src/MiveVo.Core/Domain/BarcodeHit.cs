namespace MiveVo.Core.Domain;

/// <summary>
/// A barcode decoded by ZXing.Net — recognised on the device so only
/// the decoded value crosses the network, never the image.
/// </summary>
public sealed record BarcodeHit(string Value, string Format, CropBox Box);
