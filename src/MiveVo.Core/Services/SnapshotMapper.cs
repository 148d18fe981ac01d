using MiveVo.Core.Domain;
using MiveVo.Core.Wire;

namespace MiveVo.Core.Services;

/// <summary>
/// Wire snapshot → lookup structures for on-device recognition.
/// Runs on the client so the catalog never has to be held by the
/// service or round-tripped per scan. The service ships lots instead of a
/// precomputed "on hand", which is summed here per product.
/// </summary>
public static class SnapshotMapper
{
    public static CatalogIndex ToCatalogIndex(SnapshotDto snapshot)
    {
        var onHand = new Dictionary<Guid, decimal>();

        foreach (var lot in snapshot.Lots)
        {
            // Lots are summed per product, so two lots of 3 and 2 give 5. A product with no lots
            // gets 0, and lots whose product is not listed are summed but never read.
            onHand[lot.ProductId] = onHand.GetValueOrDefault(lot.ProductId) + lot.QuantityBase;
        }

        var products = new List<CatalogProduct>(snapshot.Products.Count);

        foreach (var p in snapshot.Products)
        {
            // A blank barcode becomes null, and others are trimmed. A missing base price becomes
            // 0.
            products.Add(new CatalogProduct(
                Id: p.Id,
                Name: p.NameRu,
                Barcode: string.IsNullOrWhiteSpace(p.Barcode) ? null : p.Barcode.Trim(),
                Sku: p.Sku,
                Category: p.Category,
                SalePrice: p.BasePrice?.Amount ?? 0m,
                StockBase: onHand.GetValueOrDefault(p.Id),
                ImagePath: p.ImagePath));
        }

        return new CatalogIndex(products);
    }
}
