using System.Buffers.Binary;
using System.Text;
using DraleNor.Core.Models;
using DraleNor.Infrastructure;
using Xunit;

namespace DraleNor.Tests;

public sealed class EngineTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly AnySoftKeyboardPredictionEngine _engine;

    /// <summary>
    /// Each test has its own folder, so learned words never carry over between tests.
    /// </summary>
    public EngineTests() => _engine = new AnySoftKeyboardPredictionEngine(TestFolder.BuiltInEngine, _folder.Paths);

    public void Dispose()
    {
        _engine.Dispose();
        _folder.Dispose();
    }

    /// <summary>
    /// The typed candidate is on layout 1 and the alternative on layout 2, with default settings.
    /// </summary>
    private DetectionResult Evaluate(string typed, string typedLayout, string other, string otherLayout) =>
        _engine.EvaluateLayoutCandidates(new LayoutCandidate(typed, typedLayout, 1), new LayoutCandidate(other, otherLayout, 2), new AppSettings());

    [Fact]
    public void WordsTypedInTheWrongLayoutAreCorrected()
    {
        Assert.True(Evaluate("hgsghl", "en-US", "السلام", "ar-SA").ShouldCorrect);
        Assert.True(Evaluate("صخقمي", "ar-SA", "world", "en-US").ShouldCorrect);
    }

    [Fact]
    public void ProtectedShortAndAmbiguousWordsAreLeftAlone()
    {
        // Protected text, a two-letter word and a word valid in both layouts are all left alone;
        // only the last is reported as ambiguous.
        Assert.False(Evaluate("git", "en-US", "لهف", "ar-SA").ShouldCorrect);
        Assert.False(Evaluate("hg", "en-US", "ال", "ar-SA").ShouldCorrect);
        var ambiguous = Evaluate("high", "en-US", "اهلا", "ar-SA");
        Assert.False(ambiguous.ShouldCorrect);
        Assert.True(ambiguous.IsAmbiguous);
    }

    [Fact]
    public void CompletionsForAPrefixAndSpellingSuggestionsForATypo()
    {
        // A prefix of a known word gives completions; a typo gives corrections with the edit kind
        // named.
        var completions = _engine.GetSuggestions("wor", PredictionLanguage.English, [], 5);
        Assert.Equal(SuggestionMode.Completion, completions.Mode);
        Assert.Contains(completions.Suggestions, suggestion => suggestion.Text == "world");

        var spelling = _engine.GetSuggestions("wrold", PredictionLanguage.English, [], 5);
        Assert.Equal(SuggestionMode.Correction, spelling.Mode);
        Assert.Contains(spelling.Suggestions, suggestion => suggestion.Text == "world" && suggestion.EditKind == CorrectionEditKind.AdjacentTransposition);

        // Typed capitals are kept.
        Assert.Contains(_engine.GetSuggestions("Wor", PredictionLanguage.English, [], 5).Suggestions, suggestion => suggestion.Text == "World");
        // The capital is kept on a correction too, and the best match comes first.
        Assert.Equal("Family", _engine.GetSuggestions("Famly", PredictionLanguage.English, [], 5).Suggestions[0].Text);
    }

    [Fact]
    public void NextWordPredictionsFollowCommittedWords()
    {
        _engine.CommitWord("good", PredictionLanguage.English);
        _engine.CommitWord("night", PredictionLanguage.English);
        // Committed words form the context in order, and "night" is then predicted after "good".
        Assert.Equal(["good", "night"], _engine.Context);
        var predictions = _engine.GetNextWordSuggestions(["good"], PredictionLanguage.English, 5);
        Assert.Equal("night", predictions[0].Text);
        Assert.True(predictions[0].ObservedAfterContextCount > 0);
    }

    [Fact]
    public async Task ManualWordsPersistAndCanBeRemovedOrCleared()
    {
        Assert.False(_engine.ScoreWord("zorblax", PredictionLanguage.English).IsValid);
        // A text containing a space is refused as a manual word.
        Assert.False(await _engine.AddManualWordAsync("two words", PredictionLanguage.English));
        Assert.True(await _engine.AddManualWordAsync("Zorblax", PredictionLanguage.English));
        // The word was added capitalised but is found in lower case.
        Assert.True(_engine.ScoreWord("zorblax", PredictionLanguage.English).IsValid);
        // Flushing writes the learned word so the reloaded engine below can read it.
        await _engine.FlushLearningAsync();

        using (var reloaded = new AnySoftKeyboardPredictionEngine(TestFolder.BuiltInEngine, _folder.Paths))
        {
            Assert.True(reloaded.ScoreWord("zorblax", PredictionLanguage.English).IsValid);
            // The reload counts the word as one migrated entry.
            Assert.Equal(1, reloaded.LearningMigrationResult.MigratedEntries);
            await reloaded.RemoveLearnedWordAsync("zorblax", PredictionLanguage.English);
            Assert.False(reloaded.ScoreWord("zorblax", PredictionLanguage.English).IsValid);
        }

        using var afterRemoval = new AnySoftKeyboardPredictionEngine(TestFolder.BuiltInEngine, _folder.Paths);
        Assert.False(afterRemoval.ScoreWord("zorblax", PredictionLanguage.English).IsValid);
        // The removal is kept as a tombstone, so the word stays gone on the next load.
        Assert.Equal(1, afterRemoval.LearningMigrationResult.MigratedTombstones);
        await afterRemoval.AddManualWordAsync("سلامتك", PredictionLanguage.Arabic);
        Assert.NotEmpty(afterRemoval.LearnedEntries);
        await afterRemoval.ClearLearningAsync();
        Assert.Empty(afterRemoval.LearnedEntries);
    }

    [Fact]
    public void CorrectionFeedbackMovesTheAdjustment()
    {
        var before = Evaluate("hgsghl", "en-US", "السلام", "ar-SA").AlternativeScore;
        // Rejection lowers the alternative's score; acceptance raises it back above the rejected
        // value.
        _engine.RecordCorrectionFeedback("hgsghl", "السلام", PredictionLanguage.Arabic, accepted: false);
        var rejected = Evaluate("hgsghl", "en-US", "السلام", "ar-SA").AlternativeScore;
        Assert.True(rejected < before);
        _engine.RecordCorrectionFeedback("hgsghl", "السلام", PredictionLanguage.Arabic, accepted: true);
        Assert.True(Evaluate("hgsghl", "en-US", "السلام", "ar-SA").AlternativeScore > rejected);
    }

    /// <summary>
    /// Writes an index by the reader's layout: header, word table sorted by hash, strings, bigram
    /// and trigram groups sorted by word ids, then edges.
    /// </summary>
    private static byte[] ContextIndex(string[] words, (int First, int Second, (int Word, uint Count)[] Edges)[] bigrams, (int First, int Second, (int Word, uint Count)[] Edges)[] trigrams)
    {
        // Word ids are positions after sorting by hash, so the word table is ordered by hash. `id`
        // maps a caller's index to its id.
        var order = Enumerable.Range(0, words.Length).OrderBy(i => PretrainedContextIndex.Hash(words[i])).ToArray();
        var id = order.Select((original, index) => (original, index)).ToDictionary(pair => pair.original, pair => pair.index);
        var blob = new List<byte>();
        var wordTable = new List<byte>();
        foreach (var original in order)
        {
            var bytes = Encoding.UTF8.GetBytes(words[original]);
            // Each entry is 16 bytes: hash at 0, string offset at 8, UTF-8 length at 12; the last
            // two bytes stay zero.
            var entry = new byte[16];
            BinaryPrimitives.WriteUInt64LittleEndian(entry, PretrainedContextIndex.Hash(words[original]));
            BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(8), blob.Count);
            BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(12), (ushort)bytes.Length);
            wordTable.AddRange(entry);
            blob.AddRange(bytes);
        }

        var edges = new List<byte>();
        // Both tables share one edge list, so bigram edges come first and trigram edge starts
        // continue after them.
        List<byte> Groups((int First, int Second, (int Word, uint Count)[] Edges)[] groups)
        {
            var table = new List<byte>();
            // Groups are sorted by first id, then second id; a second of -1 marks a bigram, which
            // has no second word.
            foreach (var group in groups.OrderBy(g => id[g.First]).ThenBy(g => g.Second < 0 ? -1 : id[g.Second]))
            {
                var entry = new byte[16];
                BinaryPrimitives.WriteInt32LittleEndian(entry, id[group.First]);
                BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(4), group.Second < 0 ? -1 : id[group.Second]);
                // Each edge is 8 bytes, so Count / 8 is the index of this group's first edge.
                BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(8), edges.Count / 8);
                BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(12), group.Edges.Length);
                table.AddRange(entry);
                foreach (var (word, count) in group.Edges)
                {
                    var edge = new byte[8];
                    BinaryPrimitives.WriteInt32LittleEndian(edge, id[word]);
                    BinaryPrimitives.WriteUInt32LittleEndian(edge.AsSpan(4), count);
                    edges.AddRange(edge);
                }
            }
            return table;
        }

        var bigramTable = Groups(bigrams);
        var trigramTable = Groups(trigrams);
        // For the test data the word table starts at 64, strings at 144, the bigram table at 167,
        // the trigram table at 183 and the edges at 199, for 223 bytes in all. The edge offset is
        // not stored because edges follow the trigram table.
        var header = new byte[64];
        Encoding.ASCII.GetBytes("ALCTX1").CopyTo(header, 0);
        header[6] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(8), 1);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), words.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), bigrams.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(20), trigrams.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), edges.Count / 8);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(32), 64);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(40), 64 + wordTable.Count);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(48), 64 + wordTable.Count + blob.Count);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(56), 64 + wordTable.Count + blob.Count + bigramTable.Count);
        return [.. header, .. wordTable, .. blob, .. bigramTable, .. trigramTable, .. edges];
    }

    [Fact]
    public void PretrainedContextIndexReadsBigramsAndTrigramsAndRefusesMalformedFiles()
    {
        string[] words = ["good", "day", "night", "very", "morning"];
        // Indexes into words: good → day 5 and night 3; very good → morning 2.
        var data = ContextIndex(words,
            [(0, -1, [(1, 5), (2, 3)])],
            [(3, 0, [(4, 2)])]);
        var path = Path.Combine(_folder.Root, PretrainedContextIndex.EnglishFileName);
        File.WriteAllBytes(path, data);

        var index = PretrainedContextIndex.LoadOptional(_folder.Root, PredictionLanguage.English)!;
        // The lookup ignores case, and day (5) comes before night (3).
        Assert.Equal(["day", "night"], index.GetFollowing(["Good"], 5).Select(item => item.Word));
        var following = index.GetFollowing(["very", "good"], 5);
        // A trigram match reports context order 2.
        Assert.Equal(("morning", 2), (following[0].Word, following[0].ContextOrder));
        Assert.Equal(3u, index.FindFollowing(["good"], "night")!.Count);
        Assert.Null(index.FindFollowing(["good"], "unknown"));
        // A missing file yields null rather than an error.
        Assert.Null(PretrainedContextIndex.LoadOptional(Path.Combine(_folder.Root, "none"), PredictionLanguage.English));

        File.WriteAllBytes(Path.Combine(_folder.Root, PretrainedContextIndex.ArabicFileName), data);
        // The same bytes under the Arabic file name are refused, and so is a file cut short by
        // four bytes.
        Assert.Throws<InvalidDataException>(() => PretrainedContextIndex.LoadOptional(_folder.Root, PredictionLanguage.Arabic));
        File.WriteAllBytes(path, data[..^4]);
        Assert.Throws<InvalidDataException>(() => PretrainedContextIndex.LoadOptional(_folder.Root, PredictionLanguage.English));
    }
}
