/*
 * Binding converter that picks a fixed brush for each ShelfStatus value, for use as a status badge
 * colour. It is one-way only.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using MiveVo.Core.Domain;

namespace MiveVo.Desktop.Converters;

public sealed class ShelfStatusToBrushConverter : IValueConverter
{
    private static readonly IBrush Capturing = new SolidColorBrush(Color.Parse("#6B7280"));
    private static readonly IBrush Analyzing = new SolidColorBrush(Color.Parse("#2563EB"));
    /// <summary>
    /// Same colour value as ConfidenceToBrushConverter.Medium.
    /// </summary>
    private static readonly IBrush Ready = new SolidColorBrush(Color.Parse("#D97706"));
    private static readonly IBrush Reviewed = new SolidColorBrush(Color.Parse("#16A34A"));
    private static readonly IBrush Uploaded = new SolidColorBrush(Color.Parse("#0F766E"));

    /// <summary>
    /// A ShelfStatus value not listed here falls back to the Capturing brush. A value that is not a
    /// ShelfStatus yields null rather than a brush, unlike the confidence converter.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is ShelfStatus s
            ? s switch
            {
                ShelfStatus.Capturing => Capturing,
                ShelfStatus.Analyzing => Analyzing,
                ShelfStatus.ReadyForReview => Ready,
                ShelfStatus.Reviewed => Reviewed,
                ShelfStatus.Uploaded => Uploaded,
                _ => Capturing
            }
            : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
