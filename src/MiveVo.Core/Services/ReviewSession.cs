using MiveVo.Core.Domain;

namespace MiveVo.Core.Services;

/// <summary>
/// Drives the cashier through a recognition result one position at a time.
/// Pure sequencing over <see cref="DetectedItem"/> collections — no UI state —
/// so it is unit-testable and reusable by kiosk/TSD clients, which have no
/// frame to show but still owe a human decision per position.
/// </summary>
/// <remarks>
/// <para>
/// Auto-confirmed positions are skipped by default: the point of the
/// implementation contract is that the cashier reviews only what the
/// server could not prove, not every line of every check.
/// </para>
/// <para>
/// Decisions mutate <see cref="DetectedItem"/> in place. The already-detected
/// positions are values inside a report the server has; handing them back
/// unchanged with a status raises forces the client to map confirmations back
/// onto a protocol message that only names positions weakly. Keeping the same
/// object alive through the session and sending *it* back is both simpler and
/// harder to get wrong.
/// </para>
/// </remarks>
public sealed class ReviewSession
{
    private readonly List<DetectedItem> items;
    private int index;

    /// <param name="detections">Everything the server reported, auto-confirmed positions included.</param>
    /// <param name="reviewAll">
    /// Review auto-confirmed positions too. Off by default: the trust copy on
    /// the review screen — «распознал и подобрал сам, достаточно проверить и
    /// нажать» — promises that nothing else for the cashier to look at, so an
    /// assignment the service already produced, with the evidence behind it,
    /// is not re-litigated position by position.
    /// <para>
    /// They stay in the report either way. Confirming a position tells the
    /// service this scan was right, and dropping them would make the operator
    /// record thinner than the check.
    /// </para>
    /// </param>
    public ReviewSession(IEnumerable<DetectedItem> detections, bool reviewAll)
    {
        ReviewAll = reviewAll;

        // Pending positions are dropped here, and OrderBy is stable. Auto-confirmed lines come
        // first, then suggested, needs-review and unknown, and each group keeps the server's
        // order.
        items = detections
            .Where(x => x.Status != DetectionStatus.Pending)
            .OrderBy(x => Rank(x.Status))
            .ToList();

        // Unknown detail must not be shipped as a wrong fact (same
        // rule the verifier's evaluation ledger enforces server-side): an
        // auto-confirmed position may name a product, but the line still
        // needs a price and a confirmed quantity before it may be sent as a
        // positive decision.
        foreach (var x in items.Where(x => x.Status == DetectionStatus.AutoConfirmed))
        {
            // ??= keeps a product already set on the position and falls back to the best candidate
            // only when none is set. If there is no candidate either, it stays null.
            x.ConfirmedProduct ??= x.BestCandidate?.Product;

            // Only a zero or negative quantity is replaced, so a quantity already confirmed
            // survives re-entry.
            if (x.ConfirmedQuantity <= 0)
            {
                x.ConfirmedQuantity = x.EstimatedQuantity;
            }
        }

        // Starting at -1 lets MoveNext's pre-increment land on the first undecided position. If
        // every position is already decided, index ends at Count and Current is null.
        index = -1;
        MoveNext();
    }

    public bool ReviewAll { get; }

    /// <summary>The position awaiting a decision, or <c>null</c> when done.</summary>
    public DetectedItem? Current =>
        index >= 0 && index < items.Count ? items[index] : null;

    public bool IsComplete => Current is null;
    public int TotalCount => items.Count;

    /// <summary>
    /// An auto-confirmed position counts as decided only when ReviewAll is off. Skipped positions
    /// are never counted, so RemainingCount keeps them.
    /// </summary>
    public int DecidedCount => items.Count(x =>
        x.Status is DetectionStatus.Confirmed or DetectionStatus.Replaced or DetectionStatus.Ignored ||
        (!ReviewAll && x.Status == DetectionStatus.AutoConfirmed));

    public int RemainingCount => TotalCount - DecidedCount;

    /// <summary>Accepts the highlighted candidate (or the already-confirmed product).</summary>
    public void Confirm()
    {
        if (Current is not { } x)
        {
            return;
        }

        x.ConfirmedProduct ??= x.BestCandidate?.Product;

        // The session does not advance here, so Current stays on this position until Replace or
        // AddNew gives it a product.
        if (x.ConfirmedProduct is null && x.NewProduct is null)
        {
            return; // nothing to accept; caller should use Replace or AddNew
        }

        if (x.ConfirmedQuantity <= 0)
        {
            x.ConfirmedQuantity = x.EstimatedQuantity;
        }

        x.Status = DetectionStatus.Confirmed;
        MoveNext();
    }

    public void SetQuantity(decimal quantity)
    {
        // A zero or negative quantity is ignored without error, and the previous value stays.
        if (Current is { } x && quantity > 0)
        {
            x.ConfirmedQuantity = quantity;
        }
    }

    public void SetExpiration(DateOnly expiration)
    {
        if (Current is { } x)
        {
            x.ConfirmedExpiration = expiration;
        }
    }

    /// <summary>Identification failure: the operator chose a different product.</summary>
    public void ReplaceProduct(CatalogProduct product)
    {
        if (Current is not { } x)
        {
            return;
        }

        x.ConfirmedProduct = product;
        // The draft is cleared so that Confirm accepts the chosen catalog product. The position
        // then ends as Confirmed, with its quantity filled and the session advanced.
        x.NewProduct = null;
        Confirm();
    }

    /// <summary>A sealed, unbarcoded product that never made it into the catalog.</summary>
    public void AddNewProduct(NewProductDraft draft, decimal quantity)
    {
        if (Current is not { } x)
        {
            return;
        }

        x.NewProduct = draft;
        x.ConfirmedProduct = null;
        // A zero or negative quantity falls back to the estimate instead of being stored.
        x.ConfirmedQuantity = quantity > 0 ? quantity : x.EstimatedQuantity;
        x.Status = DetectionStatus.Confirmed;
        MoveNext();
    }

    /// <summary>Not for sale (bag, receipt, promotional material).</summary>
    public void Ignore()
    {
        if (Current is not { } x)
        {
            return;
        }

        x.Status = DetectionStatus.Ignored;
        MoveNext();
    }

    /// <summary>Leaves the position unresolved for Catalog Curation.</summary>
    public void SkipForLater()
    {
        if (Current is not { } x)
        {
            return;
        }

        // Moved to the end of the line so it is not silently forgotten, but
        // still pending: an uncounted position must block completion.
        items.RemoveAt(index);
        items.Add(x);
        index--;
        MoveNext();
    }

    private void MoveNext()
    {
        // If the loop runs out, index equals Count, which makes Current null.
        while (++index < items.Count)
        {
            var status = items[index].Status;

            if (status is DetectionStatus.Confirmed or DetectionStatus.Replaced or DetectionStatus.Ignored)
            {
                continue;
            }

            // Auto-confirmed positions are skipped only when ReviewAll is off.
            if (status == DetectionStatus.AutoConfirmed && !ReviewAll)
            {
                continue;
            }

            return;
        }
    }

    /// <summary>
    /// Any other status ranks last. Pending never reaches this, because the constructor filters it
    /// out.
    /// </summary>
    private static int Rank(DetectionStatus status) => status switch
    {
        DetectionStatus.AutoConfirmed => 0,
        DetectionStatus.Suggested => 1,
        DetectionStatus.NeedsReview => 2,
        DetectionStatus.Unknown => 3,
        _ => 4,
    };
}
