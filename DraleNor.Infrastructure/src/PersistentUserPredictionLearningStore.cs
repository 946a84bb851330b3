using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;
using DraleNor.Core.Services;

namespace DraleNor.Infrastructure;

/// <summary>
/// What the prediction engine learns from the user: word usage and selections, the words that
/// followed one or two previous words, correction feedback, manual words and removals. Kept in
/// memory behind one lock (the keyboard thread and the UI call at once) and flushed as JSON to
/// StoragePaths.PredictionLearning. English words are kept in lower case, so typed case makes no
/// second word.
/// </summary>
public sealed class PersistentUserPredictionLearningStore : IUserPredictionLearningStore
{
    public const int FileVersion = 1;
    private const double AcceptedAdjustment = 3;
    private const double RejectedAdjustment = -10;

    private readonly object _gate = new();
    private readonly StoragePaths _paths;
    private readonly Func<string, PredictionLanguage, bool> _isBaseWord;
    private readonly ILoggingService? _log;
    private readonly Dictionary<WordKey, WordState> _words = [];
    private readonly HashSet<WordKey> _tombstones = [];
    private readonly Dictionary<FollowerKey, FollowerState> _followers = [];
    private readonly Dictionary<CorrectionKey, double> _corrections = [];

    public PersistentUserPredictionLearningStore(
        StoragePaths paths,
        Func<string, PredictionLanguage, bool> isBaseWord,
        ILoggingService? log = null)
    {
        _paths = paths;
        _isBaseWord = isBaseWord;
        _log = log;
        MigrationResult = Load();
    }

    public event EventHandler? Changed;

    public PredictionLearningMigrationResult MigrationResult { get; }

    public IReadOnlyList<UserPredictionLearningEntry> LearnedEntries
    {
        get
        {
            lock (_gate)
                return _words.Select(pair => Entry(pair.Key, pair.Value))
                    .OrderByDescending(entry => entry.LastUsedUtc)
                    .ToArray();
        }
    }

    /// <summary>
    /// One word in one script: Arabic letters only, or English letters with inner apostrophes.
    /// </summary>
    public static bool IsValidWord(string word, PredictionLanguage language)
    {
        if (string.IsNullOrEmpty(word) || word.Length > 48) return false;
        return language == PredictionLanguage.Arabic
            ? word.All(character => char.IsLetter(character) && LanguageDetectionService.IsArabic(character))
            : word.All(character => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '\'') &&
              word[0] != '\'' && word[^1] != '\'';
    }

    public UserPredictionWordStatistics GetWordStatistics(string word, PredictionLanguage language)
    {
        lock (_gate)
        {
            if (!_words.TryGetValue(Key(word, language), out var state))
                return new UserPredictionWordStatistics(0, 0, 0, default, false, false);
            var entry = Entry(Key(word, language), state);
            return new UserPredictionWordStatistics(entry.UsageCount, entry.SelectionCount, entry.Confidence,
                entry.LastUsedUtc, entry.IsCustomWord, entry.IsEligible);
        }
    }

    public IReadOnlyList<UserPredictionLearningEntry> GetCompletions(string prefix, PredictionLanguage language, int maxResults)
    {
        var normalized = Folded(prefix, language);
        if (normalized.Length == 0 || maxResults <= 0) return [];
        lock (_gate)
            return _words.Where(pair => pair.Key.Language == language &&
                                        pair.Key.Word.Length > normalized.Length &&
                                        pair.Key.Word.StartsWith(normalized, StringComparison.Ordinal))
                .Select(pair => Entry(pair.Key, pair.Value))
                .Where(entry => entry.IsEligible)
                .OrderByDescending(entry => entry.SelectionCount)
                .ThenByDescending(entry => entry.UsageCount)
                .Take(maxResults)
                .ToArray();
    }

    /// <summary>
    /// Followers of the last two words (order 2) come before followers of the last word (order 1).
    /// </summary>
    public IReadOnlyList<UserPredictionContextObservation> GetFollowing(IReadOnlyList<string> previousWords, PredictionLanguage language, int maxResults)
    {
        var contexts = Contexts(previousWords, language);
        if (contexts.Count == 0 || maxResults <= 0) return [];
        lock (_gate)
            return _followers
                .Where(pair => pair.Key.Language == language && contexts.Contains(pair.Key.Context) &&
                               !_tombstones.Contains(new WordKey(pair.Key.Word, language)))
                .Select(pair => new UserPredictionContextObservation(pair.Key.Word, pair.Value.Count, pair.Value.LastUsedUtc, pair.Key.Context.Count(character => character == ' ') + 1))
                .OrderByDescending(observation => observation.ContextOrder)
                .ThenByDescending(observation => observation.Count)
                .DistinctBy(observation => observation.Word)
                .Take(maxResults)
                .ToArray();
    }

