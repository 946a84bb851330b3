/*
 * Immutable suggestion made of text, language, source, edit kind and confidence. Mode defaults to
 * Correction.
 */
namespace DraleNor.Core.Models;

public sealed record CorrectionSuggestion(
    string Text,
    CorrectionSuggestionLanguage Language,
    CorrectionSuggestionSource Source,
    CorrectionEditKind EditKind,
    double Confidence,
    SuggestionMode Mode = SuggestionMode.Correction);
