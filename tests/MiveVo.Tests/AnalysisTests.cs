/*
 * Runs the analyzer and the shelf pipeline through the same container that App.ConfigureServices
 * builds, using a fresh folder per test, drawn shelf photos and a three-product catalog. The tests
 * cover analysis with a small YOLO model, the whole-photo fallback when no model path is set, the
 * queued pipeline including its refusal of a provisional catalog, and the raw boxes the detector
 * returns.
 */
using Microsoft.Extensions.DependencyInjection;
using MiveVo.Core.Ai;
using MiveVo.Core.Domain;
using MiveVo.Core.Ports;
using MiveVo.Desktop;
using MiveVo.Infrastructure;
using MiveVo.Infrastructure.Ai;

namespace MiveVo.Tests;

public sealed class AnalysisTests
{
    private static readonly string TinyYolo = Path.Combine(AppContext.BaseDirectory, "Data", "tiny-yolo.onnx");
    private static readonly CatalogProduct Paracetamol = new(Guid.NewGuid(), "Парацетамол 500 мг", "4601234567893", null, null, 45, 0, null);
    private static readonly CatalogProduct Ibuprofen = new(Guid.NewGuid(), "Ибупрофен 200 мг", "4602345678904", null, null, 120, 0, null);
    /// <summary>
    /// Later checks compare products by reference, so they depend on the matcher returning these
    /// same catalog instances.
    /// </summary>
    private static readonly CatalogIndex Catalog = new([Paracetamol, Ibuprofen, new(Guid.NewGuid(), "Смекта", "3259010123453", null, null, 420, 0, null)]);

    /// <summary>
    /// Passing a null yolo path is how these tests make the analyzer use the whole-photo fallback
    /// detector.
    /// </summary>
    private static ServiceProvider Compose(string appData, string? yolo) =>
        App.ConfigureServices(new MiveVoOptions { YoloModelPath = yolo, TessDataPath = ShelfPhotos.TessData }, appData).BuildServiceProvider();

    /// <summary>
    /// The photo is added to the shelf's Photos list before any analysis runs.
    /// </summary>
    private static (ShelfCapture, ShelfPhoto) Shelf(string photoPath)
    {
        var shelf = new ShelfCapture { Id = Guid.NewGuid(), Name = "Полка 1" };
        var photo = new ShelfPhoto(Guid.NewGuid(), photoPath, DateTimeOffset.UtcNow);
        shelf.Photos.Add(photo);
        return (shelf, photo);
    }

    [Fact]
    public async Task A_shelf_photo_becomes_one_matched_card_per_product()
    {
        var folder = StandInServer.NewFolder();
        var (shelf, photo) = Shelf(ShelfPhotos.Draw(folder, ("Парацетамол 500 мг", "4601234567893"), ("Ибупрофен 200 мг", "4602345678904")));
        var analyzer = Compose(folder, TinyYolo).GetRequiredService<IImageAnalyzer>();

        var items = await analyzer.AnalyzeAsync(shelf, photo, Catalog, null, CancellationToken.None);

        // Two drawn products give two items, in drawing order, each matched by its barcode.
        Assert.Equal(2, items.Count);
        Assert.Equal([Paracetamol, Ibuprofen], items.Select(i => i.BestCandidate!.Product));
        Assert.Equal(["4601234567893", "4602345678904"], items.Select(i => i.Barcode!.Value));
        // A confidence of 0.99 is at least 0.95, the lowest AutoConfirmed value in the tier test,
        // so both items are auto-confirmed.
        Assert.All(items, i => Assert.Equal((0.99, DetectionStatus.AutoConfirmed), (i.Confidence, i.Status)));
        // Each item's crop is written as its own file under the folder's crops directory and is
        // never the source photo itself.
        Assert.All(items, i => Assert.True(File.Exists(i.CropImagePath) && i.CropImagePath != photo.FilePath));
        Assert.Contains(items[0].Ocr, b => b.Text.Contains("Парацетамол"));
    }

