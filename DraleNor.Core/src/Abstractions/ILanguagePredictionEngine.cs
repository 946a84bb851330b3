/*
 * Disposable contract for the prediction engine. It scores words, weighs two layout candidates
 * against each other, and returns suggestions and next-word predictions for each language. It also
 * records words the user commits, suggestions the user selects, and corrections the user accepts
 * or rejects. It exposes learned entries and a migration result, and it raises LearningChanged.
 * Learned words are added, removed, cleared and flushed asynchronously with optional cancellation,
 * and LearningEnabled can be set at runtime.
 */
using DraleNor.Core.Models;

namespace DraleNor.Core.Abstractions;

public interface ILanguagePredictionEngine : IDisposable
{
    IReadOnlyList<string> Context { get; }

    IReadOnlyList<UserPredictionLearningEntry> LearnedEntries { get; }

    PredictionLearningMigrationResult LearningMigrationResult { get; }

    bool LearningEnabled { get; set; }

    event EventHandler? LearningChanged;

    PredictionWordScore ScoreWord(string word, PredictionLanguage language, IReadOnlyList<string>? context = null);

    /// <summary>
    /// Compares the source layout candidate with the alternative and returns a DetectionResult. The
    /// caller supplies the settings and may supply context.
    /// </summary>
    DetectionResult EvaluateLayoutCandidates(
        LayoutCandidate source,
        LayoutCandidate alternative,
        AppSettings settings,
        IReadOnlyList<string>? context = null);

    SuggestionQueryResult GetSuggestions(
        string currentWord,
        PredictionLanguage language,
        IReadOnlyList<string> context,
        int maxResults);

    IReadOnlyList<NextWordPrediction> GetNextWordSuggestions(
        IReadOnlyList<string> previousWords,
        PredictionLanguage language,
        int maxResults);

    PredictionCommitResult CommitWord(string word, PredictionLanguage language);

    /// <summary>
    /// Unlike CommitWord, this call takes both the original source text and the final word it was
    /// corrected to.
    /// </summary>
    PredictionCommitResult CommitAutomaticCorrection(string source, string finalWord, PredictionLanguage language);

    void RecordSuggestionSelection(string word, PredictionLanguage language);

    void RecordCorrectionFeedback(string source, string target, PredictionLanguage targetLanguage, bool accepted);

    Task<bool> AddManualWordAsync(
        string word,
        PredictionLanguage language,
        CancellationToken cancellationToken = default);

    Task RemoveLearnedWordAsync(
        string word,
        PredictionLanguage language,
        CancellationToken cancellationToken = default);

    Task ClearLearningAsync(CancellationToken cancellationToken = default);

    Task FlushLearningAsync(CancellationToken cancellationToken = default);

    void ResetContext();
}
