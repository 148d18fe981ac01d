using MiveVo.Core.Ai;
using MiveVo.Core.Domain;

namespace MiveVo.Infrastructure.Ai;

/// <summary>
/// Запасной детектор: всё изображение целиком. Не требует модели и настоящей
/// детекции объектов — заготовка всё равно проходит OCR/штрихкод и каталог
/// сам отбирает кандидатов.
/// </summary>
public sealed class FullImageFallbackDetector : IObjectDetector
{
    public string Name => "Весь снимок";

    public bool IsAvailable => true;

    /// <summary>
    /// This always returns exactly one CropBox.Full, so every photo becomes a single product to
    /// match, whatever it contains.
    /// </summary>
    public Task<IReadOnlyList<CropBox>> DetectAsync(string imagePath, CancellationToken cancellationToken)
    {
        // imagePath не читается.
        return Task.FromResult<IReadOnlyList<CropBox>>(new[] { CropBox.Full });
    }
}
