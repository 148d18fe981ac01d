/*
 * Converts a ShelfStatus to its Russian display text for one-way bindings.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using MiveVo.Core.Domain;

namespace MiveVo.Desktop.Converters;

public sealed class ShelfStatusToTextConverter : IValueConverter
{
    /// <summary>
    /// A ShelfStatus value not listed here shows its enum name through ToString. Input that is not
    /// a ShelfStatus yields null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is ShelfStatus s
            ? s switch
            {
                ShelfStatus.Capturing => "Съёмка",
                ShelfStatus.Analyzing => "Анализ…",
                ShelfStatus.ReadyForReview => "Готово к проверке",
                ShelfStatus.Reviewed => "Проверено",
                ShelfStatus.Uploaded => "Загружено",
                _ => s.ToString()
            }
            : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
