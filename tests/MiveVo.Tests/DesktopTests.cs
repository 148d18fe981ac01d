/*
 * Drives the desktop view models on Avalonia's headless platform against a server started
 * in-process for each test. Each test builds the program's own composition over a fresh temp
 * folder, creates MainViewModel from it and works pairing, shelves, review and upload through
 * their commands and properties. Page switches and pipeline results arrive on the UI dispatcher,
 * so waits go through Until, which pumps the dispatcher while polling.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using MiveVo.Core.Domain;
using MiveVo.Core.Ports;
using MiveVo.Desktop.ViewModels;

namespace MiveVo.Tests;

public sealed class DesktopTests
{
    /// <summary>
    /// Checks the condition first and returns at once if it holds; otherwise runs queued UI-thread
    /// jobs and sleeps 50 ms per round, failing after 1,200 rounds (about 60 seconds).
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 60_000, "timed out");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Takes a fresh MainViewModel through pairing with a newly issued code, and returns the
    /// provider too so tests reach the same singletons the view models use.
    /// </summary>
    private static async Task<(MainViewModel Main, ShellViewModel Shell, ServiceProvider Services)> ConnectAsync(StandInServer server)
    {
        var services = server.Compose(StandInServer.NewFolder());
        var main = ActivatorUtilities.CreateInstance<MainViewModel>(services);
        var pairing = Assert.IsType<PairingViewModel>(main.CurrentPage);
        pairing.Code = server.State.IssueCode();
        await pairing.ConnectCommand.ExecuteAsync(null);
        await Until(() => main.CurrentPage is ShellViewModel);
        return (main, (ShellViewModel)main.CurrentPage, services);
    }

    [AvaloniaFact]
    public async Task The_pairing_screen_normalises_the_code_and_opens_the_workbench()
    {
        await using var server = await StandInServer.StartAsync();
        var services = server.Compose(StandInServer.NewFolder());
        var main = ActivatorUtilities.CreateInstance<MainViewModel>(services);
        var pairing = Assert.IsType<PairingViewModel>(main.CurrentPage);

        pairing.Code = "ab12 cd34-xyz";
        // The Code setter rewrites input: letters become upper-case, the space and trailing "-xyz"
        // drop out, and a dash sits after four characters.
        Assert.Equal("AB12-CD34", pairing.Code);
        await pairing.ConnectCommand.ExecuteAsync(null);
        // AB12-CD34 was never issued, so connecting stays on the pairing page with the not-found
        // error.
        Assert.Contains("Код не найден", pairing.Error);

        // An issued code stripped of its dash and lower-cased still connects, because the setter
        // restores its form.
        pairing.Code = server.State.IssueCode().Replace("-", "").ToLowerInvariant();
        await pairing.ConnectCommand.ExecuteAsync(null);
        await Until(() => main.CurrentPage is ShellViewModel);
        Assert.Equal("Аптека «Здоровье»", ((ShellViewModel)main.CurrentPage).PharmacyName);
    }

    [AvaloniaFact]
    public async Task A_shelf_goes_through_review_to_upload()
    {
        await using var server = await StandInServer.StartAsync();
        var (_, shell, services) = await ConnectAsync(server);
        var catalog = services.GetRequiredService<ISessionState>().Catalog!;
        CatalogProduct Product(string barcode) => catalog.FindByBarcode(barcode)!;
        var paracetamol = Product("4601234567893");
        var smecta = Product("3259010123453");

        // What the add-photos button does with a picked file.
        shell.Shelves.AddShelfCommand.Execute(null);
        var shelf = Assert.Single(shell.Shelves.Items);
        var photo = new ShelfPhoto(Guid.NewGuid(), ShelfPhotos.Draw(StandInServer.NewFolder(), ("Парацетамол 500 мг", "4601234567893")), DateTimeOffset.UtcNow);
        shelf.Capture.Photos.Add(photo);
        // The photo must both sit in the capture's Photos and be queued on the pipeline; the shelf
        // turns reviewable only once the pipeline has processed it.
        services.GetRequiredService<IShelfPipeline>().Enqueue(shelf.Capture, photo);
        await Until(() => shelf.CanReview);
        Assert.Equal(ShelfStatus.ReadyForReview, shelf.Status);

        // Each hand-made detection takes a different review path: pick gets paracetamol as second
        // candidate, skip is deferred, search is resolved by search, created gets a new product,
        // ignored is dropped.
        var pick = CoreRulesTests.Item(DetectionStatus.Suggested, Product("4602345678904"), 0.85);
        pick.Candidates = [.. pick.Candidates, new MatchCandidate(paracetamol, 0.8, "test")];
        var skip = CoreRulesTests.Item(DetectionStatus.Suggested, smecta, 0.82);
        var search = CoreRulesTests.Item(DetectionStatus.NeedsReview, paracetamol, 0.6);
        var created = CoreRulesTests.Item(DetectionStatus.Unknown);
        var ignored = CoreRulesTests.Item(DetectionStatus.Unknown);
        shelf.Capture.Detections.AddRange([pick, skip, search, created, ignored]);

        shell.Shelves.ReviewCommand.Execute(shelf);
        var review = Assert.IsType<ReviewViewModel>(shell.CurrentSection);
        // Five detections were added here, so the sixth came from the photo; five left means that
        // one needs no review.
        Assert.Equal("Осталось 5 из 6", review.ProgressText);

        review.PickCandidateCommand.Execute(review.Candidates[1]);
        review.SkipCommand.Execute(null);
        review.OpenSearchCommand.Execute(null);
        review.SearchQuery = "смекта";
        review.PickSearchResultCommand.Execute(review.SearchResults[0]);
        review.OpenNewProductCommand.Execute(null);
        review.SubmitNewProductCommand.Execute(null);
        Assert.Equal("Укажите название товара", review.NewProductError);
        review.NewName = "Бинт стерильный";
        review.NewSalePrice = 30;
        review.SubmitNewProductCommand.Execute(null);
        review.IgnoreCommand.Execute(null);
        // After the ignore, the review returns to the skipped item, still showing its suggestion.
        Assert.Equal("Смекта", review.ProductName);
        review.ConfirmCommand.Execute(null);

        Assert.True(review.IsComplete);
        Assert.Equal((paracetamol, smecta, DetectionStatus.Ignored), (pick.ConfirmedProduct, search.ConfirmedProduct, ignored.Status));
        Assert.Equal(ShelfStatus.Reviewed, shelf.Status);

        review.GoUploadCommand.Execute(null);
        var upload = Assert.IsType<UploadViewModel>(shell.CurrentSection);
        // Paracetamol 2 is pick plus the photo's detection, Smecta 2 is search plus skip, and the
        // bandage 1.
        Assert.Equal(["Парацетамол 500 мг:2", "Смекта:2", "Бинт стерильный:1"], upload.Rows.Select(r => $"{r.Name}:{r.Quantity}"));
        await upload.UploadCommand.ExecuteAsync(null);

        Assert.Null(upload.Error);
        // One new product, two existing ones updated, and one lot per row, three in all.
        Assert.Contains("создано товаров 1, обновлено 2, партий 3", upload.Report);
        Assert.Equal(ShelfStatus.Uploaded, shelf.Status);
        Assert.False(upload.UploadCommand.CanExecute(null));

        // Going over the uploaded shelf again puts none of its sent stock back into the upload.
        shell.SelectedSectionIndex = 1;
        review.ReviewAll = true;
        review.ConfirmCommand.Execute(null);
        shell.SelectedSectionIndex = 2;
        Assert.False(upload.UploadCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Logout_returns_to_the_pairing_screen()
    {
        await using var server = await StandInServer.StartAsync();
        var (main, shell, _) = await ConnectAsync(server);

        shell.LogoutCommand.Execute(null);

        // Logout reaches the pairing page through the dispatcher, so the test waits instead of
        // checking at once.
        await Until(() => main.CurrentPage is PairingViewModel);
    }
}
