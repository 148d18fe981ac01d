/*
 * Checks domain rules that need no services: the confidence tiers, catalog lookup and
 * normalisation, snapshot mapping, intake draft building, and the review session's ordering and
 * decisions. Item builds a DetectedItem with a single candidate at the given score, or, when no
 * product is given, with no candidates and a confidence of 0.
 */
using MiveVo.Core.Domain;
using MiveVo.Core.Services;
using MiveVo.Core.Wire;

namespace MiveVo.Tests;

public sealed class CoreRulesTests
{
    private static readonly CatalogProduct Paracetamol = new(Guid.NewGuid(), "Парацетамол 500 мг", "4601234567893", null, "Обезболивающие", 45, 0, null);
    /// <summary>
    /// The double space and the letter Ё test normalisation, so that a search for "ежик" still
    /// finds this product.
    /// </summary>
    private static readonly CatalogProduct Ibuprofen = new(Guid.NewGuid(), "Ибупрофен  Ёжик 200 мг", "4602345678904", null, null, 120, 0, null);

    internal static DetectedItem Item(DetectionStatus status, CatalogProduct? best = null, double score = 0.9, string crop = "") => new()
    {
        Id = Guid.NewGuid(),
        ShelfId = Guid.NewGuid(),
        PhotoId = Guid.NewGuid(),
        Box = CropBox.Full,
        CropImagePath = crop,
        Status = status,
        Confidence = best is null ? 0 : score,
        Candidates = best is null ? [] : [new MatchCandidate(best, score, "test")],
    };

    /// <summary>
    /// These rows place the tier boundaries: 0.95 is AutoConfirmed, 0.80 Suggested, 0.50
    /// NeedsReview and 0.49 Unknown. Without candidates the result is Unknown even at 0.99.
    /// </summary>
    [Theory]
    [InlineData(0.95, true, DetectionStatus.AutoConfirmed)]
    [InlineData(0.80, true, DetectionStatus.Suggested)]
    [InlineData(0.50, true, DetectionStatus.NeedsReview)]
    [InlineData(0.49, true, DetectionStatus.Unknown)]
    [InlineData(0.99, false, DetectionStatus.Unknown)]
    public void ConfidencePolicy_tiers(double confidence, bool hasCandidates, DetectionStatus expected)
        => Assert.Equal(expected, ConfidencePolicy.Classify(confidence, hasCandidates));

    [Fact]
    public void CatalogIndex_finds_by_trimmed_barcode_and_normalised_name()
    {
        // The duplicate shares Paracetamol's barcode, and the barcode lookup below still returns
        // Paracetamol, the first product listed.
        var duplicate = Paracetamol with { Id = Guid.NewGuid(), Name = "Парацетамол детский" };
        var index = new CatalogIndex([Paracetamol, Ibuprofen, duplicate]);

        Assert.Same(Paracetamol, index.FindByBarcode(" 4601234567893 "));
        Assert.Null(index.FindByBarcode(" "));
        // The non-breaking space, the extra spaces and ё are all normalised before matching.
        Assert.Equal([Ibuprofen], index.Search("  ежик\u00a0 200"));
        Assert.Equal([Paracetamol, duplicate], index.Search("ПАРАЦЕТАМОЛ"));
        // The second argument limits the number of results, here to 1.
        Assert.Single(index.Search("парацетамол", 1));
        Assert.Empty(index.Search("   "));
        // Normalize lowercases the text, turns ё into е, collapses runs of whitespace into single
        // spaces and trims the ends.
        Assert.Equal("сыр елка", CatalogIndex.Normalize("  Сыр \t  Ёлка "));
    }

    [Fact]
    public void SnapshotMapper_sums_lots_per_product()
    {
        var id = Guid.NewGuid();
        var snapshot = new SnapshotDto
        {
            Products = [new SnapshotProductDto(id, "Смекта", " 3259010123453 ", "SME", "ЖКТ", new MoneyDto(420, "KGS"), "")],
            Lots = [new SnapshotLotDto(Guid.NewGuid(), id, 3), new SnapshotLotDto(Guid.NewGuid(), id, 2), new SnapshotLotDto(Guid.NewGuid(), Guid.NewGuid(), 9)],
        };

        var product = Assert.Single(SnapshotMapper.ToCatalogIndex(snapshot).Products);
        Assert.Equal(5, product.StockBase);
        // The barcode is stored trimmed.
        Assert.Equal("3259010123453", product.Barcode);
        Assert.Equal(420, product.SalePrice);
    }

