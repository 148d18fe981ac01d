namespace MiveVo.Core.Domain;

/// <summary>One photo of a shelf; one camera capture = one ShelfPhoto.</summary>
public sealed record ShelfPhoto(Guid Id, string FilePath, DateTimeOffset AddedAtUtc);
