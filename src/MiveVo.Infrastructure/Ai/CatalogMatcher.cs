using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using MiveVo.Core.Ai;
using MiveVo.Core.Domain;
using Ixroto.Application.Importing;

namespace MiveVo.Infrastructure.Ai;

/// <summary>
/// Сопоставление детекции каталогу — без ИИ, только нормализованные ключи и
/// пересечение токенов.
///
/// Порядок: штрихкод, затем точный ключ «Название | Доза», затем пересечение
/// токенов распознанного текста с токенами каждой позиции каталога.
/// </summary>
public sealed class CatalogMatcher : IInventoryMatcher
{
    // Штрихкод — точное чтение кода, каталог сходится уверенно.
    private const double BarcodeScore = 0.99;

    // Точное совпадение нормализованного ключа «Название | Доза».
    private const double ExactKeyScore = 0.92;

    // Пересечение токенов: 0.5 + 0.35 × Жаккар (+0.05 за совпавшие цифры), не выше 0.9.
    // При пороге 0.50 одно общее слово между заготовкой и позицией уже даёт кандидата.
    private const double TokenBase = 0.5;
    private const double TokenJaccardWeight = 0.35;
    private const double DigitBonus = 0.05;
    private const double TokenCap = 0.9;
    private const double TokenFloor = 0.5;

    // Токены короче — предлоги, «№», обрывок дозировки; в сравнение не попадают вовсе.
    private const int MinTokenLength = 3;
    private const int MaxCandidates = 5;
    private const int MaxOcrLinesForKeys = 6;

    private const string BarcodeReason = "Штрихкод";
    private const string ExactKeyReason = "Название и дозировка";
    private const string TokenReason = "Похожее название";

    private static readonly Regex DigitRuns = new("\\d+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // ── Кэш индекса на объект каталога ───────────────────────────────────────
    //
    // Индекс строится один раз на объект `CatalogIndex`, а не на каждый кадр.
    // `ConditionalWeakTable` не удерживает каталог: индекс уходит вместе с ним.
    private static readonly ConditionalWeakTable<CatalogIndex, MatcherIndex> IndexCache = new();

    /// <summary>
    /// Tokens and Digits hold the name's words and digit runs, precomputed so each frame only
    /// checks set membership.
    /// </summary>
    private sealed record ProductEntry(CatalogProduct Product, HashSet<string> Tokens, HashSet<string> Digits);

    private sealed record MatcherIndex(
        Dictionary<string, CatalogProduct> ByMatchKey,
        IReadOnlyList<ProductEntry> Products);

    public Task<IReadOnlyList<MatchCandidate>> MatchAsync(
        ProductEvidence evidence,
        CatalogIndex catalog,
        CancellationToken cancellationToken)
    {
        // Matching runs synchronously, so cancellation and other exceptions are thrown by this
        // call itself, not through the returned task.
        return Task.FromResult(Match(evidence, catalog, cancellationToken));
    }

    private static IReadOnlyList<MatchCandidate> Match(
        ProductEvidence evidence,
        CatalogIndex catalog,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // 1. Штрихкод — прямое совпадение, перекрывает всё остальное.
        if (!string.IsNullOrWhiteSpace(evidence.Barcode))
        {
            CatalogProduct? byBarcode = catalog.FindByBarcode(evidence.Barcode);
            if (byBarcode is not null)
            {
                return new[] { new MatchCandidate(byBarcode, BarcodeScore, BarcodeReason) };
            }
        }

        // Reached when there is no barcode or it matched nothing; without OCR text, neither key
        // nor token matching has any input.
        if (evidence.Ocr.Count == 0)
        {
            return Array.Empty<MatchCandidate>();
        }

        // The cache is keyed by object reference: the index is built on first use for a catalog
        // instance and reused for that instance afterwards.
        MatcherIndex index = IndexCache.GetValue(catalog, BuildIndex);

        // Кандидаты по product id: один и тот же препарат может сойтись и точным
        // ключом, и пересечением токенов — берём лучший скор, а не оба раза.
        var candidates = new Dictionary<Guid, MatchCandidate>();

        // 2. Точное совпадение ключа «Название | Доза», собранного из первых
        //    строк детекции тем же способом, что и при загрузке каталога.
        foreach (string key in CandidateKeys(evidence.Ocr))
        {
            if (index.ByMatchKey.TryGetValue(key, out CatalogProduct? product))
            {
                candidates[product.Id] = new MatchCandidate(product, ExactKeyScore, ExactKeyReason);
                // Only the first key that hits is kept. The combined two-line key is yielded
                // first, so it outranks single-line keys.
                break;
            }
        }

        // 3. Пересечение токенов — для позиций, у которых есть общее слово
        //    с заготовкой.
        (HashSet<string> ocrTokens, HashSet<string> ocrDigits) = CollectOcrTokens(evidence.Ocr);
        if (ocrTokens.Count > 0)
        {
            foreach (ProductEntry entry in index.Products)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A name with no token of at least MinTokenLength characters can only be matched
                // by barcode or exact key.
                if (entry.Tokens.Count == 0)
                {
                    continue;
                }

                int intersection = 0;
                foreach (string token in entry.Tokens)
                {
                    if (ocrTokens.Contains(token))
                    {
                        intersection++;
                    }
                }

                if (intersection == 0)
                {
                    continue;
                }

                // The union is counted, not built: entry tokens + photo tokens − shared. For
                // example, 3 name tokens, 5 photo tokens and 2 shared give 2/6 ≈ 0.33, so the
                // score is 0.5 + 0.35 × 0.33 ≈ 0.62, or 0.67 with a shared number.
                int union = entry.Tokens.Count + ocrTokens.Count - intersection;
                double jaccard = union > 0 ? (double)intersection / union : 0;
                double score = TokenBase + TokenJaccardWeight * jaccard;
                // Numbers compare as whole digit runs, so 500 and 50 do not match. Digit runs are
                // not filtered by MinTokenLength.
                if (ocrDigits.Count > 0 && entry.Digits.Overlaps(ocrDigits))
                {
                    score += DigitBonus;
                }

                score = Math.Min(score, TokenCap);
                if (score < TokenFloor)
                {
                    continue;
                }

                // Token scores top out at 0.5 + 0.35 + 0.05 = 0.9, below ExactKeyScore 0.92, so an
                // exact-key candidate is never replaced here.
                if (!candidates.TryGetValue(entry.Product.Id, out MatchCandidate? existing) || existing.Score < score)
                {
                    candidates[entry.Product.Id] = new MatchCandidate(entry.Product, score, TokenReason);
                }
            }
        }

        if (candidates.Count == 0)
        {
            return new List<MatchCandidate>();
        }

        // Candidates are unique per product id; at most MaxCandidates are returned, highest score
        // first.
        return candidates.Values
            .OrderByDescending(c => c.Score)
            .Take(MaxCandidates)
            .ToList();
    }

