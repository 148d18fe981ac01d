using System.Collections.Generic;

namespace MiveVo.Core.Domain;

/// <summary>Everything the matching pipeline knows about one detected item.</summary>
public sealed record ProductEvidence(
    string? Barcode,
    IReadOnlyList<OcrBlock> Ocr,
    string? CropImagePath);
