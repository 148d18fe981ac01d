/*
 * Keeps the list of shelves being photographed and mirrors each shelf's capture state for the UI.
 * New shelves get sequential names, and picked photo files are added to a shelf, which is set to
 * Analyzing, and are queued on the pipeline. Pipeline success and failure events are posted to the
 * UI thread. There, the matching item is found by reference and refreshed, which promotes the
 * shelf once every photo has been analyzed. Dispose unsubscribes from those events.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiveVo.Core.Domain;
using MiveVo.Core.Ports;

namespace MiveVo.Desktop.ViewModels;

public sealed partial class ShelfItemViewModel : ObservableObject
{
    public ShelfItemViewModel(ShelfCapture capture)
    {
        Capture = capture;
    }

    public ShelfCapture Capture { get; }

    public string Name
    {
        get => Capture.Name;
        set
        {
            // An ordinal comparison means that only a real change writes through to the capture
            // and raises a change notification.
            if (!string.Equals(Capture.Name, value, StringComparison.Ordinal))
            {
                Capture.Name = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// These values are computed and raise no events themselves; Refresh raises them after the
    /// capture changes.
    /// </summary>
    public ShelfStatus Status => Capture.Status;
    public string PhotoCountText => $"Фото: {Capture.Photos.Count}";
    public string DetectionsText => $"Найдено: {Capture.Detections.Count}";
    public bool CanReview => Capture.Status is ShelfStatus.ReadyForReview or ShelfStatus.Reviewed;

    [ObservableProperty] private string? lastError;

    public bool HasError => !string.IsNullOrEmpty(LastError);

    partial void OnLastErrorChanged(string? value)
    {
        OnPropertyChanged(nameof(HasError));
    }

    public void Refresh()
    {
        // Only Capturing or Analyzing is promoted, so a Reviewed shelf is never moved back. An empty
        // shelf is never promoted. Example: 3 photos with AnalyzedPhotoCount 3 becomes ReadyForReview,
        // and with 2 it stays Analyzing.
        if (Capture.Status is ShelfStatus.Capturing or ShelfStatus.Analyzing &&
            Capture.Photos.Count > 0 &&
            Capture.AnalyzedPhotoCount >= Capture.Photos.Count)
        {
            Capture.Status = ShelfStatus.ReadyForReview;
        }

        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(PhotoCountText));
        OnPropertyChanged(nameof(DetectionsText));
        OnPropertyChanged(nameof(CanReview));
    }
}

public sealed partial class ShelvesViewModel : ObservableObject, IDisposable
{
    private readonly IShelfPipeline pipeline;
    private readonly Action<ShelfItemViewModel> openReview;
    /// <summary>
    /// Only AddShelf uses this counter, and it only increases, so the first shelf is number 1 and
    /// the next ones follow from there.
    /// </summary>
    private int shelfCounter;

    public ShelvesViewModel(IShelfPipeline pipeline, Action<ShelfItemViewModel> openReview)
    {
        this.pipeline = pipeline;
        this.openReview = openReview;
        pipeline.PhotoAnalyzed += OnPhotoAnalyzed;
        pipeline.PhotoFailed += OnPhotoFailed;
    }

    public ObservableCollection<ShelfItemViewModel> Items { get; } = new();

    public void Dispose()
    {
        pipeline.PhotoAnalyzed -= OnPhotoAnalyzed;
        pipeline.PhotoFailed -= OnPhotoFailed;
    }

    public bool HasShelves => Items.Count > 0;

    [RelayCommand]
    private void AddShelf()
    {
        var capture = new ShelfCapture
        {
            Id = Guid.NewGuid(),
            Name = $"Полка {++shelfCounter}",
        };
        Items.Add(new ShelfItemViewModel(capture));
        // Adding to Items does not notify HasShelves, so it is raised here.
        OnPropertyChanged(nameof(HasShelves));
    }

    private static readonly FilePickerFileType PhotoFileType = new("Фотографии полок")
    {
        Patterns = ["*.jpg", "*.jpeg", "*.png"],
    };

    [RelayCommand]
    private async Task AddPhotosAsync(ShelfItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // The provider comes from the main window of a classic desktop lifetime; without one, the
        // command just returns.
        var provider = (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow?.StorageProvider;
        if (provider is null)
        {
            return;
        }

        var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = $"Фотографии полки «{item.Name}»",
            AllowMultiple = true,
            FileTypeFilter = new[] { PhotoFileType },
        });

        foreach (var file in picked)
        {
            // Picked entries without a local file path are skipped.
            var path = file.TryGetLocalPath();
            if (string.IsNullOrEmpty(path))
            {
                continue;
            }

            var photo = new ShelfPhoto(Guid.NewGuid(), path, DateTimeOffset.UtcNow);
            item.Capture.Photos.Add(photo);
            // Any new photo puts a shelf back into Analyzing, including one that was ReadyForReview or
            // Reviewed.
            item.Capture.Status = ShelfStatus.Analyzing;
            // The photo is already in Photos before it is enqueued, so the count that Refresh
            // compares against includes it.
            pipeline.Enqueue(item.Capture, photo);
        }

        // The old error is cleared even if no file was added.
        item.LastError = null;
        item.Refresh();
    }

    [RelayCommand]
    private void Review(ShelfItemViewModel? item)
    {
        // This guard is here because the command can be invoked with an item that is still
        // capturing or analyzing.
        if (item is not null && item.CanReview)
        {
            openReview(item);
        }
    }

    private void OnPhotoAnalyzed(ShelfCapture shelf, ShelfPhoto photo, IReadOnlyList<DetectedItem> items)
    {
        // Pipeline events are posted to the UI thread, and an event for a capture that is not in
        // Items is ignored.
        Dispatcher.UIThread.Post(() => FindItem(shelf)?.Refresh());
    }

    private void OnPhotoFailed(ShelfCapture shelf, ShelfPhoto photo, string error)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var item = FindItem(shelf);
            if (item is null)
            {
                return;
            }

            // Only the latest failure is kept, shown with the photo's file name.
            item.LastError = $"Фото {Path.GetFileName(photo.FilePath)}: {error}";
            item.Refresh();
        });
    }

    private ShelfItemViewModel? FindItem(ShelfCapture shelf)
    {
        // Matching is by reference, so a different capture object with the same Id is not found.
        return Items.FirstOrDefault(x => ReferenceEquals(x.Capture, shelf));
    }
}