    /// <summary>
    /// Ключи кандидатов, построенные тем же способом, что и при импорте
    /// (<see cref="InventoryImportService"/>): сначала две самые уверенные строки
    /// детекции вместе, затем каждая строка по отдельности.
    /// </summary>
    private static IEnumerable<string> CandidateKeys(IReadOnlyList<OcrBlock> ocr)
    {
        // Blank or short lines are skipped, then the six most confident are kept, so lines[0] and
        // lines[1] are the two most confident.
        List<OcrBlock> lines = ocr
            .Where(b => !string.IsNullOrWhiteSpace(b.Text) && b.Text.Trim().Length >= MinTokenLength)
            .OrderByDescending(b => b.Confidence)
            .Take(MaxOcrLinesForKeys)
            .ToList();
        if (lines.Count >= 2)
        {
            string combined = InventoryImportService.BuildProductMatchKey(lines[0].Text, lines[1].Text);
            if (combined.Length > 0)
            {
                yield return combined;
            }
        }

        foreach (OcrBlock line in lines)
        {
            string single = InventoryImportService.BuildProductMatchKey(line.Text, null);
            if (single.Length > 0)
            {
                yield return single;
            }
        }
    }

    /// <summary>
    /// Токены и цифровые блоки распознанного текста. Тот же <c>CatalogIndex.Normalize</c>,
    /// что и у позиций каталога, — сравнение «свой-к-своему».
    /// </summary>
    private static (HashSet<string> Tokens, HashSet<string> Digits) CollectOcrTokens(IReadOnlyList<OcrBlock> ocr)
    {
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        var digits = new HashSet<string>(StringComparer.Ordinal);

        foreach (OcrBlock block in ocr)
        {
            string normalized = CatalogIndex.Normalize(block.Text);
            if (normalized.Length == 0)
            {
                continue;
            }

            foreach (string token in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Length >= MinTokenLength)
                {
                    tokens.Add(token);
                }
            }

            foreach (Match match in DigitRuns.Matches(normalized))
            {
                digits.Add(match.Value);
            }
        }

        return (tokens, digits);
    }

    /// <summary>
    /// Индекс каталога: нормализованный ключ как у импорта (нужен и для точного
    /// совпадения), и токены каждой позиции для пересечения.
    /// </summary>
    private static MatcherIndex BuildIndex(CatalogIndex catalog)
    {
        var byMatchKey = new Dictionary<string, CatalogProduct>(StringComparer.Ordinal);
        var products = new List<ProductEntry>(catalog.Count);

        foreach (CatalogProduct product in catalog.Products)
        {
            string matchKey = InventoryImportService.BuildProductMatchKey(product.Name, null);
            if (matchKey.Length > 0)
            {
                // When several products share a key, the first in catalog order keeps it; the
                // others can still be found by tokens.
                byMatchKey.TryAdd(matchKey, product);
            }

            string normalized = CatalogIndex.Normalize(product.Name);
            var tokens = new HashSet<string>(StringComparer.Ordinal);
            foreach (string token in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Length >= MinTokenLength)
                {
                    tokens.Add(token);
                }
            }

            var digits = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match match in DigitRuns.Matches(normalized))
            {
                digits.Add(match.Value);
            }

            products.Add(new ProductEntry(product, tokens, digits));
        }

        return new MatcherIndex(byMatchKey, products);
    }
}
