/*
 * Finds objects in an image file with a YOLO-style ONNX model and returns their boxes as fractions
 * of the image size. Detect decodes the image, letterboxes it into a 640×640 RGB tensor, runs the
 * model, reads the output in either of two tensor layouts, drops overlapping boxes with
 * non-maximum suppression, then maps the rest back onto the original image. The inference session
 * is created on first use and shared by later calls, and one lock guards its creation, its use and
 * its disposal. Any failure other than cancellation gives an empty list.
 */
using MiveVo.Core.Ai;
using MiveVo.Core.Domain;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace MiveVo.Infrastructure.Ai;

public sealed class OnnxYoloObjectDetector : IObjectDetector, IDisposable
{
    private const int InputSize = 640;
    private const float ConfidenceFloor = 0.35f;
    private const float NmsIouThreshold = 0.45f;

    private readonly MiveVoOptions options;
    private InferenceSession? session;
    private bool disposed;
    private readonly object sessionGate = new();

    public OnnxYoloObjectDetector(MiveVoOptions options)
    {
        this.options = options;
    }

    public string Name => "Нейросеть YOLO";

    /// <summary>
    /// Only checks that the path is set and the file exists; the model is not loaded here, so an
    /// unreadable model still counts as available and later makes Detect return an empty list.
    /// </summary>
    public bool IsAvailable => options.YoloModelPath is { Length: > 0 } path && File.Exists(path);

    public Task<IReadOnlyList<CropBox>> DetectAsync(string imagePath, CancellationToken cancellationToken)
        => Task.Run(() => Detect(imagePath, cancellationToken), cancellationToken);

    public void Dispose()
    {
        // Under the gate, so a run in progress finishes before its session is freed.
        lock (sessionGate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            session?.Dispose();
            session = null;
        }
    }

