using DraleNor.Core.Models;
using DraleNor.Core.Services;
using Xunit;

namespace DraleNor.Tests;

public sealed class CoreTests
{
    /// <summary>
    /// The Assert.Same checks below rely on this single instance, because a failed parse returns
    /// the fallback itself.
    /// </summary>
    private static readonly HotkeyGesture Fallback = new(true, true, false, 0x20);

    [Fact]
    public void HotkeyGestureParsesModifiersInAnyOrderAndFallsBack()
    {
        // Modifier names ignore case and may come before or after the key.
        Assert.Equal(new HotkeyGesture(true, true, true, 0x50), HotkeyGesture.Parse("shift+P+ALT+control", Fallback));
        Assert.Equal(new HotkeyGesture(false, true, false, 0x74), HotkeyGesture.Parse("Alt+F5", Fallback));
        // An unknown key name, a missing key and blank text all return the fallback instance
        // itself, not an equal copy.
        Assert.Same(Fallback, HotkeyGesture.Parse("Ctrl+Alt+Banana", Fallback));
        Assert.Same(Fallback, HotkeyGesture.Parse("Ctrl+Alt", Fallback));
        Assert.Same(Fallback, HotkeyGesture.Parse(" ", Fallback));
        var undo = HotkeyGesture.Parse("Ctrl+Alt+Backspace", Fallback);
        // Modifiers must match exactly: an extra modifier fails just as a missing one does.
        Assert.True(undo.Matches(0x08, true, true, false));
        Assert.False(undo.Matches(0x08, true, true, true));
        Assert.False(undo.Matches(0x08, true, false, false));
    }

    [Fact]
    public void CaretContextClassifierPicksTheNearestLetter()
    {
        // "سلام hello" is 10 characters long, so caret 10 is the end and 'o' is the nearest
        // letter.
        Assert.Equal(ContextLanguage.English, CaretContextClassifier.Classify("سلام hello", 10));
        // Caret 7 sits just before 'س' (distance 1), while 'o' is three places back, so Arabic
        // wins.
        Assert.Equal(ContextLanguage.Arabic, CaretContextClassifier.Classify("hello  سلام", 7));
        // Equal distance: the text before the caret wins.
        Assert.Equal(ContextLanguage.Arabic, CaretContextClassifier.Classify("س", "a"));
        Assert.Equal(ContextLanguage.English, CaretContextClassifier.Classify("a", "س"));
        // A line break stops the search on that side.
        Assert.Equal(ContextLanguage.English, CaretContextClassifier.Classify("سلام\n  ", " hi"));
        Assert.Equal(ContextLanguage.Unknown, CaretContextClassifier.Classify("سلام\n", "\nhi"));
    }

    [Fact]
    public void CaretContextClassifierEditableRulesAndPlaceholders()
    {
        // A false first argument yields Unknown even with English text on both sides.
        Assert.Equal(ContextLanguage.Unknown, CaretContextClassifier.ClassifyEditableContext(false, "hello", "hello", ""));
        Assert.Equal(ContextLanguage.Unknown, CaretContextClassifier.ClassifyEditableContext(true, "", "hello", ""));
        // A null second argument lets the field text decide.
        Assert.Equal(ContextLanguage.English, CaretContextClassifier.ClassifyEditableContext(true, null, "hello", ""));
        // The caret side names Arabic, but the field holds none: the other language wins.
        Assert.Equal(ContextLanguage.English, CaretContextClassifier.ClassifyEditableContext(true, "hello", "سلام", ""));
        // With no letters anywhere there is nothing to classify.
        Assert.Equal(ContextLanguage.Unknown, CaretContextClassifier.ClassifyEditableContext(true, "123", "", ""));

        // Whitespace runs are collapsed and case is ignored when comparing against the placeholder
        // list.
        Assert.True(CaretContextClassifier.IsAccessiblePlaceholder(null, "", "  Search   mail ", ["search mail"]));
        // Any text in the second argument rules out a placeholder.
        Assert.False(CaretContextClassifier.IsAccessiblePlaceholder("Search mail", "x", "Search mail", ["Search mail"]));
        Assert.False(CaretContextClassifier.IsAccessiblePlaceholder("Search mail", "", "Search mail", ["Find"]));
    }

    /// <summary>
    /// Items differ only in text and mode; language, source, edit kind and confidence are shared.
    /// </summary>
    private static CorrectionSuggestion Item(string text, SuggestionMode mode) =>
        new(text, CorrectionSuggestionLanguage.English, CorrectionSuggestionSource.AnySoftKeyboard, CorrectionEditKind.MissingCharacter, 0.5, mode);

