namespace DraleNor.Core.Models;

/// <summary>
/// Represents a candidate from the current and opposite physical layouts.
/// </summary>
public sealed record PhysicalLayoutCandidatePair(
    LayoutCandidate Current,
    LayoutCandidate Opposite,
    PredictionLanguage CurrentLanguage,
    PredictionLanguage OppositeLanguage
);
