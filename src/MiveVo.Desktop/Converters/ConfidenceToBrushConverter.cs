/*
 * Maps a confidence score to one of four brushes and a matching Russian label, using
 * ConfidencePolicy thresholds checked from highest to lowest so the first floor reached wins.
 * Convert exposes the brush mapping to bindings and gives None for any non-double value.
 * ConvertBack is not supported.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using MiveVo.Core.Services;

namespace MiveVo.Desktop.Converters;

public sealed class ConfidenceToBrushConverter : IValueConverter
{
    public static readonly IBrush High = new SolidColorBrush(Color.Parse("#16A34A"));
    public static readonly IBrush Medium = new SolidColorBrush(Color.Parse("#D97706"));
    public static readonly IBrush Low = new SolidColorBrush(Color.Parse("#EA580C"));
    public static readonly IBrush None = new SolidColorBrush(Color.Parse("#DC2626"));

    /// <summary>
    /// Switch arms are tested top to bottom, and a NaN score fails every relational pattern, so it
    /// falls to None.
    /// </summary>
    public static IBrush ForConfidence(double confidence) => confidence switch
    {
        >= ConfidencePolicy.AutoConfirmFloor => High,
        >= ConfidencePolicy.SuggestFloor => Medium,
        >= ConfidencePolicy.UnknownCeiling => Low,
        _ => None
    };

    /// <summary>
    /// Uses the same thresholds as ForConfidence, so a label always matches its colour.
    /// </summary>
    public static string LabelForConfidence(double confidence) => confidence switch
    {
        >= ConfidencePolicy.AutoConfirmFloor => "Точно",
        >= ConfidencePolicy.SuggestFloor => "Похоже",
        >= ConfidencePolicy.UnknownCeiling => "Проверьте",
        _ => "Неизвестный товар"
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is double confidence ? ForConfidence(confidence) : None;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