    [Fact]
    public void IntakeDraftBuilder_merges_same_product_and_skips_unconfirmed()
    {
        var soon = new DateOnly(2027, 1, 5);
        var late = new DateOnly(2027, 6, 1);
        var first = Item(DetectionStatus.Confirmed, Paracetamol);
        first.ConfirmedQuantity = 2;
        first.ConfirmedExpiration = late;
        var second = Item(DetectionStatus.AutoConfirmed, Paracetamol);
        second.EstimatedQuantity = 3;
        second.ConfirmedExpiration = soon;
        var newOne = Item(DetectionStatus.Confirmed);
        // The drafts " Бинт " and "бинт" merge into one row named "Бинт" with quantity 2, and the
        // blank barcode becomes null.
        newOne.NewProduct = new NewProductDraft(" Бинт ", " ", 30, 20, null, late);
        var newAgain = Item(DetectionStatus.Confirmed);
        newAgain.NewProduct = new NewProductDraft("бинт", null, 30, 20, null, late);
        var suggested = Item(DetectionStatus.Suggested, Ibuprofen);
        var zero = Item(DetectionStatus.Confirmed, Ibuprofen);
        zero.EstimatedQuantity = 0;
        var nothing = Item(DetectionStatus.Confirmed);

        // The Paracetamol row combines 2 confirmed and 3 estimated units into 5, with the earlier
        // expiry date. The suggested item, the item with zero quantity and the item with neither a
        // product nor a draft are left out.
        var draft = IntakeDraftBuilder.Build(Guid.NewGuid(), [first, second, newOne, newAgain, suggested, zero, nothing], true, Guid.NewGuid());

        Assert.Equal(2, draft.Request.Rows.Count);
        var existing = draft.Request.Rows[0];
        Assert.Equal((Paracetamol.Id, 5m, soon), (existing.ProductId!.Value, existing.Quantity, existing.Expiration));
        var created = draft.Request.Rows[1];
        Assert.Equal(("Бинт", (string?)null, (Guid?)null, 2m), (created.Name, created.Barcode, created.ProductId, created.Quantity));
        Assert.Equal([first, second, newOne, newAgain], draft.Sources);
    }

    [Fact]
    public void ReviewSession_orders_and_moves_through_every_decision()
    {
        var auto = Item(DetectionStatus.AutoConfirmed, Paracetamol, 0.99);
        var unknown = Item(DetectionStatus.Unknown);
        var review = Item(DetectionStatus.NeedsReview, Ibuprofen, 0.6);
        var suggested = Item(DetectionStatus.Suggested, Ibuprofen);
        var pending = Item(DetectionStatus.Pending);
        // With reviewAll false, the pending item is dropped and the auto-confirmed item counts as
        // decided, leaving the suggested, needs-review and unknown cards to walk through, starting
        // with the suggested one.
        var session = new ReviewSession([unknown, review, pending, auto, suggested], reviewAll: false);

        // Auto-confirmed counts as decided and is filled in; pending is dropped.
        Assert.Equal((4, 1), (session.TotalCount, session.DecidedCount));
        Assert.Same(Paracetamol, auto.ConfirmedProduct);
        Assert.Same(suggested, session.Current);

        // A skipped card comes back after the others, as the later check that suggested is current
        // again shows.
        session.SkipForLater();
        Assert.Same(review, session.Current);
        session.ReplaceProduct(Paracetamol);
        Assert.Equal((DetectionStatus.Confirmed, Paracetamol), (review.Status, review.ConfirmedProduct));

        // Nothing to accept on an unknown card: it stays current.
        session.Confirm();
        Assert.Same(unknown, session.Current);
        var draft = new NewProductDraft("Бинт", null, 30, null, null, new DateOnly(2027, 1, 1));
        // Passing a quantity of 0 still records a confirmed quantity of 1.
        session.AddNewProduct(draft, 0);
        Assert.Equal((DetectionStatus.Confirmed, 1m, draft), (unknown.Status, unknown.ConfirmedQuantity, unknown.NewProduct));

        Assert.Same(suggested, session.Current);
        session.SetQuantity(4);
        session.Confirm();
        Assert.Equal((DetectionStatus.Confirmed, Ibuprofen, 4m), (suggested.Status, suggested.ConfirmedProduct, suggested.ConfirmedQuantity));
        Assert.True(session.IsComplete);
        Assert.Equal(0, session.RemainingCount);

        // With reviewAll true, auto-confirmed items are queued too and come first. Ignore marks
        // the item as Ignored and counts it as decided.
        var again = new ReviewSession([auto, Item(DetectionStatus.Unknown)], reviewAll: true);
        Assert.Same(auto, again.Current);
        again.Ignore();
        Assert.Equal(DetectionStatus.Ignored, auto.Status);
        Assert.Equal(1, again.DecidedCount);
    }
}
