using MiveVo.Core.Domain;
using MiveVo.Core.Ports;
using MiveVo.Core.Services;
using MiveVo.Core.Wire;

namespace MiveVo.Application.Workflows;

/// <summary>
/// Turn confirmed shelf items into one idempotent <c>POST /connect/stock-intakes</c> call.
///
/// The intake id is generated once per queue item and reused on retry, so restarting after a
/// network failure can never double the stock. Confirmed items are marked Uploaded;
/// photo retention is decided by the queue (uploaded photos are pruned locally, nothing leaves
/// the phone afterwards).
/// </summary>
public sealed class UploadWorkflow
{
    private readonly IIxrotoApiClient api;
    private readonly ISessionState sessionState;

    public UploadWorkflow(IIxrotoApiClient api, ISessionState sessionState)
    {
        this.api = api;
        this.sessionState = sessionState;
    }

    /// <summary>
    /// Exactly one element of the tuple is non-null: the summary on success or the error message on
    /// failure.
    /// </summary>
    public async Task<(string? ok, string? error)> UploadAsync(
        Guid intakeId,
        IReadOnlyList<ShelfCapture> shelves,
        bool toSalesFloor,
        CancellationToken ct)
    {
        var session = sessionState.Current;
        if (session is null)
        {
            return (null, "Сессия завершена. Подключитесь заново по коду и повторите загрузку.");
        }

        var items = shelves.SelectMany(s => s.Detections).ToList();
        var draft = IntakeDraftBuilder.Build(session.Pharmacy.StoreId, items, toSalesFloor, intakeId);
        // With no confirmed rows nothing is submitted and no item or shelf status changes.
        if (draft.Request.Rows.Count == 0)
        {
            return (null, "Нет подтверждённых позиций для загрузки.");
        }

        // On failure nothing is marked Uploaded, so a retry rebuilds the draft with the same
        // intakeId.
        var (result, submitError) = await api.SubmitStockIntakeAsync(draft.Request, ct);
        if (result is null)
        {
            return (null, submitError ?? "Не удалось загрузить остатки. Попробуйте ещё раз.");
        }

        // Photos go up only after the stock intake has succeeded. Their failures are collected
        // into the summary and never turn the result into an error.
        var (photos, photoFailures) = await UploadNewProductPhotosAsync(draft, result, session.Pharmacy.StoreId, ct);

        // Only cards that became draft rows are marked. Other cards on the same shelves keep their
        // status.
        foreach (var source in draft.Sources)
        {
            source.Status = DetectionStatus.Uploaded;
        }

        // A shelf that contributed cards to the upload is decided both locally and server-side;
        // mark it Uploaded so it leaves the reconcile set and stops appearing in the pending list.
        var uploadedShelfIds = draft.Sources.Select(s => s.ShelfId).ToHashSet();
        // Shelves that contributed no rows keep their current status.
        foreach (var shelf in shelves)
        {
            if (uploadedShelfIds.Contains(shelf.Id))
            {
                shelf.Status = ShelfStatus.Uploaded;
            }
        }

        var summary = new System.Text.StringBuilder();
        summary.Append($"Загрузка завершена: позиций {draft.Request.Rows.Count}, ");
        summary.Append($"создано товаров {result.ProductsCreated}, обновлено {result.ProductsUpdated}, партий {result.LotsCreated}.");
        if (photos > 0)
        {
            summary.Append($" Загружено фото: {photos}.");
        }
        if (photoFailures.Count > 0)
        {
            summary.Append($" Фото не загружены ({photoFailures.Count}): {string.Join("; ", photoFailures)}.");
        }
        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            summary.Append(' ').Append(result.Message);
        }
        return (summary.ToString(), null);
    }

    /// <summary>
    /// Rows the operator confirmed as new catalogue products are created by spends-and-debts as
    /// <i>suggestions</i> ("not yet shelved"). A new product gets a photo on confirm, so we push
    /// the AI's cropped product photo onto each such product once it exists. Best-effort: the
    /// stock itself is already committed, so an individual photo failure is reported but does not
    /// fail the upload. Rows that match an existing product are skipped.
    /// </summary>
    private async Task<(int uploaded, List<string> failures)> UploadNewProductPhotosAsync(
        IntakeDraftBuilder.Draft draft, StockIntakeResultDto result, Guid storeId, CancellationToken ct)
    {
        var uploaded = 0;
        var failures = new List<string>();

        var ids = result.ProductIds;
        if (ids is null)
        {
            // An older server without the ids list: nothing to attach photos to.
            return (uploaded, failures);
        }

        var rows = draft.Request.Rows;
        // ProductIds is matched to Rows by index, so a length mismatch makes every pairing
        // untrustworthy. All photos are skipped, while the stock stays uploaded.
        if (ids.Count != rows.Count)
        {
            failures.Add("Сервер вернул несоответствие позиций — фото пропущены (остатки загружены корректно).");
            return (uploaded, failures);
        }

        // ProductIds[i] corresponds to Rows[i] by server contract. A new product is tracked on a
        // row that carries no ProductId; its confirmed card supplies the photo.
        for (var i = 0; i < rows.Count && i < ids.Count; i++)
        {
            var row = rows[i];
            // Rows with a ProductId already matched an existing product. An empty id leaves no
            // product to attach a photo to.
            if (row.ProductId is not null || ids[i] == Guid.Empty)
            {
                continue;
            }

            var source = FindNewProductCard(draft.Sources, row);
            if (source is null || string.IsNullOrWhiteSpace(source.CropImagePath))
            {
                continue;
            }

            try
            {
                var bytes = await File.ReadAllBytesAsync(source.CropImagePath, ct);
                var photoError = await api.UploadProductImageAsync(ids[i], storeId, bytes, ct);
                if (photoError is null)
                {
                    uploaded++;
                }
                else
                {
                    failures.Add($"{row.Name}: {photoError}");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                failures.Add($"{row.Name}: {ex.Message}");
            }
        }

        return (uploaded, failures);
    }

    /// <summary>
    /// Finds the first card whose new-product name and barcode equal the row's, case-insensitively.
    /// The card's values are trimmed and a blank barcode counts as null, so it matches a row with
    /// no barcode. Two cards with the same name and barcode both resolve to the first.
    /// </summary>
    private static DetectedItem? FindNewProductCard(IReadOnlyList<DetectedItem> sources, StockIntakeRowDto row)
    {
        foreach (var source in sources)
        {
            var product = source.NewProduct;
            if (product is null)
            {
                continue;
            }

            var barcode = string.IsNullOrWhiteSpace(product.Barcode) ? null : product.Barcode.Trim();
            if (string.Equals(product.Name.Trim(), row.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(barcode, row.Barcode, StringComparison.OrdinalIgnoreCase))
            {
                return source;
            }
        }

        return null;
    }
}