    private static CorrectionSuggestionSelection Selection(int count, SuggestionMode mode)
    {
        var selection = new CorrectionSuggestionSelection();
        // Items are named w0, w1, … so tests can check which ones are selected or visible.
        selection.Show(Enumerable.Range(0, count).Select(i => Item("w" + i, mode)).ToArray());
        return selection;
    }

    [Fact]
    public void SuggestionSelectionEntryKeyFollowsLanguageAndTabWorksOnlyOnCompletionLists()
    {
        var selection = Selection(3, SuggestionMode.Correction);
        // In Correction mode Tab does nothing.
        Assert.Equal(SuggestionKeyResult.NotHandled, selection.Handle(0x09, CorrectionSuggestionLanguage.English));
        // For English the left arrow is not the entry key.
        Assert.Equal(SuggestionKeyResult.NotHandled, selection.Handle(0x25, CorrectionSuggestionLanguage.English));
        // The right arrow enters the list at index 0, and Enter then accepts.
        Assert.Equal(SuggestionKeyResult.Handled, selection.Handle(0x27, CorrectionSuggestionLanguage.English));
        Assert.Equal(0, selection.SelectedIndex);
        Assert.Equal(SuggestionKeyResult.Accepted, selection.Handle(0x0D, CorrectionSuggestionLanguage.English));

        var arabic = Selection(3, SuggestionMode.Correction);
        // For Arabic the entry arrow is mirrored: right is ignored and left enters. Escape
        // dismisses.
        Assert.Equal(SuggestionKeyResult.NotHandled, arabic.Handle(0x27, CorrectionSuggestionLanguage.Arabic));
        Assert.Equal(SuggestionKeyResult.Handled, arabic.Handle(0x25, CorrectionSuggestionLanguage.Arabic));
        Assert.Equal(SuggestionKeyResult.Dismissed, arabic.Handle(0x1B, CorrectionSuggestionLanguage.Arabic));

        foreach (var mode in new[] { SuggestionMode.Completion, SuggestionMode.NextWordPrediction })
        {
            var list = Selection(3, mode);
            // On completion and prediction lists Tab accepts the first item without entering the
            // list.
            Assert.Equal(SuggestionKeyResult.Accepted, list.Handle(0x09, CorrectionSuggestionLanguage.English));
            Assert.Equal("w0", list.Selected?.Text);
        }
    }

    [Fact]
    public void SuggestionSelectionWrapsAndKeepsTheSelectionInView()
    {
        var selection = Selection(8, SuggestionMode.Completion);
        // With eight items and three visible, items are hidden below from the start.
        Assert.True(selection.HasHiddenItemsBelow);
        selection.Handle(0x27, CorrectionSuggestionLanguage.English);
        // Up from index 0 wraps to the last item, 7, and the viewport starts at 8 − 3 = 5 to show
        // it.
        selection.Handle(0x26, CorrectionSuggestionLanguage.English);
        Assert.Equal(7, selection.SelectedIndex);
        Assert.Equal(5, selection.ViewportStartIndex);
        Assert.True(selection.HasHiddenItemsAbove);
        Assert.False(selection.HasHiddenItemsBelow);
        // Down from the last item wraps to 0 and scrolls the viewport back to the top.
        selection.Handle(0x28, CorrectionSuggestionLanguage.English);
        Assert.Equal(0, selection.SelectedIndex);
        Assert.Equal(0, selection.ViewportStartIndex);
        Assert.Equal(["w0", "w1", "w2"], selection.VisibleSuggestions.Select(s => s.Text));
    }

    [Fact]
    public void SuggestionSelectionScrollClamps()
    {
        var selection = Selection(5, SuggestionMode.Correction);
        // Before the list is entered, Scroll moves only the viewport. It stops at 0 and at 5 − 3 =
        // 2, and returns false when nothing moves.
        Assert.False(selection.Scroll(-1));
        Assert.True(selection.Scroll(1));
        Assert.True(selection.Scroll(3));
        Assert.False(selection.Scroll(1));
        Assert.Equal(2, selection.ViewportStartIndex);

        // Entering the list brings the viewport back to the selection at 0. From then on Scroll
        // moves the selection.
        selection.Handle(0x27, CorrectionSuggestionLanguage.English);
        Assert.Equal(0, selection.ViewportStartIndex);
        Assert.False(selection.Scroll(-1));
        Assert.True(selection.Scroll(1));
        Assert.Equal(1, selection.SelectedIndex);
        // An empty selection never scrolls.
        Assert.False(new CorrectionSuggestionSelection().Scroll(1));
    }

