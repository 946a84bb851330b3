/*
 * Next-word prediction with a frequency, a score and an after-context count that defaults to zero.
 */
namespace DraleNor.Core.Models;

public sealed record NextWordPrediction(
    string Text,
    PredictionLanguage Language,
    int Frequency,
    double Score,
    int ObservedAfterContextCount = 0);
