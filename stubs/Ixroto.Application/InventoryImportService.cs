// Stand-in for the IXROTO server's catalog-import code (Ixroto.Application.Importing), which
// can't be had here. Only the member that CatalogMatcher calls.
using MiveVo.Core.Domain;

namespace Ixroto.Application.Importing;

public static class InventoryImportService
{
    /// <summary>
    /// The normalized «Название | Доза» key used for exact matching: the name alone when there is
    /// no dose, an empty string when there is no name. Normalized as the catalog is.
    /// </summary>
    public static string BuildProductMatchKey(string? name, string? dose)
    {
        var normalizedName = CatalogIndex.Normalize(name);
        if (normalizedName.Length == 0)
        {
            return string.Empty;
        }

        var normalizedDose = CatalogIndex.Normalize(dose);
        return normalizedDose.Length == 0 ? normalizedName : $"{normalizedName} | {normalizedDose}";
    }
}
