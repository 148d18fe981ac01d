namespace MiveVo.Core.Domain;

/// <summary>
/// The result of a successful engineer login.
/// </summary>
public sealed record AiSession(
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    PharmacyInfo Pharmacy,
    string EngineerDeviceName)
{
    /// <summary>
    /// Inclusive: the session counts as expired at exactly ExpiresAtUtc.
    /// </summary>
    public bool IsExpired(DateTimeOffset nowUtc) => nowUtc >= ExpiresAtUtc;
}
