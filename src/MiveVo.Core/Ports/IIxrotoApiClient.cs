/*
 * Declares the remote calls for pairing a device by code, downloading a store snapshot, submitting
 * stock intake and uploading product images, each reporting failure as error text.
 */
using MiveVo.Core.Wire;

namespace MiveVo.Core.Ports;

public interface IIxrotoApiClient
{
    /// <summary>
    /// Both tuple fields are nullable, so callers should check the error text as well as the
    /// result.
    /// </summary>
    Task<(PairClaimResultDto? Result, string? Error)> ClaimPairingAsync(
        string code, string deviceName, CancellationToken cancellationToken);

    /// <summary>
    /// The snapshot is fetched per store, identified by its Guid.
    /// </summary>
    Task<(SnapshotDto? Snapshot, string? Error)> DownloadSnapshotAsync(Guid storeId, CancellationToken cancellationToken);

    Task<(StockIntakeResultDto? Result, string? Error)> SubmitStockIntakeAsync(
        StockIntakeRequestDto request, CancellationToken cancellationToken);

    /// <summary>Uploads one product image; returns null on success and the error text otherwise.</summary>
    Task<string?> UploadProductImageAsync(
        Guid productId, Guid storeId, byte[] jpegBytes, CancellationToken cancellationToken);
}
