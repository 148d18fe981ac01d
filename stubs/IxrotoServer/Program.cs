// Stand-in for the IXROTO server: pairing codes, the pharmacy snapshot, stock intakes and
// product images, kept in memory and seeded from catalog.json. Listens only where --urls says.
using System.Security.Cryptography;
using System.Text.Json;
using MiveVo.Core.Wire;

namespace IxrotoServer;

public static class Program
{
    public static void Main(string[] args)
    {
        var app = Build(args);
        app.Start();
        Console.WriteLine($"IXROTO (заглушка) слушает {string.Join(", ", app.Urls)}");
        Console.WriteLine($"Код подключения: {app.Services.GetRequiredService<ServerState>().IssueCode()}");
        app.WaitForShutdown();
    }

    /// <summary>TokenLifetime (a TimeSpan) may be set like any other setting, e.g. --TokenLifetime=00:00:05.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var seed = JsonSerializer.Deserialize<Seed>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")), ServerState.Json)!;
        builder.Services.AddSingleton(new ServerState(seed, builder.Configuration.GetValue("TokenLifetime", TimeSpan.FromHours(8))));
        var app = builder.Build();
        var state = app.Services.GetRequiredService<ServerState>();

        // The till's «Настройки → MIVEVO»: a fresh code for the pairing screen.
        app.MapPost("/connect/pair/codes", () => Results.Ok(new { code = state.IssueCode() }));
        app.MapPost("/connect/pair/claim", (PairClaimRequestDto request) => state.Claim(request));
        app.MapGet("/connect/stores/{storeId:guid}/snapshot", (HttpRequest http, Guid storeId) =>
            state.Authorize(http, storeId) ?? Results.Ok(state.Snapshot()));
        app.MapPost("/connect/stock-intakes", (HttpRequest http, StockIntakeRequestDto request) =>
            state.Authorize(http, request.StoreId) ?? state.Intake(request));
        app.MapPut("/connect/stores/{storeId:guid}/products/{productId:guid}/image", async (HttpRequest http, Guid storeId, Guid productId) =>
        {
            using var body = new MemoryStream();
            await http.Body.CopyToAsync(body);
            return state.Authorize(http, storeId) ?? state.SetImage(productId, body.ToArray());
        });
        return app;
    }
}

public sealed record Seed(PharmacySeed Pharmacy, List<SnapshotProductDto> Products, List<SnapshotLotDto> Lots);

public sealed record PharmacySeed(Guid StoreId, string Name, string Address, string Phone);

/// <summary>Everything the stand-in knows, behind one lock.</summary>
public sealed class ServerState
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

    private readonly object gate = new();
    private readonly PharmacySeed pharmacy;
    private readonly TimeSpan tokenLifetime;
    private readonly List<SnapshotProductDto> products;
    private readonly List<SnapshotLotDto> lots;
    private readonly Dictionary<string, DateTimeOffset> codes = new();
    private readonly Dictionary<string, DateTimeOffset> tokens = new();
    private readonly Dictionary<Guid, StockIntakeResultDto> intakes = new();
    private readonly Dictionary<Guid, byte[]> images = new();

    public ServerState(Seed seed, TimeSpan tokenLifetime)
    {
        pharmacy = seed.Pharmacy;
        products = seed.Products;
        lots = seed.Lots;
        this.tokenLifetime = tokenLifetime;
    }

    public string IssueCode()
    {
        var chars = RandomNumberGenerator.GetItems<char>(CodeAlphabet, 8);
        var code = $"{new string(chars, 0, 4)}-{new string(chars, 4, 4)}";
        lock (gate)
        {
            codes[code] = DateTimeOffset.UtcNow + CodeLifetime;
        }

        return code;
    }

    public IResult Claim(PairClaimRequestDto request)
    {
        lock (gate)
        {
            var code = request.Code.Trim().ToUpperInvariant();
            // A code is good for one claim, so it goes whether it is still fresh or not.
            if (!codes.Remove(code, out var until))
            {
                return Refuse(StatusCodes.Status400BadRequest, "Код не найден или уже использован. Получите новый код в кассе.");
            }

            if (DateTimeOffset.UtcNow >= until)
            {
                return Refuse(StatusCodes.Status400BadRequest, "Срок действия кода истёк. Получите новый код в кассе.");
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var expires = DateTimeOffset.UtcNow + tokenLifetime;
            tokens[token] = expires;
            return Results.Ok(new PairClaimResultDto(
                token, expires, pharmacy.StoreId, pharmacy.Name, pharmacy.Address, pharmacy.Phone,
                request.DeviceName, "Подключено."));
        }
    }

    /// <summary>Null when the bearer token is live and the store is this pharmacy; the refusal otherwise.</summary>
    public IResult? Authorize(HttpRequest http, Guid storeId)
    {
        var header = http.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : string.Empty;
        lock (gate)
        {
            if (!tokens.TryGetValue(token, out var expires) || DateTimeOffset.UtcNow >= expires)
            {
                return Refuse(StatusCodes.Status401Unauthorized, "Сессия истекла или не найдена. Подключитесь заново по коду.");
            }
        }

        return storeId == pharmacy.StoreId ? null : Refuse(StatusCodes.Status403Forbidden, "Нет доступа к этой аптеке.");
    }

    public SnapshotDto Snapshot()
    {
        lock (gate)
        {
            return new SnapshotDto { Products = [.. products], Lots = [.. lots] };
        }
    }

    public IResult Intake(StockIntakeRequestDto request)
    {
        lock (gate)
        {
            // The same IntakeId again changes nothing and answers as the first time.
            if (request.IntakeId is { } intakeId && intakes.TryGetValue(intakeId, out var earlier))
            {
                return Results.Ok(earlier);
            }

            if (request.Rows.FirstOrDefault(r => r.ProductId is { } id && products.All(p => p.Id != id)) is { } unknown)
            {
                return Refuse(StatusCodes.Status400BadRequest, $"Товар «{unknown.Name}» не найден в каталоге аптеки.");
            }

            var created = 0;
            var updated = new HashSet<Guid>();
            var productIds = new List<Guid>(request.Rows.Count);
            foreach (var row in request.Rows)
            {
                var productId = row.ProductId ?? Guid.NewGuid();
                if (row.ProductId is null)
                {
                    products.Add(new SnapshotProductDto(
                        productId, row.Name, row.Barcode ?? string.Empty, string.Empty, row.Category ?? string.Empty,
                        new MoneyDto(row.SalePrice, "KGS"), string.Empty));
                    created++;
                }
                else
                {
                    updated.Add(productId);
                }

                lots.Add(new SnapshotLotDto(Guid.NewGuid(), productId, row.Quantity));
                productIds.Add(productId);
            }

            var result = new StockIntakeResultDto(created, updated.Count, request.Rows.Count, "Приход принят.", productIds);
            if (request.IntakeId is { } id)
            {
                intakes[id] = result;
            }

            return Results.Ok(result);
        }
    }

    public IResult SetImage(Guid productId, byte[] bytes)
    {
        lock (gate)
        {
            var index = products.FindIndex(p => p.Id == productId);
            if (index < 0 || bytes.Length == 0)
            {
                return Refuse(StatusCodes.Status404NotFound, "Товар не найден или фото пустое.");
            }

            images[productId] = bytes;
            products[index] = products[index] with { ImagePath = $"/images/{productId:N}.jpg" };
            return Results.Ok(new { imagePath = products[index].ImagePath });
        }
    }

    private static IResult Refuse(int status, string message) => Results.Json(new { message }, statusCode: status);
}
