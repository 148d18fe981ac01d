/*
 * Renders a white 1280×640 PNG with products side by side, each as its name in black text and,
 * when a barcode is given, EAN-13 bars beneath it. The file gets a random name in the given folder
 * and its full path is returned.
 */
using SkiaSharp;
using ZXing;

namespace MiveVo.Tests;

/// <summary>Draws shelf photos for the tests: 1280×640, one product per half, name over barcode.</summary>
public static class ShelfPhotos
{
    public const string TessData = "/usr/share/tesseract-ocr/5/tessdata";

    public static string Draw(string folder, params (string Name, string? Barcode)[] products)
    {
        using var bitmap = new SKBitmap(1280, 640);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true, TextSize = 44, Typeface = SKTypeface.FromFamilyName("DejaVu Sans") })
        {
            canvas.Clear(SKColors.White);
            for (var i = 0; i < products.Length; i++)
            {
                // Each product gets a 640-pixel half: the second starts at x 700, while a third
                // would start at 1340, past the right edge.
                var left = 60 + 640 * i;
                canvas.DrawText(products[i].Name, left, 160, paint);
                if (products[i].Barcode is { } code)
                {
                    // One column per module, three pixels wide, as tall as the bars.
                    var matrix = new MultiFormatWriter().encode(code, BarcodeFormat.EAN_13, 0, 0);
                    for (var x = 0; x < matrix.Width; x++)
                    {
                        // Row 0 of the matrix is read as the bar pattern; each set module becomes
                        // a black 3×160 bar.
                        if (matrix[x, 0])
                        {
                            canvas.DrawRect(left + 40 + x * 3, 260, 3, 160, paint);
                        }
                    }
                }
            }
        }

        var path = Path.Combine(folder, $"shelf-{Guid.NewGuid():N}.png");
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
