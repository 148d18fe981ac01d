/*
 * Exercises the application workflows without UI: pairing, session restore from the encrypted
 * cache, logout and upload, each against its own server and temp folder. Compositions built over
 * the same folder share the cached session, which is how restore and logout are checked, and the
 * server's State issues codes and returns snapshots showing what an upload stored.
 */
using Microsoft.Extensions.DependencyInjection;
using MiveVo.Application.Workflows;
using MiveVo.Core.Domain;
using MiveVo.Core.Ports;
using MiveVo.Infrastructure;

namespace MiveVo.Tests;

public sealed class WorkflowTests
{
    /// <summary>
    /// Claims a freshly issued code, asserting the null result that means success, and returns the
    /// composition with its workflow and session.
    /// </summary>
    private static async Task<(ServiceProvider Services, PairingWorkflow Pairing, ISessionState Session)> PairAsync(StandInServer server, string appData)
    {
        var services = server.Compose(appData);
        var pairing = services.GetRequiredService<PairingWorkflow>();
        Assert.Null(await pairing.ClaimAsync(server.State.IssueCode(), "test-pc", CancellationToken.None));
        return (services, pairing, services.GetRequiredService<ISessionState>());
    }

    [Fact]
    public async Task Pairing_with_a_good_code_starts_a_session_with_the_catalog()
    {
        await using var server = await StandInServer.StartAsync();
        var services = server.Compose(StandInServer.NewFolder());
        var pairing = services.GetRequiredService<PairingWorkflow>();
        var session = services.GetRequiredService<ISessionState>();

        // A blank code and an unknown one each return a message instead of null and leave the
        // session empty.
        Assert.Equal("Введите код подключения.", await pairing.ClaimAsync(" ", "pc", CancellationToken.None));
        Assert.Contains("не найден", await pairing.ClaimAsync("AAAA-AAAA", "pc", CancellationToken.None));
        Assert.Null(session.Current);

        var code = server.State.IssueCode();
        // The lower-cased code is accepted, so claiming does not depend on letter case.
        Assert.Null(await pairing.ClaimAsync(code.ToLowerInvariant(), "pc", CancellationToken.None));
        Assert.Equal("Аптека «Здоровье»", session.Current!.Pharmacy.Name);
        Assert.Equal(10, session.Catalog!.Count);
        Assert.Equal(25, session.Catalog.FindByBarcode("4601234567893")!.StockBase);
        // A code is good for one claim.
        Assert.Contains("уже использован", await pairing.ClaimAsync(code, "pc", CancellationToken.None));
    }

    [Fact]
    public async Task Restore_uses_the_cache_even_offline_and_not_after_expiry()
    {
        var appData = StandInServer.NewFolder();
        // Pairing in an inner scope writes the cache into appData; the server stops before restore
        // is tried.
        await using (var server = await StandInServer.StartAsync())
        {
            await PairAsync(server, appData);
        }

        // The server is gone: the cached catalog carries the session.
        var services = StandInServer.Compose("http://127.0.0.1:9", appData);
        Assert.True(await services.GetRequiredService<PairingWorkflow>().TryRestoreAsync(CancellationToken.None));
        Assert.Equal(10, services.GetRequiredService<ISessionState>().Catalog!.Count);

        // A one-second token lifetime, passed as a command-line setting, lets expiry happen within
        // the test; the 1.2-second wait outlasts it.
        await using var shortLived = await StandInServer.StartAsync("--TokenLifetime=00:00:01");
        var expiring = StandInServer.NewFolder();
        var (_, _, running) = await PairAsync(shortLived, expiring);
        await Task.Delay(1200);
        // The first action after expiry ends the running session too.
        running.NotifyActivity();
        Assert.Null(running.Current);
        var later = shortLived.Compose(expiring);
        // A new composition over the same folder refuses the expired cached session.
        Assert.False(await later.GetRequiredService<PairingWorkflow>().TryRestoreAsync(CancellationToken.None));
        Assert.Null(later.GetRequiredService<ISessionState>().Current);
    }

