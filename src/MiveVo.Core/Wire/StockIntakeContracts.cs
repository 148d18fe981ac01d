/*
 * Contracts for a stock intake: a request carries a store id, its rows and an optional intake id,
 * and the result reports counts of products and lots created or updated.
 */
using System;
using System.Collections.Generic;

namespace MiveVo.Core.Wire;

/// <summary>
/// Only name, sale price, quantity and expiration are required, and the base unit defaults to
/// Штука.
/// </summary>
public sealed record StockIntakeRowDto(
    string   Name,
    decimal  SalePrice,
    decimal  Quantity,
    DateOnly Expiration,
    string?  Barcode     = null,
    string?  Category    = null,
    string?  BaseUnitName = "Штука",
    decimal? CostPrice   = null,
    string?  BatchNumber = null,
    List<StockIntakeUnitDto>? Units = null,
    Guid?    ProductId   = null,
    bool     ToSalesFloor = false);

public sealed record StockIntakeRequestDto(
    Guid                 StoreId,
    List<StockIntakeRowDto> Rows,
    Guid?                IntakeId = null);

public sealed record StockIntakeResultDto(
    int      ProductsCreated,
    int      ProductsUpdated,
    int      LotsCreated,
    string   Message,
    List<Guid>? ProductIds = null);
