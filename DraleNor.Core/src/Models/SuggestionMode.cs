/*
 * Suggestion modes with explicit values, plus a result that pairs one mode with its suggestions.
 */
namespace DraleNor.Core.Models;

public enum SuggestionMode
{
    Correction = 0,
    Completion = 1,
    NextWordPrediction = 2
}

public sealed record SuggestionQueryResult(
    SuggestionMode Mode,
    IReadOnlyList<CorrectionSuggestion> Suggestions);
