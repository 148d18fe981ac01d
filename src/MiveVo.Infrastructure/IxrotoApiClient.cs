/*
 * Every public call goes through SendAsync. SendAsync joins the configured base address with a
 * route, adds the session's bearer token when authorization is requested and a session exists, and
 * returns either the parsed body or a message. Refusals carry the server's "message" field when it
 * is present, and otherwise the status code. The pairing claim is sent without a token; the
 * snapshot, stock intake and image upload requests send one.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MiveVo.Core.Ports;
using MiveVo.Core.Wire;

namespace MiveVo.Infrastructure;

/// <summary>
/// HTTP client for the IXROTO server. Failures come back as the user-facing error string, never
/// as an exception, except cancellation.
/// </summary>
public sealed class IxrotoApiClient : IIxrotoApiClient
{
    /// <summary>
    /// Web defaults read and write camelCase property names and match names case-insensitively when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    private readonly MiveVoOptions options;
    private readonly ISessionState sessionState;

    public IxrotoApiClient(HttpClient http, MiveVoOptions options, ISessionState sessionState)
    {
        this.http = http;
        this.options = options;
        this.sessionState = sessionState;
    }

    public Task<(PairClaimResultDto? Result, string? Error)> ClaimPairingAsync(
        string code, string deviceName, CancellationToken cancellationToken)
        => SendAsync<PairClaimResultDto>(
            HttpMethod.Post, "connect/pair/claim", JsonContent.Create(new PairClaimRequestDto(code, deviceName), options: Json),
            authorize: false, cancellationToken);

    public Task<(SnapshotDto? Snapshot, string? Error)> DownloadSnapshotAsync(Guid storeId, CancellationToken cancellationToken)
        => SendAsync<SnapshotDto>(HttpMethod.Get, $"connect/stores/{storeId}/snapshot", null, authorize: true, cancellationToken);

    public Task<(StockIntakeResultDto? Result, string? Error)> SubmitStockIntakeAsync(
        StockIntakeRequestDto request, CancellationToken cancellationToken)
        => SendAsync<StockIntakeResultDto>(
            HttpMethod.Post, "connect/stock-intakes", JsonContent.Create(request, options: Json), authorize: true, cancellationToken);

    public async Task<string?> UploadProductImageAsync(
        Guid productId, Guid storeId, byte[] jpegBytes, CancellationToken cancellationToken)
    {
        var content = new ByteArrayContent(jpegBytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        // The response body is parsed as a JsonElement and discarded; only the error is returned,
        // and null means the upload succeeded.
        var (_, error) = await SendAsync<JsonElement>(
            HttpMethod.Put, $"connect/stores/{storeId}/products/{productId}/image", content, authorize: true, cancellationToken);
        return error;
    }

    private async Task<(T? Result, string? Error)> SendAsync<T>(
        HttpMethod method, string route, HttpContent? content, bool authorize, CancellationToken cancellationToken)
    {
        // Read at every call: the pairing screen may have just changed the address.
        var baseUrl = options.ServerBaseUrl.Trim().TrimEnd('/');
        if (!Uri.TryCreate($"{baseUrl}/{route}", UriKind.Absolute, out var uri))
        {
            return (default, "Не указан адрес сервера IXROTO.");
        }

        // Disposing the request also disposes the content attached to it.
        using var request = new HttpRequestMessage(method, uri) { Content = content };
        // With no session, an authorized route is sent without a token, and the server's refusal
        // comes back as the error.
        if (authorize && sessionState.Current is { } session)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        }

        try
        {
            using var response = await http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // A refusal without a readable message falls back to the numeric status, for
                // example "ошибкой 401".
                return (default, await ReadMessageAsync(response, cancellationToken)
                    ?? $"Сервер IXROTO ответил ошибкой {(int)response.StatusCode}.");
            }

            var result = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
            return result is null ? (default, "Сервер IXROTO вернул пустой ответ.") : (result, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through the caller's token is rethrown. A
            // TaskCanceledException from the HttpClient timeout falls through to the next handler
            // and becomes an error message.
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return (default, $"Сервер IXROTO недоступен: {exception.Message}");
        }
    }

    /// <summary>The server explains a refusal as { "message": "…" }.</summary>
    private static async Task<string?> ReadMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json, cancellationToken);
            // A body that is not a JSON object, or a message that is not a string, throws inside
            // this try block, and the method returns null.
            return body.TryGetProperty("message", out var message) ? message.GetString() : null;
        }
        catch
        {
            return null;
        }
    }
}
