/*
 * An intake unit with its factor to the base unit, sellable unless set otherwise.
 */
namespace MiveVo.Core.Wire;

public sealed record StockIntakeUnitDto(
    string Name,
    decimal FactorToBase,
    decimal Price,
    bool IsSellable = true);
