/*
 * One upload table row, with every value already formatted as text.
 */
namespace MiveVo.Desktop.ViewModels;

public sealed record UploadRowViewModel(
    string Name,
    string Barcode,
    string Quantity,
    string Price,
    string Kind,
    bool IsNew);
