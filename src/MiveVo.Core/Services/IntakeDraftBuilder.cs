/*
 * Turns detection results into a stock-intake request, keeping only confirmed or auto-confirmed
 * items that have a positive quantity and a resolvable product. Rows for the same existing product
 * are merged into one, and so are rows for new products with an equal trimmed name and barcode.
 * The returned Draft pairs the request with each detection that contributed, in input order.
 */
using System;
using System.Collections.Generic;
using MiveVo.Core.Domain;
using MiveVo.Core.Wire;

namespace MiveVo.Core.Services;

public static class IntakeDraftBuilder
{
    public static DateOnly DefaultExpiration => DateOnly.FromDateTime(DateTime.Today.AddYears(1));

    public sealed record Draft(StockIntakeRequestDto Request, IReadOnlyList<DetectedItem> Sources);

    public static Draft Build(
        Guid storeId,
        IEnumerable<DetectedItem> detections,
        bool toSalesFloor,
        Guid intakeId,
        DateOnly? defaultExpiration = null)
    {
        var expiration = defaultExpiration ?? DefaultExpiration;
        var rows = new List<StockIntakeRowDto>();
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var sources = new List<DetectedItem>();

        foreach (var item in detections)
        {
            if (item.Status is not (DetectionStatus.AutoConfirmed or DetectionStatus.Confirmed)) continue;

            // A positive confirmed quantity wins over the estimate, so confirmed 0 with estimate 3
            // gives 3; if both are zero or below, the item is skipped.
            decimal qty = item.ConfirmedQuantity > 0 ? item.ConfirmedQuantity : item.EstimatedQuantity;
            if (qty <= 0) continue;

            string mergeKey;
            StockIntakeRowDto row;

            if (item.NewProduct is { } np)
            {
                // The index comparer ignores case, so Milk and milk with the same barcode share
                // one row.
                mergeKey = $"new\n{np.Name.Trim()}\n{np.Barcode?.Trim()}";
                // The row goes to the sales floor only when both the caller and the new product
                // ask for it.
                row = new StockIntakeRowDto(
                    np.Name.Trim(),
                    np.SalePrice,
                    qty,
                    item.ConfirmedExpiration ?? np.Expiration,
                    string.IsNullOrWhiteSpace(np.Barcode) ? null : np.Barcode.Trim(),
                    np.Category,
                    "Штука",
                    np.CostPrice,
                    null,
                    null,
                    null,
                    ToSalesFloor: toSalesFloor && np.ToSalesFloor);
            }
            else
            {
                // A confirmed product overrides the best candidate; if there is neither, the item
                // is dropped.
                var product = item.ConfirmedProduct ?? item.BestCandidate?.Product;
                if (product is null) continue;

                mergeKey = $"id|{product.Id:N}";
                row = new StockIntakeRowDto(
                    product.Name,
                    product.SalePrice,
                    qty,
                    item.ConfirmedExpiration ?? expiration,
                    product.Barcode,
                    product.Category,
                    "Штука",
                    null,
                    null,
                    null,
                    product.Id,
                    toSalesFloor);
            }

            if (index.TryGetValue(mergeKey, out var idx))
            {
                var current = rows[idx];
                // Quantities add and the earlier expiration is kept, so rows of 2 and 3 units
                // become 5 units with the sooner date.
                rows[idx] = current with
                {
                    Quantity   = current.Quantity + qty,
                    Expiration = current.Expiration <= row.Expiration ? current.Expiration : row.Expiration
                };
            }
            else
            {
                index[mergeKey] = rows.Count;
                rows.Add(row);
            }

            sources.Add(item);
        }

        return new Draft(new StockIntakeRequestDto(storeId, rows, intakeId), sources);
    }
}
