/*
 * A pairing claim carries a code and device name; its result carries a token, expiry and store
 * details.
 */
namespace MiveVo.Core.Wire;

public sealed record PairClaimRequestDto(string Code, string DeviceName);

public sealed record PairClaimResultDto(
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    Guid StoreId,
    string StoreName,
    string StoreAddress,
    string StorePhone,
    string UserDisplayName,
    string Message);
