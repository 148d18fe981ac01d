using MiveVo.Core.Domain;
using MiveVo.Core.Ports;
using SkiaSharp;

namespace MiveVo.Infrastructure;

/// <summary>
/// Cuts the normalised box out of the photo with SkiaSharp and saves it as JPEG.
/// </summary>
public sealed class SkiaImageCropper : IImageCropper
{
    private const int JpegQuality = 90;

    public Task<bool> CropAsync(string sourcePath, CropBox box, string destinationPath, CancellationToken cancellationToken)
        => Task.Run(() => Crop(sourcePath, box, destinationPath), cancellationToken);

    private static bool Crop(string sourcePath, CropBox box, string destinationPath)
    {
        using SKBitmap? source = SKBitmap.Decode(sourcePath);
        if (source is null)
        {
            return false;
        }

        // The box is clamped to the photo and keeps at least one pixel each way.
        int left = Math.Clamp((int)Math.Floor(box.X * source.Width), 0, source.Width - 1);
        int top = Math.Clamp((int)Math.Floor(box.Y * source.Height), 0, source.Height - 1);
        int right = Math.Clamp((int)Math.Ceiling((box.X + box.Width) * source.Width), left + 1, source.Width);
        int bottom = Math.Clamp((int)Math.Ceiling((box.Y + box.Height) * source.Height), top + 1, source.Height);

        using var crop = new SKBitmap();
        if (!source.ExtractSubset(crop, new SKRectI(left, top, right, bottom)))
        {
            return false;
        }

        using SKImage image = SKImage.FromBitmap(crop);
        using SKData data = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        using FileStream stream = File.Create(destinationPath);
        data.SaveTo(stream);
        return true;
    }
}