    public double GetCorrectionAdjustment(string source, string target, PredictionLanguage targetLanguage)
    {
        lock (_gate) return _corrections.GetValueOrDefault(CorrectionOf(source, target, targetLanguage));
    }

    /// <summary>
    /// Counts one use and the words it followed; true when the word is trusted: a base word, or a
    /// learned word that is eligible and was not removed by the user.
    /// </summary>
    public bool ObserveWord(string word, PredictionLanguage language, bool isBaseWord, IReadOnlyList<string> previousWords)
    {
        var key = Key(word, language);
        if (!IsValidWord(key.Word, language)) return false;
        bool trusted;
        lock (_gate)
        {
            if (_tombstones.Contains(key)) return isBaseWord;
            var state = Touch(key);
            state.UsageCount++;
            foreach (var context in Contexts(previousWords, language))
            {
                var followerKey = new FollowerKey(context, key.Word, language);
                var follower = _followers.GetValueOrDefault(followerKey) ?? (_followers[followerKey] = new FollowerState());
                follower.Count++;
                follower.LastUsedUtc = DateTimeOffset.UtcNow;
            }
            trusted = isBaseWord || Entry(key, state).IsEligible;
        }
        OnChanged();
        return trusted;
    }

    public void RecordSuggestionSelection(string word, PredictionLanguage language, bool isBaseWord)
    {
        var key = Key(word, language);
        if (!IsValidWord(key.Word, language)) return;
        lock (_gate)
        {
            _tombstones.Remove(key);
            Touch(key).SelectionCount++;
        }
        OnChanged();
    }

    public void RecordCorrectionFeedback(string source, string target, PredictionLanguage targetLanguage, bool accepted)
    {
        var key = CorrectionOf(source, target, targetLanguage);
        lock (_gate)
            _corrections[key] = Math.Clamp(_corrections.GetValueOrDefault(key) + (accepted ? AcceptedAdjustment : RejectedAdjustment), -40, 15);
        OnChanged();
    }

    public async Task<bool> AddManualWordAsync(string word, PredictionLanguage language, CancellationToken cancellationToken = default)
    {
        var key = Key(word, language);
        if (!IsValidWord(key.Word, language)) return false;
        lock (_gate)
        {
            _tombstones.Remove(key);
            var state = Touch(key);
            state.IsCustomWord = true;
            state.SelectionCount = Math.Max(1, state.SelectionCount);
        }
        await PersistAsync(cancellationToken);
        return true;
    }