    private IReadOnlyList<CropBox> Detect(string imagePath, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is checked before decoding and again before inference, but not while
            // the model runs.
            cancellationToken.ThrowIfCancellationRequested();
            using SKBitmap bitmap = SKBitmap.Decode(imagePath);
            if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
            {
                return Array.Empty<CropBox>();
            }

            // The longer side is scaled to 640 and the shorter side is centred with padding.
            // Example: 1280×720 gives scale 0.5, a 640×360 image, padX 0 and padY 140.
            float scale = Math.Min(InputSize / (float)bitmap.Width, InputSize / (float)bitmap.Height);
            int scaledWidth = Math.Max(1, (int)Math.Round(bitmap.Width * scale));
            int scaledHeight = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
            float padX = (InputSize - scaledWidth) / 2f;
            float padY = (InputSize - scaledHeight) / 2f;
            DenseTensor<float> tensor = BuildInputTensor(bitmap, scaledWidth, scaledHeight, padX, padY);

            cancellationToken.ThrowIfCancellationRequested();
            List<Detection> detections;
            lock (sessionGate)
            {
                InferenceSession inferenceSession = GetSession();
                // The tensor is fed to the model's first declared input, and only the first output
                // is read below.
                string inputName = inferenceSession.InputMetadata.Keys.First();
                using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results =
                    inferenceSession.Run([NamedOnnxValue.CreateFromTensor(inputName, tensor)]);
                detections = ApplyNms(ParseDetections(results.First().AsTensor<float>()));
            }

            var boxes = new List<CropBox>(detections.Count);
            foreach (Detection detection in detections)
            {
                // Undoes the letterbox: subtract the padding, divide by the scale to get original
                // pixels, then divide by the image size. Example with 1280×720: a model y of 320
                // becomes (320 − 140) / 0.5 / 720 = 0.5.
                float nx1 = Math.Clamp((detection.X1 - padX) / scale / bitmap.Width, 0f, 1f);
                float ny1 = Math.Clamp((detection.Y1 - padY) / scale / bitmap.Height, 0f, 1f);
                float nx2 = Math.Clamp((detection.X2 - padX) / scale / bitmap.Width, 0f, 1f);
                float ny2 = Math.Clamp((detection.Y2 - padY) / scale / bitmap.Height, 0f, 1f);
                // Boxes under 0.5% of the image in either direction after clamping, such as ones
                // lying wholly in the padding, are dropped.
                if (nx2 - nx1 < 0.005f || ny2 - ny1 < 0.005f)
                {
                    continue;
                }

                boxes.Add(new CropBox(nx1, ny1, nx2 - nx1, ny2 - ny1));
            }

            return boxes;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Decode, model and parsing errors, including use after Dispose, are reported as no
            // detections.
            return Array.Empty<CropBox>();
        }
    }

    private static DenseTensor<float> BuildInputTensor(SKBitmap bitmap, int scaledWidth, int scaledHeight, float padX, float padY)
    {
        // Padding is filled with grey 114. The pixels are then written as planar RGB channels
        // scaled to 0..1, in row-major order, so index i maps to row i / 640 and column i % 640.
        using var letterboxed = new SKBitmap(new SKImageInfo(InputSize, InputSize, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(letterboxed))
        {
            canvas.Clear(new SKColor(114, 114, 114));
            canvas.DrawBitmap(bitmap, SKRect.Create(padX, padY, scaledWidth, scaledHeight));
        }

        var tensor = new DenseTensor<float>([1, 3, InputSize, InputSize]);
        SKColor[] pixels = letterboxed.Pixels;
        for (int i = 0; i < pixels.Length; i++)
        {
            int y = i / InputSize;
            int x = i % InputSize;
            SKColor color = pixels[i];
            tensor[0, 0, y, x] = color.Red / 255f;
            tensor[0, 1, y, x] = color.Green / 255f;
            tensor[0, 2, y, x] = color.Blue / 255f;
        }

        return tensor;
    }

    private static List<Detection> ParseDetections(Tensor<float> output)
    {
        int[] dims = output.Dimensions.ToArray();
        if (dims.Length != 3 || dims[0] != 1)
        {
            return new List<Detection>();
        }

        // The output is taken to be either [1, attributes, boxes] or [1, boxes, attributes], and
        // the smaller dimension counts as attributes. Example: [1, 84, 8400] gives 84 attributes
        // for each of 8400 boxes.
        bool attributesFirst = dims[1] < dims[2];
        int attributeCount = attributesFirst ? dims[1] : dims[2];
        int boxCount = attributesFirst ? dims[2] : dims[1];
        if (attributeCount < 5)
        {
            return new List<Detection>();
        }

        // An objectness column at index 4 is assumed only in the boxes-first layout when there are
        // not 84 attributes. Example: [1, 25200, 85] has class scores from index 5, and its score
        // is objectness times the best class score.
        bool hasObjectness = !attributesFirst && attributeCount != 84 && attributeCount >= 6;
        int classStart = hasObjectness ? 5 : 4;
        DenseTensor<float>? dense = output as DenseTensor<float>;
        float[] data = dense is not null ? dense.Buffer.ToArray() : output.ToArray();

        float Get(int box, int attribute) => attributesFirst
            ? data[attribute * boxCount + box]
            : data[box * attributeCount + attribute];

        var detections = new List<Detection>();
        for (int box = 0; box < boxCount; box++)
        {
            // Because the best score starts at 0, a box whose class scores are all negative scores
            // 0 and is dropped by the floor.
            float best = 0f;
            for (int attr = classStart; attr < attributeCount; attr++)
            {
                float value = Get(box, attr);
                if (value > best)
                {
                    best = value;
                }
            }

            float score = hasObjectness ? Get(box, 4) * best : best;
            if (score < ConfidenceFloor)
            {
                continue;
            }

            // The first four attributes are centre x, centre y, width and height in 640-pixel
            // input space; they are turned into corner coordinates.
            float cx = Get(box, 0);
            float cy = Get(box, 1);
            float width = Get(box, 2);
            float height = Get(box, 3);
            if (width <= 0 || height <= 0)
            {
                continue;
            }

            detections.Add(new Detection(cx - width / 2f, cy - height / 2f, cx + width / 2f, cy + height / 2f, score));
        }

        return detections;
    }

    private static List<Detection> ApplyNms(List<Detection> detections)
    {
        // Greedy suppression that sorts the caller's list in place, highest score first. A
        // candidate is kept only if its IoU with every box already kept is at most 0.45. Classes
        // are not stored, so overlapping boxes of different classes also suppress each other.
        detections.Sort((a, b) => b.Score.CompareTo(a.Score));
        var kept = new List<Detection>();
        foreach (Detection candidate in detections)
        {
            bool suppressed = false;
            foreach (Detection already in kept)
            {
                if (IoU(candidate, already) > NmsIouThreshold)
                {
                    suppressed = true;
                    break;
                }
            }

            if (!suppressed)
            {
                kept.Add(candidate);
            }
        }

        return kept;
    }

    private static float IoU(in Detection a, in Detection b)
    {
        float ix = MathF.Max(0f, MathF.Min(a.X2, b.X2) - MathF.Max(a.X1, b.X1));
        float iy = MathF.Max(0f, MathF.Min(a.Y2, b.Y2) - MathF.Max(a.Y1, b.Y1));
        float inter = ix * iy;
        float union = (a.X2 - a.X1) * (a.Y2 - a.Y1) + (b.X2 - b.X1) * (b.Y2 - b.Y1) - inter;
        // Example: two 10×10 boxes offset by 5 along x share 50 of a 150 union, so IoU is 0.33 and
        // both survive suppression.
        return union > 0f ? inter / union : 0f;
    }

    private InferenceSession GetSession()
    {
        // Detect already holds this lock when it calls here, and C# locks are re-entrant. After
        // Dispose this throws, which Detect turns into an empty result.
        lock (sessionGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return session ??= new InferenceSession(options.YoloModelPath!);
        }
    }

    /// <summary>
    /// Corner coordinates in 640-pixel input space plus the confidence score.
    /// </summary>
    private readonly record struct Detection(float X1, float Y1, float X2, float Y2, float Score);
}
