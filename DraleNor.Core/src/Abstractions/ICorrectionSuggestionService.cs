/*
 * Disposable contract that drives suggestions: observe or complete the current token, show
 * next-word predictions for a language, or dismiss.
 */
using DraleNor.Core.Models;

namespace DraleNor.Core.Abstractions;

public interface ICorrectionSuggestionService : IDisposable
{
    void ObserveCurrentToken();

    void CompleteCurrentToken(string word, string separator);

    void CompletePendingAcceptedToken(string separator);

    void ShowNextWordPredictions(PredictionLanguage language);

    void Dismiss();
}