    public async Task RemoveWordAsync(string word, PredictionLanguage language, CancellationToken cancellationToken = default)
    {
        var key = Key(word, language);
        lock (_gate)
        {
            _words.Remove(key);
            _tombstones.Add(key);
            foreach (var follower in _followers.Keys.Where(item => item.Language == language && item.Word == key.Word).ToArray())
                _followers.Remove(follower);
        }
        await PersistAsync(cancellationToken);
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _words.Clear();
            _tombstones.Clear();
            _followers.Clear();
            _corrections.Clear();
        }
        await PersistAsync(cancellationToken);
    }

    public Task FlushAsync(CancellationToken cancellationToken = default)
    {
        LearningDocument document;
        lock (_gate)
        {
            document = new LearningDocument
            {
                Version = FileVersion,
                Entries = _words.Select(pair => new WordRecord(pair.Key.Word, pair.Key.Language, pair.Value.UsageCount,
                    pair.Value.SelectionCount, pair.Value.LastUsedUtc, pair.Value.IsCustomWord)).ToList(),
                Tombstones = _tombstones.Select(key => new TombstoneRecord(key.Word, key.Language)).ToList(),
                Followers = _followers.Select(pair => new FollowerRecord(pair.Key.Context, pair.Key.Word, pair.Key.Language,
                    pair.Value.Count, pair.Value.LastUsedUtc)).ToList(),
                Corrections = _corrections.Select(pair => new CorrectionRecordEntry(pair.Key.Source, pair.Key.Target,
                    pair.Key.Language, pair.Value)).ToList(),
            };
        }
        return JsonFileStore.WriteAsync(_paths.PredictionLearning, document, cancellationToken);
    }

    public void Dispose()
    {
        Changed = null;
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        await FlushAsync(cancellationToken);
        OnChanged();
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private PredictionLearningMigrationResult Load()
    {
        var document = JsonFileStore.Read(_paths.PredictionLearning, new LearningDocument());
        int taken = 0, duplicates = 0, invalid = 0;
        foreach (var record in document.Entries)
        {
            var key = Key(record.Word, record.Language);
            if (!IsValidWord(key.Word, key.Language) || record.UsageCount < 0 || record.SelectionCount < 0) { invalid++; continue; }
            if (_words.ContainsKey(key)) { duplicates++; continue; }
            _words[key] = new WordState
            {
                UsageCount = record.UsageCount,
                SelectionCount = record.SelectionCount,
                LastUsedUtc = record.LastUsedUtc,
                IsCustomWord = record.IsCustomWord,
            };
            taken++;
        }

        foreach (var tombstone in document.Tombstones)
        {
            var key = Key(tombstone.Word, tombstone.Language);
            _words.Remove(key);
            _tombstones.Add(key);
        }

        foreach (var record in document.Followers.Where(record => IsValidWord(record.Word, record.Language) && record.Count > 0))
            _followers[new FollowerKey(record.Context, record.Word, record.Language)] = new FollowerState { Count = record.Count, LastUsedUtc = record.LastUsedUtc };
        foreach (var record in document.Corrections)
            _corrections[new CorrectionKey(record.Source, record.Target, record.Language)] = Math.Clamp(record.Adjustment, -40, 15);

        if (invalid + duplicates > 0)
            _log?.Info($"Prediction learning load skipped {invalid} invalid and {duplicates} duplicate entries.");
        return new PredictionLearningMigrationResult(document.Entries.Count, taken, duplicates, invalid, _tombstones.Count, document.Version);
    }

    private WordState Touch(WordKey key)
    {
        var state = _words.GetValueOrDefault(key) ?? (_words[key] = new WordState());
        state.LastUsedUtc = DateTimeOffset.UtcNow;
        return state;
    }

    /// <summary>
    /// Confidence grows with use and selection; base words start trusted, a manual word is certain.
    /// </summary>
    private UserPredictionLearningEntry Entry(WordKey key, WordState state)
    {
        var confidence = state.IsCustomWord
            ? 1
            : Math.Min(0.99, (_isBaseWord(key.Word, key.Language) ? 0.6 : 0.4) + state.UsageCount * 0.07 + state.SelectionCount * 0.15);
        return new UserPredictionLearningEntry(key.Word, key.Language, state.UsageCount, state.SelectionCount,
            Math.Round(confidence, 3), state.LastUsedUtc, state.IsCustomWord);
    }

    /// <summary>
    /// The normalized word in lower case (Arabic has none), as words are kept here.
    /// </summary>
    private static string Folded(string word, PredictionLanguage language) =>
        AnySoftKeyboardLexicon.Normalize(word, language).ToLowerInvariant();

    private static WordKey Key(string word, PredictionLanguage language) =>
        new(Folded(word, language), language);

    private static CorrectionKey CorrectionOf(string source, string target, PredictionLanguage language) =>
        new(source.Trim(), Folded(target, language), language);

    /// <summary>
    /// "last" for order 1 and "second-to-last last" for order 2.
    /// </summary>
    private static HashSet<string> Contexts(IReadOnlyList<string> previousWords, PredictionLanguage language)
    {
        var words = previousWords.Select(word => Folded(word, language))
            .Where(word => IsValidWord(word, language)).TakeLast(2).ToArray();
        var contexts = new HashSet<string>(StringComparer.Ordinal);
        if (words.Length > 0) contexts.Add(words[^1]);
        if (words.Length > 1) contexts.Add(words[0] + " " + words[1]);
        return contexts;
    }

    private readonly record struct WordKey(string Word, PredictionLanguage Language);
    private readonly record struct FollowerKey(string Context, string Word, PredictionLanguage Language);
    private readonly record struct CorrectionKey(string Source, string Target, PredictionLanguage Language);

    private sealed class WordState
    {
        public int UsageCount { get; set; }
        public int SelectionCount { get; set; }
        public DateTimeOffset LastUsedUtc { get; set; }
        public bool IsCustomWord { get; set; }
    }

    private sealed class FollowerState
    {
        public int Count { get; set; }
        public DateTimeOffset LastUsedUtc { get; set; }
    }

    private sealed class LearningDocument
    {
        public int Version { get; set; }
        public List<WordRecord> Entries { get; set; } = [];
        public List<TombstoneRecord> Tombstones { get; set; } = [];
        public List<FollowerRecord> Followers { get; set; } = [];
        public List<CorrectionRecordEntry> Corrections { get; set; } = [];
    }

    private sealed record WordRecord(string Word, PredictionLanguage Language, int UsageCount, int SelectionCount, DateTimeOffset LastUsedUtc, bool IsCustomWord);
    private sealed record TombstoneRecord(string Word, PredictionLanguage Language);
    private sealed record FollowerRecord(string Context, string Word, PredictionLanguage Language, int Count, DateTimeOffset LastUsedUtc);
    private sealed record CorrectionRecordEntry(string Source, string Target, PredictionLanguage Language, double Adjustment);
}
