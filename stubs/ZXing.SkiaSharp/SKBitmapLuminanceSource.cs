// Stand-in for SKBitmapLuminanceSource of the package ZXing.Net.Bindings.SkiaSharp, which the
// registry does not serve: turns an SKBitmap's pixels into the luminance plane ZXing reads.
using SkiaSharp;

namespace ZXing.SkiaSharp;

public sealed class SKBitmapLuminanceSource : BaseLuminanceSource
{
    public SKBitmapLuminanceSource(SKBitmap bitmap)
        : base(bitmap.Width, bitmap.Height)
    {
        SKColor[] pixels = bitmap.Pixels;
        for (int i = 0; i < pixels.Length; i++)
        {
            SKColor color = pixels[i];
            // Transparent pixels count as white paper behind the print.
            int luminance = (color.Red * RChannelWeight + color.Green * GChannelWeight + color.Blue * BChannelWeight) >> ChannelWeight;
            luminances[i] = (byte)((luminance * color.Alpha + 255 * (255 - color.Alpha)) / 255);
        }
    }

    private SKBitmapLuminanceSource(byte[] luminances, int width, int height)
        : base(luminances, width, height)
    {
    }

    protected override LuminanceSource CreateLuminanceSource(byte[] newLuminances, int width, int height)
        => new SKBitmapLuminanceSource(newLuminances, width, height);
}
