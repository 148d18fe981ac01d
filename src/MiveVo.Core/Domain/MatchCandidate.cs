namespace MiveVo.Core.Domain;

/// <summary>A catalog product proposed for a detected item, with a 0–1 confidence.</summary>
public sealed record MatchCandidate(CatalogProduct Product, double Score, string Reason);
