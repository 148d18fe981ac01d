namespace MiveVo.Core.Domain;

/// <summary>The store identity the device/session is bound to, returned by the login API.</summary>
public sealed record PharmacyInfo(Guid StoreId, string Name, string? Address, string? Phone);
