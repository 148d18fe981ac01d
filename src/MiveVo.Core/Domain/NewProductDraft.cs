namespace MiveVo.Core.Domain;

/// <summary>Typed by the engineer for an item that is not in the catalog, to be added as a new product.</summary>
public sealed record NewProductDraft(
    string Name,
    string? Barcode,
    decimal SalePrice,
    decimal? CostPrice,
    string? Category,
    DateOnly Expiration,
    bool ToSalesFloor = true);
