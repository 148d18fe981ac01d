/*
 * Builds a preview of the stock intake from reviewed shelves and runs the upload. Rebuild collects
 * the Reviewed shelves and passes their detections, the store id and the current intakeId to
 * IntakeDraftBuilder. It then fills Rows and the summary, and changing ToSalesFloor reruns it.
 * UploadCommand sends the same shelf snapshot and intakeId to UploadWorkflow. After a success it
 * issues a new id, refreshes the shelf items and rebuilds. The command is enabled only while not
 * busy and rows exist.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiveVo.Application.Workflows;
using MiveVo.Core.Domain;
using MiveVo.Core.Ports;
using MiveVo.Core.Services;

namespace MiveVo.Desktop.ViewModels;

public sealed partial class UploadViewModel : ObservableObject
{
    private readonly ISessionState sessionState;
    private readonly UploadWorkflow uploadWorkflow;
    private readonly ShelvesViewModel shelves;
    /// <summary>
    /// Kept across Rebuild calls so the preview and the upload share one id. It is replaced only
    /// after a successful upload, so a failed attempt is retried under the same id.
    /// </summary>
    private Guid intakeId = Guid.NewGuid();
    /// <summary>
    /// Snapshot taken by Rebuild. UploadAsync sends this list rather than re-reading the shelves,
    /// so Rebuild must run before uploading.
    /// </summary>
    private IReadOnlyList<ShelfCapture> pendingShelves = Array.Empty<ShelfCapture>();

    public ObservableCollection<UploadRowViewModel> Rows { get; } = new();
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UploadCommand))]
    private bool isBusy;
    [ObservableProperty] private bool toSalesFloor = true;
    [ObservableProperty] private bool hasRows;
    [ObservableProperty] private string summaryText = string.Empty;
    [ObservableProperty] private string? report;
    [ObservableProperty] private string? error;

    public UploadViewModel(
        ISessionState sessionState, UploadWorkflow uploadWorkflow, ShelvesViewModel shelves)
    {
        this.sessionState = sessionState;
        this.uploadWorkflow = uploadWorkflow;
        this.shelves = shelves;
    }

    public void Rebuild()
    {
        Rows.Clear();
        Error = null;
        // Without a current store id, the preview is cleared and the command re-evaluated.
        if (sessionState.Current?.Pharmacy.StoreId is not { } storeId)
        {
            HasRows = false;
            SummaryText = string.Empty;
            UploadCommand.NotifyCanExecuteChanged();
            return;
        }

        // Only reviewed shelves are pending; an uploaded shelf's stock has already been sent.
        pendingShelves = shelves.Items
            .Where(x => x.Capture.Status is ShelfStatus.Reviewed)
            .Select(x => x.Capture)
            .ToList();
        var draft = IntakeDraftBuilder.Build(
            storeId, pendingShelves.SelectMany(x => x.Detections), ToSalesFloor, intakeId);
        int newCount = 0, existingCount = 0;
        decimal total = 0;
        foreach (var row in draft.Request.Rows)
        {
            // A row without a ProductId counts as a new product. For example, quantities 2 and 1.5
            // give a total of 3.5.
            bool isNew = row.ProductId is null;
            if (isNew) newCount++; else existingCount++;
            total += row.Quantity;
            Rows.Add(new UploadRowViewModel(
                row.Name, row.Barcode ?? "—", row.Quantity.ToString("0.###"),
                row.SalePrice.ToString("0.##"), isNew ? "новый" : "существующий", isNew));
        }

        HasRows = Rows.Count > 0;
        SummaryText = HasRows
            ? $"Позиций: {Rows.Count} • Новых: {newCount} • Существующих: {existingCount} • Количество: {total:0.###} • Полок: {pendingShelves.Count}"
            : "Нет проверенных полок — сначала подтвердите карточки в разделе «Проверка»";
        // HasRows does not notify UploadCommand on its own, so the CanUpload state is refreshed
        // here by hand.
        UploadCommand.NotifyCanExecuteChanged();
    }

    partial void OnToSalesFloorChanged(bool value) => Rebuild();

    private bool CanUpload => !IsBusy && HasRows;

    [RelayCommand(CanExecute = nameof(CanUpload))]
    private async Task UploadAsync(CancellationToken cancellationToken)
    {
        Error = null;
        Report = null;
        IsBusy = true;
        try
        {
            var (text, error) = await uploadWorkflow.UploadAsync(
                intakeId, pendingShelves, ToSalesFloor, cancellationToken);
            // The workflow reports failures as a returned message. In that case the intakeId and
            // the preview stay unchanged.
            if (error is not null)
            {
                Error = error;
                return;
            }
            Report = text;
            intakeId = Guid.NewGuid();
            // Refreshing the items lets uploaded shelves leave the Reviewed state before the
            // rebuild.
            foreach (var item in shelves.Items)
                item.Refresh();
            Rebuild();
        }
        catch (Exception ex)
        {
            Error = $"Не удалось загрузить: {ex.Message}";
        }
        finally
        {
            // Runs on success, error and exception alike, so the command is re-enabled in every
            // case.
            IsBusy = false;
        }
    }
}
