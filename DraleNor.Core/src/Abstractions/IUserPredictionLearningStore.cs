/*
 * Disposable store of per-user prediction learning, keyed by word and PredictionLanguage. Reads
 * return word statistics, completions for a prefix, words that follow a sequence of previous
 * words, and an adjustment for a source-target correction pair. Writes of observed words,
 * suggestion selections and correction feedback are synchronous. Manual additions, removals,
 * clearing and flushing are asynchronous and cancellable, and Changed is exposed for observers.
 */
using DraleNor.Core.Models;

namespace DraleNor.Core.Abstractions;

public interface IUserPredictionLearningStore : IDisposable
{
    event EventHandler? Changed;

    IReadOnlyList<UserPredictionLearningEntry> LearnedEntries { get; }

    PredictionLearningMigrationResult MigrationResult { get; }

    UserPredictionWordStatistics GetWordStatistics(string word, PredictionLanguage language);

    IReadOnlyList<UserPredictionLearningEntry> GetCompletions(
        string prefix,
        PredictionLanguage language,
        int maxResults);

    IReadOnlyList<UserPredictionContextObservation> GetFollowing(
        IReadOnlyList<string> previousWords,
        PredictionLanguage language,
        int maxResults);

    double GetCorrectionAdjustment(
        string source,
        string target,
        PredictionLanguage targetLanguage);

    /// <summary>
    /// ObserveWord takes the preceding words together with the word itself and an isBaseWord flag,
    /// and it reports its outcome as a bool.
    /// </summary>
    bool ObserveWord(
        string word,
        PredictionLanguage language,
        bool isBaseWord,
        IReadOnlyList<string> previousWords);

    void RecordSuggestionSelection(string word, PredictionLanguage language, bool isBaseWord);

    void RecordCorrectionFeedback(
        string source,
        string target,
        PredictionLanguage targetLanguage,
        bool accepted);

    Task<bool> AddManualWordAsync(
        string word,
        PredictionLanguage language,
        CancellationToken cancellationToken = default);

    Task RemoveWordAsync(
        string word,
        PredictionLanguage language,
        CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);

    Task FlushAsync(CancellationToken cancellationToken = default);
}
