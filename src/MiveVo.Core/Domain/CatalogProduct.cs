namespace MiveVo.Core.Domain;

/// <summary>
/// A catalog line as the device sees it: identity, sale price and on-hand stock
/// in base units.
/// </summary>
public sealed record CatalogProduct(
    Guid Id,
    string Name,
    string? Barcode,
    string? Sku,
    string? Category,
    decimal SalePrice,
    decimal StockBase,
    string? ImagePath);