    [Fact]
    public async Task A_photo_without_barcode_is_matched_by_its_printed_name()
    {
        var folder = StandInServer.NewFolder();
        var (shelf, photo) = Shelf(ShelfPhotos.Draw(folder, ("Ибупрофен 200 мг", null)));
        var analyzer = Compose(folder, yolo: null).GetRequiredService<IImageAnalyzer>();

        var item = Assert.Single(await analyzer.AnalyzeAsync(shelf, photo, Catalog, null, CancellationToken.None));

        Assert.Null(item.Barcode);
        Assert.Same(Ibuprofen, item.BestCandidate!.Product);
        // A full-photo box shows that the fallback detector produced the item.
        Assert.Equal(CropBox.Full, item.Box);
        Assert.NotEqual(DetectionStatus.Unknown, item.Status);
    }

    [Fact]
    public async Task The_pipeline_analyses_queued_photos_and_refuses_a_provisional_catalog()
    {
        var folder = StandInServer.NewFolder();
        var services = Compose(folder, yolo: null);
        var session = services.GetRequiredService<ISessionState>();
        var pipeline = services.GetRequiredService<IShelfPipeline>();
        var analyzed = new TaskCompletionSource<IReadOnlyList<DetectedItem>>();
        var failed = new TaskCompletionSource<string>();
        // TrySetResult keeps only the first result, so a later event cannot make the test throw.
        pipeline.PhotoAnalyzed += (_, _, items) => analyzed.TrySetResult(items);
        pipeline.PhotoFailed += (_, _, error) => failed.TrySetResult(error);
        var pharmacy = new AiSession("t", DateTimeOffset.UtcNow.AddHours(1), new PharmacyInfo(Guid.NewGuid(), "Аптека", null, null), "pc");

        session.Start(pharmacy, Catalog);
        var (shelf, photo) = Shelf(ShelfPhotos.Draw(folder, ("Смекта", "3259010123453")));
        pipeline.Enqueue(shelf, photo);
        // The one-minute limit makes a stalled pipeline fail the test instead of blocking it.
        var items = await analyzed.Task.WaitAsync(TimeSpan.FromMinutes(1));

        Assert.Equal("Смекта", Assert.Single(items).BestCandidate!.Product.Name);
        Assert.Equal((ShelfStatus.ReadyForReview, 1), (shelf.Status, shelf.Detections.Count));

        // Restarting the session with an empty provisional catalog replaces the previous one. The
        // second shelf reuses the same photo file, so only the catalog differs between the two
        // runs.
        session.Start(pharmacy, new CatalogIndex([]) { IsProvisional = true });
        var (other, otherPhoto) = Shelf(photo.FilePath);
        pipeline.Enqueue(other, otherPhoto);

        Assert.Contains("Каталог аптеки ещё не загружен", await failed.Task.WaitAsync(TimeSpan.FromMinutes(1)));
        // The failed photo adds no detections to its shelf.
        Assert.Empty(other.Detections);
    }

    [Fact]
    public async Task The_yolo_detector_returns_kept_boxes_normalised_to_the_photo()
    {
        var folder = StandInServer.NewFolder();
        var detector = new OnnxYoloObjectDetector(new MiveVoOptions { YoloModelPath = TinyYolo });

        var boxes = await detector.DetectAsync(ShelfPhotos.Draw(folder), CancellationToken.None);

        // The overlap, the box in the padding and the weak ones are gone.
        Assert.Equal(2, boxes.Count);
        // AssertBox compares each coordinate rounded to three decimals.
        AssertBox(new CropBox(0.03125, 0.0625, 0.4375, 0.875), boxes[0]);
        AssertBox(new CropBox(0.53125, 0.0625, 0.4375, 0.875), boxes[1]);
    }

    private static void AssertBox(CropBox expected, CropBox actual)
    {
        Assert.Equal(expected.X, actual.X, 3);
        Assert.Equal(expected.Y, actual.Y, 3);
        Assert.Equal(expected.Width, actual.Width, 3);
        Assert.Equal(expected.Height, actual.Height, 3);
    }
}