    [Fact]
    public void NextWordAndCompletionPolicies()
    {
        var predictions = new[]
        {
            new NextWordPrediction("Day", PredictionLanguage.English, 10, 40, 2),
            new NextWordPrediction("day", PredictionLanguage.English, 10, 90, 1),
            new NextWordPrediction("night", PredictionLanguage.English, 10, 500, 3),
            new NextWordPrediction("never", PredictionLanguage.English, 10, 99, 0),
        };
        // "Day" (last value 2) replaces its case duplicate "day" (1), and "never", the one entry
        // whose last value is 0, is left out. A limit of 0 gives nothing.
        var created = NextWordSuggestionPolicy.Create(predictions, PredictionLanguage.English, 5);
        Assert.Equal(["night", "Day"], created.Select(s => s.Text));
        Assert.All(created, s => Assert.Equal(SuggestionMode.NextWordPrediction, s.Mode));
        // The first suggestion's confidence is 0.99 here.
        Assert.Equal(0.99, created[0].Confidence);
        Assert.Empty(NextWordSuggestionPolicy.Create(predictions, PredictionLanguage.English, 0));

        // The prefix match ignores case and the suffix is taken from the suggestion: "HEL" leaves
        // "lo".
        Assert.True(CompletionAcceptancePolicy.TryGetMissingSuffix("HEL", "hello", CorrectionSuggestionLanguage.English, out var suffix));
        Assert.Equal("lo", suffix);
        // There is no suffix when the word is already complete, when nothing is typed, or when the
        // typed text appears only inside the suggestion.
        Assert.False(CompletionAcceptancePolicy.TryGetMissingSuffix("hello", "hello", CorrectionSuggestionLanguage.English, out _));
        Assert.False(CompletionAcceptancePolicy.TryGetMissingSuffix("", "hello", CorrectionSuggestionLanguage.English, out _));
        Assert.False(CompletionAcceptancePolicy.TryGetMissingSuffix("سل", "مسلم", CorrectionSuggestionLanguage.Arabic, out _));
        // Space (0x20) dismisses the suggestions; a letter key (0x41) does not.
        Assert.True(SuggestionDismissalPolicy.ShouldDismissForKey(0x20));
        Assert.False(SuggestionDismissalPolicy.ShouldDismissForKey(0x41));
        Assert.True(SuggestionDismissalPolicy.ContextMatches(1, 0, 1, 7));
        Assert.False(SuggestionDismissalPolicy.ContextMatches(1, 2, 1, 7));
    }

    /// <summary>
    /// Every helper key is a key-down with all flags false, on layout 1.
    /// </summary>
    private static HookEvent Key(uint virtualKey) => new(HookEventKind.KeyDown, virtualKey, 0, false, false, false, false, 0, 1);

    private static CompletedWord? Type(KeystrokeBufferService buffer, string text)
    {
        CompletedWord? last = null;
        foreach (var character in text)
        {
            // The upper-case character code serves as the virtual key. `?? last` keeps an earlier
            // completed word when later keys complete nothing.
            last = buffer.Process(Key(char.ToUpperInvariant(character)), character.ToString()) ?? last;
        }

        return last;
    }

    [Fact]
    public void KeystrokeBufferCompletesWordsOnSeparators()
    {
        var buffer = new KeystrokeBufferService();
        // Leading separators complete no word.
        Assert.Null(Type(buffer, "  hex"));
        // Backspace drops the last stroke, leaving "he".
        buffer.Process(Key(0x08), null);
        Assert.Equal(2, buffer.SnapshotCurrent()!.Strokes.Count);
        // "he" plus "llo" makes five strokes, and the space ends the word as its separator text.
        var word = Type(buffer, "llo ");
        Assert.Equal(5, word!.Strokes.Count);
        Assert.Equal(" ", word.SeparatorText);
        Assert.Same(word, buffer.LastCompleted);
        Assert.Null(buffer.SnapshotCurrent());

        Type(buffer, "abc");
        // An arrow key discards the buffer, so the next space completes nothing.
        buffer.Process(Key(0x25), null);
        Assert.Equal(0, buffer.Count);
        Assert.Null(Type(buffer, " "));
        // Keys this program injected are not buffered.
        buffer.Process(Key(0x41) with { InjectedByDraleNor = true }, "a");
        Assert.Equal(0, buffer.Count);
    }

