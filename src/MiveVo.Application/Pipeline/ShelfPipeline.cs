/*
 * Queues shelf photos for image analysis and processes them one at a time on a single background
 * task, which starts on the first Enqueue. Each photo is analyzed against the session catalog. Its
 * detections are added to the shelf and the shelf's processed-photo count goes up. When that count
 * reaches the shelf's photo count, the shelf becomes ready for review. Results are reported
 * through PhotoAnalyzed or PhotoFailed, both raised on the worker thread.
 */
using System.Threading.Channels;
using MiveVo.Core.Ai;
using MiveVo.Core.Domain;
using MiveVo.Core.Ports;

namespace MiveVo.Application.Pipeline;

/// <summary>
/// Дорабатывает кадры в фоновом потоке. Исключения ТОЛЬКО через событие
/// PhotoFailed.
/// </summary>
public sealed class ShelfPipeline : IShelfPipeline
{
    private readonly IImageAnalyzer _analyzer;
    private readonly ISessionState _sessionState;

    /// <summary>
    /// The channel is declared SingleReader, so exactly one worker task may read it, and
    /// EnsureWorker enforces that.
    /// </summary>
    private readonly Channel<(ShelfCapture Shelf, ShelfPhoto Photo)> _queue =
        Channel.CreateUnbounded<(ShelfCapture Shelf, ShelfPhoto Photo)>(
            new UnboundedChannelOptions { SingleReader = true });
    private Task? _worker;
    private readonly object _workerGate = new();
    /// <summary>
    /// This is the number of photos enqueued but not yet fully handled. It is changed only through
    /// Interlocked and read through Volatile.
    /// </summary>
    private int _queueDepth;

    public ShelfPipeline(IImageAnalyzer analyzer, ISessionState sessionState)
    {
        _analyzer = analyzer;
        _sessionState = sessionState;
    }

    public event Action<ShelfCapture, ShelfPhoto, IReadOnlyList<DetectedItem>>? PhotoAnalyzed;
    public event Action<ShelfCapture, ShelfPhoto, string>? PhotoFailed;

    public int QueueDepth => Volatile.Read(ref _queueDepth);

    public void Enqueue(ShelfCapture shelf, ShelfPhoto photo)
    {
        EnsureWorker();
        shelf.Status = ShelfStatus.Analyzing;
        // The count goes up before the write, so the worker's decrement can never briefly push
        // QueueDepth below zero.
        Interlocked.Increment(ref _queueDepth);
        // An unbounded channel rejects a write only once its writer is completed, so this undo
        // keeps QueueDepth balanced.
        if (!_queue.Writer.TryWrite((shelf, photo)))
        {
            Interlocked.Decrement(ref _queueDepth);
        }
    }

    private void EnsureWorker()
    {
        if (_worker is not null)
        {
            return;
        }

        // The unlocked check above is the fast path. The lock makes sure concurrent first calls
        // start only one worker.
        lock (_workerGate)
        {
            _worker ??= Task.Run(RunAsync);
        }
    }

    private async Task RunAsync()
    {
        await foreach (var (shelf, photo) in _queue.Reader.ReadAllAsync())
        {
            IReadOnlyList<DetectedItem>? items = null;
            string? failure = null;

            try
            {
                var catalog = _sessionState.Catalog;
                // A missing or provisional catalog is treated as a failure, so the photo still
                // counts as processed.
                if (catalog is null || catalog.IsProvisional)
                {
                    failure = "Каталог аптеки ещё не загружен — фото не проанализировано. Добавьте фото ещё раз.";
                }
                else
                {
                    shelf.Status = ShelfStatus.Analyzing;
                    items = await _analyzer.AnalyzeAsync(
                        shelf, photo, catalog, progress: null, CancellationToken.None);
                    shelf.Detections.AddRange(items);
                    shelf.AnalyzedPhotoCount++;
                    // For example, with 3 photos, a successful third photo raises the count to 3,
                    // and 3 >= 3 marks the shelf ReadyForReview.
                    if (shelf.AnalyzedPhotoCount >= shelf.Photos.Count)
                    {
                        shelf.Status = ShelfStatus.ReadyForReview;
                    }
                }
            }
            catch (Exception ex)
            {
                failure = "Не удалось проанализировать фото: " + ex.Message;
            }

            if (failure is not null)
            {
                // A failed photo still counts as processed. Without this, a shelf with any failure
                // would never reach ReadyForReview. For example, with 3 photos and one failing, the
                // count still reaches 3.
                shelf.AnalyzedPhotoCount++;
                if (shelf.AnalyzedPhotoCount >= shelf.Photos.Count &&
                    shelf.Status == ShelfStatus.Analyzing)
                {
                    shelf.Status = ShelfStatus.ReadyForReview;
                }
            }

            try
            {
                if (failure is not null)
                {
                    PhotoFailed?.Invoke(shelf, photo, failure);
                }
                else if (items is not null)
                {
                    PhotoAnalyzed?.Invoke(shelf, photo, items);
                }
            }
            catch
            {
                // подписчик события — не повод ронять обработку очереди
            }
            finally
            {
                // This runs once for each dequeued photo, even if an event handler throws.
                Interlocked.Decrement(ref _queueDepth);
            }
        }
    }
}
