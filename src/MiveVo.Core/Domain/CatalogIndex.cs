namespace MiveVo.Core.Domain;

/// <summary>
/// Lookup structures over the snapshot's product list (barcode exact
/// match and the product index come from the snapshot, no server round-trip).
/// </summary>
/// <remarks>
/// Built once per snapshot and then only read, so it is immutable after
/// construction. <see cref="IsProvisional"/> states about the data whether the
/// catalog may be trusted for positive review assignment.
/// </remarks>
public sealed class CatalogIndex
{
    private readonly Dictionary<string, CatalogProduct> byBarcode;
    private readonly List<(string Normalized, CatalogProduct Product)> byName;

    public CatalogIndex(IReadOnlyList<CatalogProduct> products)
    {
        Products = products;
        // Barcode keys match ordinally without regard to case.
        byBarcode = new Dictionary<string, CatalogProduct>(StringComparer.OrdinalIgnoreCase);
        byName = new List<(string, CatalogProduct)>(products.Count);

        foreach (var product in products)
        {
            if (!string.IsNullOrWhiteSpace(product.Barcode))
            {
                // On a duplicate barcode the first product wins. Later ones stay in Products and
                // name search but cannot be found by barcode.
                byBarcode.TryAdd(product.Barcode.Trim(), product);
            }

            // Names are normalised once here, so Search only has to normalise the query.
            byName.Add((Normalize(product.Name), product));
        }
    }

    public IReadOnlyList<CatalogProduct> Products { get; }

    /// <summary>
    /// True while this index is still a formality — a handover or a trial
    /// packaged with an <b>empty</b> catalog — rather than a deployment that
    /// was deliberately sold without one.
    /// </summary>
    public bool IsProvisional
    {
        get;
        init;
    }

    public int Count => Products.Count;

    public CatalogProduct? FindByBarcode(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return null;
        }

        // The query is trimmed to match the trimmed keys stored at construction.
        return byBarcode.GetValueOrDefault(barcode.Trim());
    }

    /// <summary>
    /// Name lookup for shelf reads: an ordinal substring match over the
    /// normalised names, returning at most <paramref name="max"/> hits in
    /// catalog order. What it picks is only ever an operator's candidate to
    /// confirm, never an outcome.
    /// </summary>
    public IReadOnlyList<CatalogProduct> Search(string query, int max = 50)
    {
        // The query is normalised the same way as the names: "  Сыр   Ёлка " becomes "сыр елка".
        var needle = Normalize(query);

        // An empty needle would match every name, so a blank query returns nothing instead.
        if (needle.Length == 0)
        {
            return Array.Empty<CatalogProduct>();
        }

        // max must be non-negative, because a negative capacity makes the List constructor throw.
        var results = new List<CatalogProduct>(max);

        foreach (var (name, product) in byName)
        {
            if (name.Contains(needle, StringComparison.Ordinal))
            {
                results.Add(product);

                if (results.Count >= max)
                {
                    break;
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Catalog text normalisation, the client half of the dataset contract's
    /// one: trim, lowercase, fold ё→е, collapse
    /// whitespace — which also covers non-breaking space and other
    /// <see cref="char.IsWhiteSpace"/> characters.
    /// </summary>
    /// <remarks>
    /// No punctuation folding: the contract keeps separators as-is, so nothing
    /// here may touch them.
    /// </remarks>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var buffer = new List<char>(text.Length);
        var previousWasSpace = true; // also strips leading whitespace
        // Invariant lowercasing keeps results independent of the device culture. Folding happens
        // after lowercasing, so 'Ё' also ends up as 'е'.
        var lowered = text.Trim().ToLowerInvariant();

        for (var i = 0; i < lowered.Length; i++)
        {
            var c = lowered[i];
            var folded = c == 'ё' ? 'е' : c;

            // A run of any whitespace collapses into one ASCII space.
            if (char.IsWhiteSpace(folded))
            {
                if (!previousWasSpace)
                {
                    buffer.Add(' ');
                    previousWasSpace = true;
                }
            }
            else
            {
                buffer.Add(folded);
                previousWasSpace = false;
            }
        }

        if (buffer.Count > 0 && buffer[^1] == ' ')
        {
            buffer.RemoveAt(buffer.Count - 1);
        }

        return new string(buffer.ToArray());
    }
}
