using DraleNor.Core.Models;
using DraleNor.DesktopStub;
using DraleNor.Infrastructure;
using DraleNor.Windows;
using Xunit;

namespace DraleNor.Tests;

/// <summary>
/// The real correction pipeline, engine and built-in engine data, typing on the desktop stand-in.
/// </summary>
public sealed class CorrectionTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly Desktop _desktop = new();
    private readonly SettingsService _settings;
    private readonly AnySoftKeyboardPredictionEngine _engine;
    private readonly ApplicationExclusionService _exclusions;
    private readonly AutoCorrectionService _correction;
    private readonly List<string> _statuses = [];

    /// <summary>
    /// One Desktop object fills every platform role. runAfterKey posts follow-up work so it runs
    /// after the current key has been handled.
    /// </summary>
    public CorrectionTests()
    {
        _settings = new SettingsService(_folder.Paths);
        var log = new LoggingService(_folder.Paths, _settings);
        _engine = new AnySoftKeyboardPredictionEngine(TestFolder.BuiltInEngine, _folder.Paths, log);
        _exclusions = new ApplicationExclusionService(_folder.Paths);
        _correction = new AutoCorrectionService(_settings, _engine, _desktop, new PhysicalLayoutCandidateResolver(_desktop),
            _desktop, _desktop, _exclusions, _desktop, _desktop, _desktop, log, runAfterKey: _desktop.Post);
        _correction.StatusChanged += (_, status) => _statuses.Add(status);
        // Every key typed on the desktop goes through the pipeline.
        _desktop.Handler = _correction.Handle;
    }

    public void Dispose()
    {
        // Disposal reverses construction order: the pipeline uses the engine, and both are given
        // paths inside the folder.
        _correction.Dispose();
        _engine.Dispose();
        _folder.Dispose();
    }

    [Fact]
    public void WordsTypedInTheWrongLayoutAreFixedAsTheSeparatorIsTyped()
    {
        // There is one sound for two words: after the first correction the layout is Arabic, so
        // the second word already comes out in Arabic.
        _settings.Current.PlayCorrectionSound = true;
        _desktop.Type("hgsghl ugd;l ");
        Assert.Equal("السلام عليكم ", _desktop.Text);
        Assert.Equal(Desktop.Arabic, _desktop.ActiveLayout);
        Assert.Equal(1, _desktop.SoundsPlayed);

        _desktop.Text = "";
        _desktop.Type("صخقمي ");
        Assert.Equal("world ", _desktop.Text);
        Assert.Equal(Desktop.English, _desktop.ActiveLayout);
    }

    [Fact]
    public void ASeparatorThatIsALetterInTheOtherLayoutStaysInTheWord()
    {
        // With the layout left on English the second word needs its own correction, and ';', a
        // letter on the Arabic side, stays inside it.
        _settings.Current.SwitchKeyboardAfterCorrection = false;
        _desktop.Type("ugd;l ");
        Assert.Equal("عليكم ", _desktop.Text);
        _desktop.Text = "";
        // After an English word that needs no change, ';' remains a separator and nothing changes.
        _desktop.Type("hello; ");
        Assert.Equal("hello; ", _desktop.Text);
    }

    [Fact]
    public void UndoRestoresTheTypedTextOnceAndTheNextWordAcceptsACorrection()
    {
        _desktop.Type("hgsghl ");
        // Undo restores the typed text and the English layout. A second undo finds nothing left.
        _desktop.Hotkey(HookEventKind.Undo);
        Assert.Equal("hgsghl ", _desktop.Text);
        Assert.Equal(Desktop.English, _desktop.ActiveLayout);
        _desktop.Hotkey(HookEventKind.Undo);
        Assert.Equal("hgsghl ", _desktop.Text);

        // The rejected correction is not offered again at once.
        _desktop.Type("hgsghl ");
        Assert.Equal("hgsghl hgsghl ", _desktop.Text);

        _desktop.Text = "";
        _desktop.ActiveLayout = Desktop.Arabic;
        // The layout switches to English after the first correction. Once another word follows,
        // undo no longer reverts that correction.
        _desktop.Type("صخقمي hello ");
        _desktop.Hotkey(HookEventKind.Undo);
        Assert.Equal("world hello ", _desktop.Text);
    }

    [Fact]
    public void ManualFixConvertsTheCurrentOrTheLastWord()
    {
        void TypeAnew(nint layout, string text)
        {
            _desktop.Text = "";
            _desktop.ActiveLayout = layout;
            _desktop.Type(text);
        }

        // "high" is not corrected automatically, but manual fix still converts it.
        _desktop.Type("high ");
        Assert.Equal("high ", _desktop.Text);
        _desktop.Hotkey(HookEventKind.ManualFix);
        Assert.Equal("اهلا ", _desktop.Text);

        // Without a separator, the current word is converted in place.
        TypeAnew(Desktop.English, "hgs");
        _desktop.Hotkey(HookEventKind.ManualFix);
        Assert.Equal("الس", _desktop.Text);

        // A word no longer just before the caret as typed is left alone.
        TypeAnew(Desktop.English, "hello lvpfh");
        _desktop.Hotkey(HookEventKind.ManualFix);
        _desktop.Hotkey(HookEventKind.ManualFix);
        Assert.Equal("hello مرحبا", _desktop.Text);
        TypeAnew(Desktop.English, "ebem ");
        _desktop.Hotkey(HookEventKind.ManualFix);
        Assert.Equal("ثلاثة ", _desktop.Text);

        TypeAnew(Desktop.English, "slhx ");
        _desktop.Hotkey(HookEventKind.ManualFix);
        Assert.Equal("سماء ", _desktop.Text);
        // Undo also reverses a manual fix, in both directions.
        _desktop.Hotkey(HookEventKind.Undo);
        Assert.Equal("slhx ", _desktop.Text);
        TypeAnew(Desktop.Arabic, "مشحفخح ");
        _desktop.Hotkey(HookEventKind.ManualFix);
        Assert.Equal("laptop ", _desktop.Text);
        _desktop.Hotkey(HookEventKind.Undo);
        Assert.Equal("مشحفخح ", _desktop.Text);
    }

    [Fact]
    public async Task NothingIsTouchedWhilePausedExcludedInAPasswordFieldOrForProtectedText()
    {
        // Each hotkey press toggles the pause and reports a status.
        _desktop.Hotkey(HookEventKind.TogglePause);
        Assert.True(_correction.IsPaused);
        _desktop.Type("hgsghl ");
        _desktop.Hotkey(HookEventKind.TogglePause);
        Assert.Equal(["Paused", "Running"], _statuses);

        _desktop.PasswordField = true;
        _desktop.Type("hgsghl ");
        _desktop.PasswordField = false;

        // The exclusion must be stored before typing, hence the await.
        await _exclusions.AddAsync("notepad.exe");
        _desktop.Type("hgsghl ");
        await _exclusions.RemoveAsync("notepad.exe");

        _desktop.Type("git ");
        // Pause, a password field, an excluded application and protected "git" each leave the text
        // as typed.
        Assert.Equal("hgsghl hgsghl hgsghl git ", _desktop.Text);
    }

    [Fact]
    public void ATimedPauseEndsByItself()
    {
        _correction.Pause(TimeSpan.FromMilliseconds(50));
        Assert.True(_correction.IsPaused);
        Assert.StartsWith("Paused until", _statuses[0]);
        // SpinUntil waits up to ten seconds for the timer to report "Running".
        Assert.True(SpinWait.SpinUntil(() => _statuses[^1] == "Running", TimeSpan.FromSeconds(10)));
        Assert.False(_correction.IsPaused);
        Assert.Equal("Running", _statuses[^1]);
    }

    /// <summary>
    /// Records what the pipeline hands the suggestions popup.
    /// </summary>
    private sealed class RecordedSuggestions : DraleNor.Core.Abstractions.ICorrectionSuggestionService
    {
        public List<string> Calls { get; } = [];
        public void ObserveCurrentToken() => Calls.Add("observe");
        public void CompleteCurrentToken(string word, string separator) => Calls.Add($"complete {word}|{separator}");
        public void CompletePendingAcceptedToken(string separator) => Calls.Add($"accepted|{separator}");
        public void ShowNextWordPredictions(PredictionLanguage language) => Calls.Add($"predict {language}");
        public void Dismiss() => Calls.Add("dismiss");
        public void Dispose() { }
    }

    [Fact]
    public void ThePipelineTellsTheSuggestionsWhenToLookAndWhenAWordEnds()
    {
        var suggestions = new RecordedSuggestions();
        using var correction = new AutoCorrectionService(_settings, _engine, _desktop, new PhysicalLayoutCandidateResolver(_desktop),
            _desktop, _desktop, _exclusions, _desktop, _desktop, _desktop, new LoggingService(_folder.Paths, _settings), suggestions, _desktop.Post);
        _desktop.Handler = correction.Handle;
        _desktop.Type("hgsghl ");
        // There is one observe per key of "hgsghl". Completion receives the corrected word and its
        // separator, then predictions follow in the corrected language.
        Assert.Equal([.. Enumerable.Repeat("observe", 6), "complete السلام| ", "predict Arabic"], suggestions.Calls);

        // Text DraleNor typed into the word (an accepted completion) makes the next separator end it.
        suggestions.Calls.Clear();
        _desktop.ActiveLayout = Desktop.English;
        _desktop.Type("wor");
        // The fourth flag marks a key DraleNor injected. It is not observed, and it makes the
        // space report an accepted token instead of completing one.
        correction.Handle(new HookEvent(HookEventKind.KeyDown, 'L', 0, false, false, false, true, 0, Desktop.English));
        _desktop.Type(" ");
        Assert.Equal(["observe", "observe", "observe", "accepted| ", "predict English"], suggestions.Calls);
    }

    [Fact]
    public void TheLayoutFollowsTheTextAroundTheCaretInANewField()
    {
        _desktop.Text = "مرحبا بك";
        // Home (0x24) in a field with Arabic text around the caret switches the layout to Arabic.
        _desktop.Press(0x24);
        Assert.Equal(Desktop.Arabic, _desktop.ActiveLayout);

        _settings.Current.SmartCursorLanguage = false;
        // With the setting off, a new control holding English text keeps the Arabic layout.
        _desktop.FocusedControl = 102;
        _desktop.Text = "hello";
        _desktop.Press(0x24);
        Assert.Equal(Desktop.Arabic, _desktop.ActiveLayout);
    }
}
