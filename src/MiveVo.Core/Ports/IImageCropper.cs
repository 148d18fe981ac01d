using MiveVo.Core.Domain;

namespace MiveVo.Core.Ports;

/// <summary>
/// Crops one box out of its source photo.
/// </summary>
public interface IImageCropper
{
    /// <summary>True when the crop was written.</summary>
    Task<bool> CropAsync(string sourcePath, CropBox box, string destinationPath, CancellationToken cancellationToken);
}
