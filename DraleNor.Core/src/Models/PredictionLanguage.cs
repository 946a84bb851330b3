/*
 * Prediction languages with explicit values: Arabic is 0 and English is 1.
 */
namespace DraleNor.Core.Models;

public enum PredictionLanguage
{
    Arabic = 0,
    English = 1
}
