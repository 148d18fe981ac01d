/*
 * A snapshot payload of products and stock lots, where each lot points at its product by
 * ProductId.
 */
namespace MiveVo.Core.Wire;

public sealed record MoneyDto(decimal Amount, string Currency);

public sealed record SnapshotProductDto(
    Guid Id,
    string NameRu,
    string Barcode,
    string Sku,
    string Category,
    MoneyDto BasePrice,
    string ImagePath);

public sealed record SnapshotLotDto(
    Guid Id,
    Guid ProductId,
    decimal QuantityBase);

public sealed class SnapshotDto
{
    /// <summary>
    /// Both lists start empty rather than null when never assigned.
    /// </summary>
    public List<SnapshotProductDto> Products { get; set; } = [];
    public List<SnapshotLotDto> Lots { get; set; } = [];
}
