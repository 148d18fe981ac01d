namespace MiveVo.Core.Domain;

/// <summary>
/// On-device OCR output (OCR runs on the phone so only short outcome
/// strings cross the network).
/// </summary>
public sealed record OcrBlock(string Text, double Confidence, CropBox Box);
