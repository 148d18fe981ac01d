namespace MiveVo.Infrastructure;

/// <summary>
/// Settings read once at start; the pairing screen may change ServerBaseUrl before a claim.
/// </summary>
public sealed class MiveVoOptions
{
    public string ServerBaseUrl { get; set; } = string.Empty;

    /// <summary>Null or a missing file leaves the YOLO detector unavailable.</summary>
    public string? YoloModelPath { get; set; }

    /// <summary>The folder holding rus.traineddata (and eng.traineddata when present).</summary>
    public string? TessDataPath { get; set; }
}
