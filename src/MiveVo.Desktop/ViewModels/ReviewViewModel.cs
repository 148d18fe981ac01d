/*
 * Runs a card-by-card review of one shelf's detections. Load stores the shelf and builds a
 * ReviewSession from its capture, and each user action forwards to that session and then calls
 * RefreshCard, which copies the session's current item into the bound properties. The loadingCard
 * flag is raised while RefreshCard fills Quantity and Expiry, so the change handlers do not push
 * those values back into the session. The search overlay and the new-product overlay are opened
 * one at a time. When no card remains, a shelf that is ReadyForReview is marked Reviewed.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiveVo.Core.Domain;
using MiveVo.Core.Ports;
using MiveVo.Core.Services;

namespace MiveVo.Desktop.ViewModels;

/// <summary>Проверка результатов по полкам: карточки по одной, с явными действиями.</summary>
public sealed partial class ReviewViewModel : ObservableObject
{
    /// <summary>
    /// Used only to reach the catalog when the search query changes.
    /// </summary>
    private readonly ISessionState sessionState;
    /// <summary>
    /// Called by the NextShelf command; navigation itself happens elsewhere.
    /// </summary>
    private readonly Action goToNextShelf;
    private readonly Action goToUpload;
    /// <summary>
    /// Null before a shelf is loaded or while it is still being captured or analyzed; the commands
    /// call it through ?. and so do nothing then.
    /// </summary>
    private ReviewSession? session;

    /// <summary>Пока заполняется поле количества/срока (из сессии) — не сообщать об изменении обратно в сессию.</summary>
    private bool loadingCard;

    [ObservableProperty] public partial bool HasShelf { get; set; }
    [ObservableProperty] public partial string ShelfName { get; set; } = string.Empty;

    /// <summary>
    /// Passed to the ReviewSession constructor; changing it rebuilds the session for the current
    /// shelf through OnReviewAllChanged.
    /// </summary>
    [ObservableProperty]
    public partial bool ReviewAll { get; set; }

    [ObservableProperty] public partial string ProgressText { get; set; } = string.Empty;

    /// <summary>Подсказка, почему карточек нет (полка ещё обрабатывается и т.п.), или пустая строка.</summary>
    [ObservableProperty] public partial string StatusHint { get; set; } = string.Empty;

    [ObservableProperty] public partial bool HasCard { get; set; }

    /// <summary>Все карточки полки обработаны — вместо них предложение к следующей полке.</summary>
    [ObservableProperty] public partial bool IsComplete { get; set; }

    [ObservableProperty] public partial Bitmap? CropBitmap { get; set; }
    [ObservableProperty] public partial string ProductName { get; set; } = string.Empty;
    [ObservableProperty] public partial string ReasonText { get; set; } = string.Empty;
    [ObservableProperty] public partial string BadgeText { get; set; } = string.Empty;
    [ObservableProperty] public partial Avalonia.Media.IBrush BadgeBrush { get; set; } = Avalonia.Media.Brushes.Gray;
    [ObservableProperty] public partial IReadOnlyList<MatchCandidate> Candidates { get; set; } = Array.Empty<MatchCandidate>();
    [ObservableProperty] public partial bool HasAlternatives { get; set; }
    [ObservableProperty] public partial string OcrText { get; set; } = string.Empty;
    [ObservableProperty] public partial bool HasOcr { get; set; }
    /// <summary>
    /// Edits the user makes here reach the session through OnQuantityChanged, but only when the
    /// value is positive and no card is being loaded.
    /// </summary>
    [ObservableProperty] public partial decimal? Quantity { get; set; }
    [ObservableProperty] public partial DateTimeOffset? Expiry { get; set; }

    // Оверлей «Выбрать вместо…».
    [ObservableProperty] public partial bool IsSearchOpen { get; set; }
    [ObservableProperty] public partial string SearchQuery { get; set; } = string.Empty;
    /// <summary>
    /// Cleared and refilled on every SearchQuery change, with at most 30 catalog matches.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<CatalogProduct> SearchResults { get; } = new();

    // Оверлей «Этого товара нет в каталоге».
    [ObservableProperty] public partial bool IsNewProductOpen { get; set; }
    [ObservableProperty] public partial string NewName { get; set; } = string.Empty;
    [ObservableProperty] public partial string NewBarcode { get; set; } = string.Empty;
    [ObservableProperty] public partial decimal? NewSalePrice { get; set; }
    [ObservableProperty] public partial decimal? NewCostPrice { get; set; }
    [ObservableProperty] public partial DateTimeOffset? NewExpiry { get; set; }
    [ObservableProperty] public partial decimal? NewQuantity { get; set; }
    [ObservableProperty] public partial string? NewProductError { get; set; }

    public ReviewViewModel(ISessionState sessionState, Action goToNextShelf, Action goToUpload)
    {
        this.sessionState = sessionState;
        this.goToNextShelf = goToNextShelf;
        this.goToUpload = goToUpload;
    }

    /// <summary>Полка, по которой ведётся проверка; null, если проверять нечего.</summary>
    public ShelfItemViewModel? CurrentShelf { get; private set; }

    /// <summary>Открывает полку для проверки и строит по ней сессию.</summary>
    public void Load(ShelfItemViewModel shelf)
    {
        CurrentShelf = shelf;
        HasShelf = true;
        ShelfName = shelf.Name;
        RebuildSession();
    }

    /// <summary>
    /// Replaces the session and closes any open overlay. RefreshCard then clears or fills the card
    /// to match.
    /// </summary>
    private void RebuildSession()
    {
        if (CurrentShelf is null) return;
        // Cards are not built from detections that are still arriving. RefreshCard sees a null
        // session, sets HasCard and IsComplete to false, and the hint is shown instead.
        if (CurrentShelf.Capture.Status is ShelfStatus.Capturing or ShelfStatus.Analyzing)
        {
            session = null;
            StatusHint = "Полка ещё анализируется — карточки появятся, когда анализ закончится.";
            CloseOverlays();
            RefreshCard();
            return;
        }

        StatusHint = string.Empty;
        // A fresh session is built on every call, so the detections are re-read on each load and
        // on each ReviewAll toggle.
        session = new ReviewSession(CurrentShelf.Capture.Detections, ReviewAll);
        CloseOverlays();
        RefreshCard();
    }

    [RelayCommand]
    private void Confirm()
    {
        // The card actions share one pattern: change the session, then re-render from
        // session.Current.
        session?.Confirm();
        RefreshCard();
    }

    [RelayCommand]
    private void Ignore()
    {
        session?.Ignore();
        RefreshCard();
    }

    [RelayCommand]
    private void Skip()
    {
        session?.SkipForLater();
        RefreshCard();
    }

    [RelayCommand]
    private void PickCandidate(MatchCandidate? candidate)
    {
        // A null command parameter is ignored.
        if (candidate is null) return;
        session?.ReplaceProduct(candidate.Product);
        RefreshCard();
    }

    [RelayCommand]
    private void OpenSearch()
    {
        // Search needs a visible card to replace, and it hides the new-product form so that only
        // one overlay is open.
        if (!HasCard) return;
        IsNewProductOpen = false;
        SearchQuery = string.Empty;
        SearchResults.Clear();
        IsSearchOpen = true;
    }

    [RelayCommand]
    private void CloseOverlays()
    {
        IsSearchOpen = false;
        IsNewProductOpen = false;
    }

    [RelayCommand]
    private void PickSearchResult(CatalogProduct? product)
    {
        if (product is null) return;
        session?.ReplaceProduct(product);
        CloseOverlays();
        RefreshCard();
    }

    /// <summary>Enter в поиске — взять первый товар из списка.</summary>
    public void PickFirstSearchResult()
    {
        // Does nothing while the list is empty, for example when the query is blank.
        if (SearchResults.Count > 0) PickSearchResult(SearchResults[0]);
    }

    [RelayCommand]
    private void OpenNewProduct()
    {
        // Needs both a visible card and a current session item, because the form is prefilled from
        // that item.
        if (!HasCard || session?.Current is not { } item) return;
        IsSearchOpen = false;
        // Prefills the name with the trimmed OCR line that has the highest confidence. For lines
        // "Milk" at 0.6 and " 1L " at 0.9 it gives "1L". With no OCR lines it gives an empty name.
        NewName = item.Ocr.OrderByDescending(x => x.Confidence).FirstOrDefault()?.Text.Trim() ?? string.Empty;
        NewBarcode = item.Barcode?.Value ?? string.Empty;
        NewSalePrice = null;
        NewCostPrice = null;
        // The default expiration is used as local midnight of that date, so the date picker shows
        // the same day.
        NewExpiry = new DateTimeOffset(
            DateTime.SpecifyKind(IntakeDraftBuilder.DefaultExpiration.ToDateTime(TimeOnly.MinValue), DateTimeKind.Local));
        // A quantity already edited on the card wins over the detector's estimate.
        NewQuantity = Quantity ?? item.EstimatedQuantity;
        NewProductError = null;
        IsNewProductOpen = true;
    }

    [RelayCommand]
    private void SubmitNewProduct()
    {
        // The checks run in order. The first failure writes NewProductError and returns, and the
        // overlay stays open for a correction.
        if (session is null) return;
        var name = NewName.Trim();
        if (name.Length == 0) { NewProductError = "Укажите название товара"; return; }
        // The pattern rejects null as well as zero or negative prices.
        if (NewSalePrice is not > 0) { NewProductError = "Укажите цену продажи"; return; }
        if (NewExpiry is not { } expiry) { NewProductError = "Укажите срок годности"; return; }

        // The barcode is dropped if it is blank, and the cost price is kept only if positive. The
        // expiry's time part is cut off.
        var draft = new NewProductDraft(
            Name: name,
            Barcode: string.IsNullOrWhiteSpace(NewBarcode) ? null : NewBarcode.Trim(),
            SalePrice: NewSalePrice.Value,
            CostPrice: NewCostPrice is > 0 ? NewCostPrice : null,
            Category: null,
            Expiration: DateOnly.FromDateTime(expiry.Date));
        // An empty quantity is passed as 0.
        session.AddNewProduct(draft, NewQuantity ?? 0);
        CloseOverlays();
        RefreshCard();
    }

    [RelayCommand]
    private void NextShelf() => goToNextShelf();

    [RelayCommand]
    private void GoUpload() => goToUpload();

    private void RefreshCard()
    {
        if (session is null || CurrentShelf is null)
        {
            HasCard = false;
            IsComplete = false;
            return;
        }

        // Example: TotalCount 12 and RemainingCount 5 give "Осталось 5 из 12". Zero detections
        // give the "nothing found" text instead.
        ProgressText = session.TotalCount == 0
            ? "На этой полке пока ничего не найдено"
            : $"Осталось {session.RemainingCount} из {session.TotalCount}";

        var item = session.Current;
        // A null Current with a live session means every card has been handled.
        if (item is null)
        {
            HasCard = false;
            IsComplete = true;
            ReplaceBitmap(null);
            // Полка без оставшихся карточек закрывается — иначе она навсегда зависает в «На проверке».
            if (CurrentShelf.Capture.Status == ShelfStatus.ReadyForReview)
            {
                CurrentShelf.Capture.Status = ShelfStatus.Reviewed;
                CurrentShelf.Refresh();
            }
            return;
        }

        // Raised before Quantity and Expiry are assigned below and cleared in finally, so an
        // exception cannot leave user edits suppressed.
        loadingCard = true;
        try
        {
            IsComplete = false;
            HasCard = true;
            // The previous crop is disposed when replaced. A missing or unreadable file gives a
            // card with no image.
            ReplaceBitmap(TryLoadBitmap(item.CropImagePath));
            var best = item.BestCandidate;
            // The name comes from the new product first, then the confirmed product, then the best
            // candidate, and finally a placeholder.
            ProductName = item.NewProduct?.Name ?? item.ConfirmedProduct?.Name ?? best?.Product.Name ?? "Неизвестный товар";
            ReasonText = best is null
                ? "Совпадений в каталоге не найдено — выберите вручную или создайте новый товар"
                : $"{best.Reason} • уверенность {item.Confidence:P0}";
            // With no candidate the badge is computed for confidence 0, whatever the item's own
            // confidence is.
            BadgeText = Converters.ConfidenceToBrushConverter.LabelForConfidence(best is null ? 0 : item.Confidence);
            BadgeBrush = Converters.ConfidenceToBrushConverter.ForConfidence(best is null ? 0 : item.Confidence);
            Candidates = item.Candidates;
            // The alternatives list is shown only when there is more than one candidate, since a
            // single candidate is already the best one.
            HasAlternatives = item.Candidates.Count > 1;
            OcrText = string.Join(Environment.NewLine, item.Ocr.Select(x => $"{x.Text}  ({x.Confidence:P0})"));
            HasOcr = item.Ocr.Count > 0;
            // A confirmed quantity of 0 or less counts as unset, and the estimate is shown.
            Quantity = item.ConfirmedQuantity > 0 ? item.ConfirmedQuantity : item.EstimatedQuantity;
            Expiry = item.ConfirmedExpiration is { } d ? new DateTimeOffset(DateTime.SpecifyKind(d.ToDateTime(TimeOnly.MinValue), DateTimeKind.Local)) : null;
        }
        finally
        {
            loadingCard = false;
        }
    }

    partial void OnQuantityChanged(decimal? value)
    {
        // Null, zero and negative entries are not stored, so clearing the field keeps the
        // session's last quantity.
        if (loadingCard || value is not > 0) return;
        session?.SetQuantity(value.Value);
    }

    partial void OnExpiryChanged(DateTimeOffset? value)
    {
        // A cleared date is not sent to the session.
        if (loadingCard || value is not { } date) return;
        session?.SetExpiration(DateOnly.FromDateTime(date.Date));
    }

    partial void OnReviewAllChanged(bool value)
    {
        // Before any shelf is loaded, the toggle only stores the flag.
        if (CurrentShelf is not null) RebuildSession();
    }

    partial void OnSearchQueryChanged(string value)
    {
        SearchResults.Clear();
        // With no catalog or a blank query, the results stay empty after the Clear above.
        if (sessionState.Catalog is not { } catalog || string.IsNullOrWhiteSpace(value)) return;
        foreach (var product in catalog.Search(value, 30))
            SearchResults.Add(product);
    }

    private void ReplaceBitmap(Bitmap? next)
    {
        // When the same bitmap instance is assigned again, it must not be disposed while it is
        // still displayed.
        var previous = CropBitmap;
        CropBitmap = next;
        if (previous is not null && !ReferenceEquals(previous, next))
            previous.Dispose(); // иначе decoded-bitmap каждой проверенной карточки лежит в памяти до конца сессии
    }

    /// <summary>Полка закрыта (переход на следующую/обратно) — освободить decoded crop текущей карточки.</summary>
    public void DisposeCard() => ReplaceBitmap(null);

    private static Bitmap? TryLoadBitmap(string path)
    {
        // Any exception, such as a file deleted after the check or an invalid image, gives null.
        try { return File.Exists(path) ? new Bitmap(path) : null; }
        catch { return null; } // изображение битое/пропало — просто без картинки, карточку это не ломает
    }
}
