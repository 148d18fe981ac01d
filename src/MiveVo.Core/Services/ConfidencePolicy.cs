/*
 * Maps a detection confidence to a status using fixed thresholds; an item with no candidates is
 * always Unknown.
 */
using MiveVo.Core.Domain;

namespace MiveVo.Core.Services;

public static class ConfidencePolicy
{
    public const double AutoConfirmFloor = 0.95;
    public const double SuggestFloor = 0.80;
    public const double UnknownCeiling = 0.50;

    public static DetectionStatus Classify(double confidence, bool hasCandidates)
    {
        if (!hasCandidates || confidence < UnknownCeiling)
            return DetectionStatus.Unknown;

        if (confidence >= AutoConfirmFloor)
            return DetectionStatus.AutoConfirmed;

        // Confidence is between 0.50 and 0.95 here: 0.85 gives Suggested and 0.60 gives
        // NeedsReview.
        return confidence >= SuggestFloor ? DetectionStatus.Suggested : DetectionStatus.NeedsReview;
    }
}
