namespace MiveVo.Core.Domain;

/// <summary>Where one detected item stands in detection and review.</summary>
public enum DetectionStatus { Pending, AutoConfirmed, Suggested, NeedsReview, Unknown, Confirmed, Replaced, Ignored, Uploaded }

/// <summary>Capturing → Analyzing → ReadyForReview → Reviewed → Uploaded.</summary>
public enum ShelfStatus { Capturing, Analyzing, ReadyForReview, Reviewed, Uploaded }
