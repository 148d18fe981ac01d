/*
 * Reads text lines from an image file with Tesseract and returns each line's text, its confidence
 * scaled to 0..1 and its box as fractions of the image. ReadAsync lets one read in at a time
 * through a semaphore and does the work on the thread pool. The engine is created on the first
 * read and reused after that. Russian data must be present, and English is added when its data
 * file is found too.
 */
using MiveVo.Core.Ai;
using MiveVo.Core.Domain;
using Tesseract;

namespace MiveVo.Infrastructure.Ai;

public sealed class TesseractOcrEngine : IOcrEngine, IDisposable
{
    private readonly MiveVoOptions options;
    private TesseractEngine? engine;
    private bool disposed;
    private readonly SemaphoreSlim gate = new(1, 1);

    public TesseractOcrEngine(MiveVoOptions options)
    {
        this.options = options;
    }

    public string Name => "Tesseract OCR";

    public bool IsAvailable => options.TessDataPath is { Length: > 0 } path
        && File.Exists(Path.Combine(path, "rus.traineddata"));

    public async Task<IReadOnlyList<OcrBlock>> ReadAsync(string imagePath, CancellationToken cancellationToken)
    {
        // A disposed engine or missing language data gives an empty list rather than an error.
        if (disposed || !IsAvailable)
        {
            return Array.Empty<OcrBlock>();
        }

        // The single-slot gate keeps the shared engine, and its creation in ReadCore, to one read
        // at a time.
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await Task.Run(() => ReadCore(imagePath, cancellationToken), cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        engine?.Dispose();
        engine = null;
        gate.Dispose();
    }

    private IReadOnlyList<OcrBlock> ReadCore(string imagePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        TesseractEngine tesseract = engine ??= CreateEngine();
        using Pix pix = Pix.LoadFromFile(imagePath);
        using Page page = tesseract.Process(pix);
        var blocks = new List<OcrBlock>();
        using ResultIterator iterator = page.GetIterator();
        iterator.Begin();
        // Begin already sits on the first line, hence do/while. A continue here still reaches the
        // Next call in the loop condition, so blank lines are skipped without stalling.
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? text = iterator.GetText(PageIteratorLevel.TextLine);
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Tesseract reports 0 to 100, so 87 becomes 0.87; the clamp keeps the result within
            // 0..1.
            double confidence = Math.Clamp(iterator.GetConfidence(PageIteratorLevel.TextLine) / 100.0, 0, 1);
            CropBox location = CropBox.Full;
            if (iterator.TryGetBoundingBox(PageIteratorLevel.TextLine, out Rect rect) && pix.Width > 0 && pix.Height > 0)
            {
                // Pixel corners become a fraction-based x, y, width and height. Example: X1 100
                // and X2 300 on a 1000-pixel-wide image give x 0.1 and width 0.2.
                location = new CropBox(
                    (double)rect.X1 / pix.Width,
                    (double)rect.Y1 / pix.Height,
                    (double)(rect.X2 - rect.X1) / pix.Width,
                    (double)(rect.Y2 - rect.Y1) / pix.Height);
            }

            blocks.Add(new OcrBlock(text.Trim(), confidence, location));
        }
        while (iterator.Next(PageIteratorLevel.TextLine));
        return blocks;
    }

    private TesseractEngine CreateEngine()
    {
        string dataPath = options.TessDataPath!;
        // Loads both languages when the English data exists, and Russian alone otherwise.
        string languages = File.Exists(Path.Combine(dataPath, "eng.traineddata")) ? "rus+eng" : "rus";
        return new TesseractEngine(dataPath, languages, EngineMode.LstmOnly);
    }
}