    [Fact]
    public void KeystrokeBufferKeepsMappedAndPreservedSeparators()
    {
        // ";" continues a dictionary mapping: it stays inside the word.
        var mapped = new KeystrokeBufferService(text => "ugd;l".StartsWith(text));
        var word = Type(mapped, "ugd;l ");
        Assert.Equal(5, word!.Strokes.Count);

        // A preserved separator followed by another separator ends the word at the preserved one.
        var preserved = new KeystrokeBufferService(shouldPreservePhysicalSeparator: strokes => strokes[^1].VirtualKey == ',');
        var deferred = Type(preserved, "ab, ");
        // The word keeps two strokes, and the comma moves into the separator text together with
        // the space.
        Assert.Equal(2, deferred!.Strokes.Count);
        Assert.Equal(", ", deferred.SeparatorText);
        // A letter after it makes it part of the word again.
        Assert.Equal(4, Type(preserved, "ab,c ")!.Strokes.Count);
    }

    [Fact]
    public void SmartCursorLanguageStateRemembersTheLastKnownLanguage()
    {
        var state = new SmartCursorLanguageState();
        // Unknown is returned only until a language has been seen. Unavailable still gives Unknown
        // but leaves the remembered language in place.
        Assert.Equal(ContextLanguage.Unknown, state.Resolve(CaretContextDetection.Editable(ContextLanguage.Unknown)));
        Assert.Equal(ContextLanguage.Arabic, state.Resolve(CaretContextDetection.Editable(ContextLanguage.Arabic)));
        Assert.Equal(ContextLanguage.Arabic, state.Resolve(CaretContextDetection.Editable(ContextLanguage.Unknown)));
        Assert.Equal(ContextLanguage.Unknown, state.Resolve(CaretContextDetection.Unavailable));
        Assert.Equal(ContextLanguage.Arabic, state.LastConfirmedLanguage);
        var evaluation = new CaretContextEvaluationState();
        // Only one evaluation can begin until Invalidate marks the context stale again.
        Assert.True(evaluation.TryBeginEvaluation());
        Assert.False(evaluation.TryBeginEvaluation());
        evaluation.Invalidate();
        Assert.True(evaluation.NeedsEvaluation);
    }

    /// <summary>
    /// "git" alone or as the first word is protected, but "github" is not, even though it starts
    /// with "git".
    /// </summary>
    [Theory]
    [InlineData("https://example.com", true)]
    [InlineData("me@example.com", true)]
    [InlineData("C:\\Users\\me", true)]
    [InlineData("./run.sh", true)]
    [InlineData("192.168.1.1", true)]
    [InlineData("v1.2.3", true)]
    [InlineData("foo.bar", true)]
    [InlineData("#tag", true)]
    [InlineData("git", true)]
    [InlineData("git status", true)]
    [InlineData("1234", true)]
    [InlineData("github", false)]
    [InlineData("hgsghl", false)]
    [InlineData("مرحبا", false)]
    public void TextPatternProtectorProtectsTechnicalText(string text, bool expected)
    {
        Assert.Equal(expected, new TextPatternProtector().IsProtected(text));
    }

    [Fact]
    public void UndoServiceHandsBackARecentCorrectionOnce()
    {
        var undo = new UndoService();
        // Ten seconds old, outside the five-second window used below.
        var old = new CorrectionRecord("a", "b", " ", 1, 2, DateTimeOffset.UtcNow.AddSeconds(-10));
        undo.Record(old);
        Assert.Null(undo.TakeIfRecent(TimeSpan.FromSeconds(5)));
        // Recording again replaces the earlier record.
        var fresh = old with { Timestamp = DateTimeOffset.UtcNow };
        undo.Record(fresh);
        Assert.Same(fresh, undo.TakeIfRecent(TimeSpan.FromSeconds(5)));
        Assert.Null(undo.TakeIfRecent(TimeSpan.FromSeconds(5)));

        undo.Record(fresh);
        // Acceptance compares records by value: an equal copy counts, the older record does not,
        // and an accepted record can no longer be taken for undo.
        Assert.False(undo.TryMarkAccepted(old));
        Assert.True(undo.TryMarkAccepted(fresh with { }));
        Assert.Null(undo.TakeIfRecent(TimeSpan.FromSeconds(5)));
    }
}