    [Fact]
    public void The_cache_is_encrypted_at_rest_and_refuses_tampered_entries()
    {
        var folder = StandInServer.NewFolder();
        var cache = new EncryptedFileCache(folder);
        cache.Set("session", "Аптека «Здоровье»"u8.ToArray());

        // A second instance over the same folder reads the value back, so entries live on disk,
        // not in the instance.
        Assert.Equal("Аптека «Здоровье»"u8.ToArray(), new EncryptedFileCache(folder).Get("session"));
        var entry = Directory.GetFiles(folder, "*.bin").Single();
        var stored = File.ReadAllBytes(entry);
        Assert.DoesNotContain("Здоровье", System.Text.Encoding.UTF8.GetString(stored));
        // Flipping the lowest bit of the last byte makes Get return null rather than altered data;
        // a key never set also gives null.
        stored[^1] ^= 1;
        File.WriteAllBytes(entry, stored);
        Assert.Null(cache.Get("session"));
        Assert.Null(cache.Get("snapshot"));
    }

    [Fact]
    public async Task Logout_clears_the_cache_and_ends_the_session()
    {
        await using var server = await StandInServer.StartAsync();
        var appData = StandInServer.NewFolder();
        var (_, pairing, session) = await PairAsync(server, appData);

        pairing.Logout();

        Assert.Null(session.Current);
        // A fresh composition over the same folder can no longer restore, showing logout removed
        // the cached session.
        Assert.False(await server.Compose(appData).GetRequiredService<PairingWorkflow>().TryRestoreAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Upload_sends_one_intake_once_and_the_new_product_photo()
    {
        await using var server = await StandInServer.StartAsync();
        var appData = StandInServer.NewFolder();
        var (services, _, session) = await PairAsync(server, appData);
        var paracetamol = session.Catalog!.FindByBarcode("4601234567893")!;
        var crop = Path.Combine(appData, "crop.jpg");
        await File.WriteAllBytesAsync(crop, [0xFF, 0xD8, 0xFF, 0xD9]);

        var known = CoreRulesTests.Item(DetectionStatus.Confirmed, paracetamol, crop: crop);
        known.ConfirmedQuantity = 4;
        var created = CoreRulesTests.Item(DetectionStatus.Confirmed, crop: crop);
        created.NewProduct = new NewProductDraft("Бинт стерильный", null, 30, 20, "Перевязка", new DateOnly(2028, 1, 1));
        // This item stays Suggested, so upload leaves it out and its status is unchanged
        // afterwards.
        var later = CoreRulesTests.Item(DetectionStatus.Suggested, paracetamol, crop: crop);
        var shelf = new ShelfCapture { Id = known.ShelfId, Name = "Полка 1", Status = ShelfStatus.Reviewed };
        shelf.Detections.AddRange([known, created, later]);

        var upload = services.GetRequiredService<UploadWorkflow>();
        var intakeId = Guid.NewGuid();
        var (ok, error) = await upload.UploadAsync(intakeId, [shelf], true, CancellationToken.None);

        Assert.Null(error);
        // One product created, paracetamol updated, two lots, and one photo, the new product's.
        Assert.Contains("создано товаров 1, обновлено 1, партий 2", ok);
        Assert.Contains("Загружено фото: 1", ok);
        Assert.Equal(ShelfStatus.Uploaded, shelf.Status);
        Assert.Equal(DetectionStatus.Suggested, shelf.Detections[2].Status);

        // A retry with the same intake id answers as the first time and adds nothing.
        foreach (var item in shelf.Detections.Take(2)) item.Status = DetectionStatus.Confirmed;
        Assert.Null((await upload.UploadAsync(intakeId, [shelf], true, CancellationToken.None)).error);

        var snapshot = server.State.Snapshot();
        // 25 in stock before plus 4 from one accepted intake gives 29; a counted retry would make
        // 33.
        Assert.Equal(29, snapshot.Lots.Where(l => l.ProductId == paracetamol.Id).Sum(l => l.QuantityBase));
        var bandage = Assert.Single(snapshot.Products, p => p.NameRu == "Бинт стерильный");
        // The new product's photo was stored, so its image path is set.
        Assert.False(string.IsNullOrEmpty(bandage.ImagePath));
    }
}
