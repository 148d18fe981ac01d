using System.Text.Json;
using MiveVo.Core.Domain;
using MiveVo.Core.Ports;
using MiveVo.Core.Services;
using MiveVo.Core.Wire;

namespace MiveVo.Application.Workflows;

/// <summary>
/// Pair with the pharmacy by code, persist the session + catalog snapshot, and restore both on
/// start so a brief API outage or the spends app closing does not lose the work in progress.
/// </summary>
public sealed class PairingWorkflow
{
    private const string SessionKey = "session";
    private const string SnapshotKey = "snapshot";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IIxrotoApiClient api;
    private readonly ISessionState sessionState;
    private readonly ISecureCache cache;

    public PairingWorkflow(IIxrotoApiClient api, ISessionState sessionState, ISecureCache cache)
    {
        this.api = api;
        this.sessionState = sessionState;
        this.cache = cache;
    }

    /// <summary>
    /// Returns null on success and a user-facing message otherwise. Callers treat any non-null
    /// value as a failed claim.
    /// </summary>
    public async Task<string?> ClaimAsync(string code, string deviceName, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return "Введите код подключения.";
        }

        var (claim, error) = await api.ClaimPairingAsync(code.Trim(), deviceName, ct);
        if (claim is null)
        {
            return error ?? "Не удалось подключиться. Попробуйте ещё раз.";
        }

        var session = new AiSession(
            claim.AccessToken,
            claim.ExpiresAtUtc,
            new PharmacyInfo(claim.StoreId, claim.StoreName, claim.StoreAddress, claim.StorePhone),
            deviceName);

        // Until the catalog arrives the session runs on an empty provisional index.
        sessionState.Start(session, new CatalogIndex(Array.Empty<CatalogProduct>()) { IsProvisional = true });

        // The snapshot is part of pairing, not an optional refinement: below the catalog
        // threshold upload and listing are hard-gated and the AI gets no approved-product
        // context, so continuing without it would strand the operator with a session that can
        // neither scan nor upload. A failed snapshot therefore ends the session and fails the
        // claim; re-entering the code is cheap and retries the whole thing.
        var (snapshot, snapshotError) = await api.DownloadSnapshotAsync(claim.StoreId, ct);
        if (snapshot is null)
        {
            sessionState.End();
            return snapshotError ?? "Не удалось загрузить каталог аптеки. Попробуйте ещё раз.";
        }

        // This replaces the provisional empty index started above with the downloaded catalogue,
        // for the same session.
        sessionState.Start(session, SnapshotMapper.ToCatalogIndex(snapshot));

        // A write failure is ignored deliberately: the cache is an offline convenience, not a
        // condition for pairing itself.
        try
        {
            // The two keys are written separately, so the session can end up cached without a
            // snapshot. TryRestoreAsync covers that case by re-downloading, or by ending the
            // session if the store cannot be reached.
            cache.Set(SessionKey, JsonSerializer.SerializeToUtf8Bytes(session, Json));
            cache.Set(SnapshotKey, JsonSerializer.SerializeToUtf8Bytes(snapshot, Json));
        }
        catch
        {
        }

        return null;
    }

    /// <returns>true when there is a live session to resume after a restart.</returns>
    public async Task<bool> TryRestoreAsync(CancellationToken ct)
    {
        AiSession? session = null;
        try
        {
            var bytes = cache.Get(SessionKey);
            if (bytes is not null)
            {
                session = JsonSerializer.Deserialize<AiSession>(bytes, Json);
            }
        }
        catch
        {
            session = null;
        }

        // An unreadable or expired session wipes the whole cache, including any snapshot. A
        // snapshot without a usable session is never kept.
        if (session is null || session.IsExpired(DateTimeOffset.UtcNow))
        {
            cache.Clear();
            return false;
        }

        SnapshotDto? snapshot = null;
        try
        {
            var bytes = cache.Get(SnapshotKey);
            if (bytes is not null)
            {
                snapshot = JsonSerializer.Deserialize<SnapshotDto>(bytes, Json);
            }
        }
        catch
        {
            snapshot = null;
        }

        // The session is started from cache before any network call, so a restart works offline
        // with the cached catalogue. Without a cached snapshot it falls back to the empty
        // provisional index.
        sessionState.Start(session, snapshot is null
            ? new CatalogIndex(Array.Empty<CatalogProduct>()) { IsProvisional = true }
            : SnapshotMapper.ToCatalogIndex(snapshot));

        // The cached catalog may be stale or missing; refresh it from the server when we can.
        var (fresh, _) = await api.DownloadSnapshotAsync(session.Pharmacy.StoreId, ct);
        // A failed refresh keeps the cached snapshot already in use. Only the no-snapshot case
        // below ends the session.
        if (fresh is not null)
        {
            sessionState.Start(session, SnapshotMapper.ToCatalogIndex(fresh));
            try { cache.Set(SnapshotKey, JsonSerializer.SerializeToUtf8Bytes(fresh, Json)); } catch { }
        }
        else if (snapshot is null)
        {
            // No cached catalog to fall back on and the store cannot be reached: keeping a
            // session that can neither scan nor upload is worse than asking for the code again.
            sessionState.End();
            cache.Clear();
            return false;
        }

        return true;
    }

    public void Logout()
    {
        cache.Clear();
        sessionState.End();
    }
}
