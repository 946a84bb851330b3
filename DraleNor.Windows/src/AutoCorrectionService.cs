using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;
using DraleNor.Core.Services;

namespace DraleNor.Windows;

/// <summary>
/// The correction pipeline. Each key from the keyboard hook feeds the keystroke buffer; a completed
/// word is read in both layouts, weighed by the prediction engine and, when it belongs to the other
/// layout, replaced. Hotkeys fix the current or last word by hand, undo the last correction and
/// pause. The hook's callback only buffers and decides what to swallow: the work that reads the
/// engine and injects text runs after it, through runAfterKey (by default a background queue that
/// keeps the order of the keys).
/// </summary>
public sealed class AutoCorrectionService : IDisposable
{
    private const int ShortPrefixLength = 3;
    private static readonly TimeSpan CaretDetectionTimeout = TimeSpan.FromMilliseconds(200);

    private readonly ISettingsService _settings;
    private readonly ILanguagePredictionEngine _engine;
    private readonly IKeyboardLayoutService _layouts;
    private readonly IPhysicalLayoutCandidateResolver _resolver;
    private readonly IInputInjectionService _injection;
    private readonly IForegroundApplicationService _foreground;
    private readonly IApplicationExclusionService _exclusions;
    private readonly ISecureFieldService _secureField;
    private readonly ICaretContextLanguageService _caretContext;
    private readonly ICorrectionSoundPlayer _sound;
    private readonly ILoggingService _log;
    private readonly ICorrectionSuggestionService? _suggestions;
    private readonly Action<Action> _runAfterKey;
    private readonly KeystrokeBufferService _buffer;
    private readonly UndoService _undo = new();
    private readonly CaretContextEvaluationState _caretState = new();
    private readonly SmartCursorLanguageState _smartCursor = new();
    private readonly object _gate = new();
    private Task _queue = Task.CompletedTask;
    private Timer? _pauseTimer;
    private DateTimeOffset? _pausedUntil;
    private CorrectionRecord? _standing;
    private nint _window = -1;
    private nint _focus = -1;
    private nint _keyLayout;
    private bool _pendingAccepted;
    // The last completed word while it still stands before the caret as typed; read and written
    // only by the work after each key, so it follows the keys' order.
    private CompletedWord? _lastTyped;

    public AutoCorrectionService(
        ISettingsService settings,
        ILanguagePredictionEngine engine,
        IKeyboardLayoutService layouts,
        IPhysicalLayoutCandidateResolver resolver,
        IInputInjectionService injection,
        IForegroundApplicationService foreground,
        IApplicationExclusionService exclusions,
        ISecureFieldService secureField,
        ICaretContextLanguageService caretContext,
        ICorrectionSoundPlayer sound,
        ILoggingService log,
        ICorrectionSuggestionService? suggestions = null,
        Action<Action>? runAfterKey = null)
    {
        _settings = settings;
        _engine = engine;
        _layouts = layouts;
        _resolver = resolver;
        _injection = injection;
        _foreground = foreground;
        _exclusions = exclusions;
        _secureField = secureField;
        _caretContext = caretContext;
        _sound = sound;
        _log = log;
        _suggestions = suggestions;
        _runAfterKey = runAfterKey ?? Enqueue;
        // A separator continues the word while the text so far is a word or a word's start in its
        // own layout (English "don'"), or while its key is a letter in the other layout and the
        // other layout's reading still is one (";" is ك: "ugd;l" is عليكم).
        _buffer = new KeystrokeBufferService(
            text => IsWordOrStart(text, LanguageOf(_keyLayout)),
            text => IsWord(text, LanguageOf(_keyLayout)),
            strokes => OtherReadingFits(strokes, wholeWord: false),
            (strokes, _) => OtherReadingFits(strokes, wholeWord: true));
    }

    /// <summary>
    /// "Running", or a text starting with "Paused".
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    public bool IsPaused
    {
        get { lock (_gate) return _pausedUntil is { } until && DateTimeOffset.UtcNow < until; }
    }

    /// <summary>
    /// Pauses correction; Timeout.InfiniteTimeSpan pauses until Resume. A timed pause ends by
    /// itself, on the caller's synchronization context when it has one.
    /// </summary>
    public void Pause(TimeSpan duration)
    {
        var context = SynchronizationContext.Current;
        var indefinite = duration == Timeout.InfiniteTimeSpan;
        DateTimeOffset until;
        lock (_gate)
        {
            _pauseTimer?.Dispose();
            _pausedUntil = until = indefinite ? DateTimeOffset.MaxValue : DateTimeOffset.UtcNow + duration;
            _pauseTimer = indefinite ? null : new Timer(
                _ => { if (context is null) Resume(); else context.Post(_ => Resume(), null); },
                null, duration, Timeout.InfiniteTimeSpan);
        }
        _buffer.Clear();
        _suggestions?.Dismiss();
        StatusChanged?.Invoke(this, indefinite ? "Paused" : $"Paused until {until.ToLocalTime():HH:mm}");
    }

    public void Resume()
    {
        lock (_gate)
        {
            _pauseTimer?.Dispose();
            _pauseTimer = null;
            _pausedUntil = null;
        }
        StatusChanged?.Invoke(this, "Running");
    }

    /// <summary>
    /// Takes one event from the keyboard hook; true when the key must be swallowed.
    /// </summary>
    public bool Handle(HookEvent keyEvent)
    {
        if (keyEvent.Kind == HookEventKind.TogglePause)
        {
            if (IsPaused) Resume(); else Pause(Timeout.InfiniteTimeSpan);
            return true;
        }

        if (keyEvent.InjectedByDraleNor)
        {
            // Text that DraleNor itself typed while a word was being typed (an accepted suggestion)
            // has replaced that word.
            if (keyEvent.Kind == HookEventKind.KeyDown && _buffer.Count > 0)
            {
                _buffer.MarkCurrentReplaced();
                _pendingAccepted = true;
            }
            _runAfterKey(() => _lastTyped = null);
            return false;
        }

        if (IsPaused || _exclusions.IsExcluded(_foreground.GetProcessName()) || _secureField.IsSecureFieldFocused())
        {
            _buffer.Clear();
            _runAfterKey(() => _lastTyped = null);
            return keyEvent.Kind != HookEventKind.KeyDown;
        }

        TrackFocus();
        switch (keyEvent.Kind)
        {
            case HookEventKind.ManualFix:
                ManualFix();
                return true;
            case HookEventKind.Undo:
                _buffer.Clear();
                _runAfterKey(Undo);
                return true;
        }

        _keyLayout = keyEvent.KeyboardLayout;
        var stroke = new PhysicalKeyStroke(keyEvent.VirtualKey, keyEvent.ScanCode, keyEvent.Shift, keyEvent.CapsLock,
            keyEvent.AltGr, keyEvent.Timestamp, keyEvent.KeyboardLayout);
        var text = _layouts.ConvertKey(stroke, keyEvent.KeyboardLayout);
        var completed = _buffer.Process(keyEvent, text);
        if (completed is null && (!string.IsNullOrEmpty(text) || keyEvent.VirtualKey == 0x08 || WordSeparators.IsNavigationOrEditingKey(keyEvent.VirtualKey)))
            _runAfterKey(() => _lastTyped = null);
        if (completed is not null)
        {
            _pendingAccepted = false;
            _runAfterKey(() => Complete(completed));
        }
        else if (_pendingAccepted && !string.IsNullOrEmpty(text) && WordSeparators.IsSeparator(text))
        {
            _pendingAccepted = false;
            var language = LanguageOf(keyEvent.KeyboardLayout);
            _runAfterKey(() =>
            {
                _suggestions?.CompletePendingAcceptedToken(text);
                _suggestions?.ShowNextWordPredictions(language);
            });
        }
        else if (_buffer.Count > 0 && !string.IsNullOrEmpty(text))
        {
            _runAfterKey(() => _suggestions?.ObserveCurrentToken());
        }

        return false;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _pauseTimer?.Dispose();
            _pauseTimer = null;
        }
    }

    /// <summary>
    /// A change of window or focused control starts a new word with no previous words and, with
    /// SmartCursorLanguage, reads the language around the caret once. The suggestions popup, which
    /// sees the key first, closes its list and starts its new word itself.
    /// </summary>
    private void TrackFocus()
    {
        var window = _foreground.GetWindowHandle();
        var focus = _foreground.GetFocusedControlHandle();
        if (window == _window && focus == _focus) return;
        _window = window;
        _focus = focus;
        _buffer.Clear();
        _pendingAccepted = false;
        _caretState.Invalidate();
        _runAfterKey(() =>
        {
            _lastTyped = null;
            _engine.ResetContext();
        });
        if (_settings.Current.SmartCursorLanguage && _caretState.TryBeginEvaluation())
            _runAfterKey(FollowCaretLanguage);
    }

    private void FollowCaretLanguage()
    {
        var target = _smartCursor.Resolve(_caretContext.Detect(CaretDetectionTimeout)) switch
        {
            ContextLanguage.Arabic => _layouts.ArabicLayout,
            ContextLanguage.English => _layouts.EnglishLayout,
            _ => 0
        };
        if (target != 0 && target != _layouts.GetActiveLayout()) _layouts.SwitchForegroundLayout(target);
    }

    private void Complete(CompletedWord word)
    {
        AcceptStandingCorrection();
        var settings = _settings.Current;
        var pair = _resolver.Resolve(word.Strokes, word.SourceLayout);
        var separator = word.SeparatorText ?? string.Empty;
        var result = _engine.EvaluateLayoutCandidates(pair.Current, pair.Opposite, settings, _engine.Context);
        var targetEnabled = pair.OppositeLanguage == PredictionLanguage.Arabic ? settings.ArabicEnabled : settings.EnglishEnabled;
        var (finalText, language) = (pair.Current.Text, pair.CurrentLanguage);
        if (settings.AutoDetection && settings.AutoCorrect && targetEnabled && result.ShouldCorrect)
        {
            Replace(pair, separator, word.Strokes, automatic: true);
            (finalText, language) = (pair.Opposite.Text, pair.OppositeLanguage);
        }
        else
        {
            _lastTyped = word;
            _engine.CommitWord(pair.Current.Text, pair.CurrentLanguage);
        }

        _suggestions?.CompleteCurrentToken(finalText, separator);
        if (separator.Any(char.IsWhiteSpace)) _suggestions?.ShowNextWordPredictions(language);
    }

    /// <summary>
    /// Converts the word being typed, or else the last completed one while it still stands before
    /// the caret as typed, to the other layout.
    /// </summary>
    private void ManualFix()
    {
        var current = _buffer.SnapshotCurrent();
        if (current is not null) _buffer.MarkCurrentReplaced();
        _runAfterKey(() =>
        {
            var word = current ?? _lastTyped;
            _lastTyped = null;
            if (word is null) return;
            var separator = current is null ? word.SeparatorText ?? string.Empty : string.Empty;
            _suggestions?.Dismiss();
            Replace(_resolver.Resolve(word.Strokes, word.SourceLayout), separator, word.Strokes, automatic: false);
        });
    }

    private void Replace(PhysicalLayoutCandidatePair pair, string separator, IReadOnlyList<PhysicalKeyStroke> strokes, bool automatic)
    {
        var settings = _settings.Current;
        var (original, corrected, language) = (pair.Current.Text, pair.Opposite.Text, pair.OppositeLanguage);
        _injection.ReplaceText(original, corrected, separator);
        if (settings.SwitchKeyboardAfterCorrection) _layouts.SwitchForegroundLayout(pair.Opposite.LayoutHandle);
        if (settings.PlayCorrectionSound) _sound.Play();
        var record = new CorrectionRecord(original, corrected, separator, pair.Current.LayoutHandle, pair.Opposite.LayoutHandle,
            DateTimeOffset.UtcNow, strokes, [new LearningPair(original, corrected, language)]);
        _undo.Record(record);
        if (automatic)
        {
            _engine.CommitAutomaticCorrection(original, corrected, language);
            lock (_gate) _standing = record;
        }
        else
        {
            // A manual fix is the user's own choice of that reading.
            _engine.RecordCorrectionFeedback(original, corrected, language, accepted: true);
        }
        _log.Info($"{(automatic ? "Automatic" : "Manual")} correction to {language}.");
    }

    /// <summary>
    /// A correction still standing when the next word completes was accepted.
    /// </summary>
    private void AcceptStandingCorrection()
    {
        CorrectionRecord? standing;
        lock (_gate) (standing, _standing) = (_standing, null);
        if (standing is null || !_undo.TryMarkAccepted(standing)) return;
        foreach (var learning in standing.LearningPairs ?? [])
            _engine.RecordCorrectionFeedback(learning.Source, learning.Target, learning.TargetLanguage, accepted: true);
    }

    private void Undo()
    {
        if (_undo.TakeIfRecent(TimeSpan.FromSeconds(_settings.Current.UndoSensitivitySeconds)) is not { } record) return;
        lock (_gate) if (ReferenceEquals(_standing, record)) _standing = null;
        _lastTyped = null;
        _suggestions?.Dismiss();
        _injection.ReplaceText(record.CorrectedText, record.OriginalText, record.Separator);
        _layouts.SwitchForegroundLayout(record.OriginalLayout);
        foreach (var learning in record.LearningPairs ?? [])
            _engine.RecordCorrectionFeedback(learning.Source, learning.Target, learning.TargetLanguage, accepted: false);
        _log.Info("Correction undone.");
    }

    private PredictionLanguage LanguageOf(nint layout) =>
        _layouts.IsArabic(layout) ? PredictionLanguage.Arabic : PredictionLanguage.English;

    private bool OtherReadingFits(IReadOnlyList<PhysicalKeyStroke> strokes, bool wholeWord)
    {
        if (strokes.Count == 0) return false;
        var pair = _resolver.Resolve(strokes, strokes[0].SourceLayout);
        var other = pair.Opposite.Text;
        return wholeWord
            ? IsWord(other, pair.OppositeLanguage)
            : other.Length > 0 && char.IsLetter(other[^1]) && IsWordOrStart(other, pair.OppositeLanguage);
    }

    private bool IsWord(string text, PredictionLanguage language) =>
        !text.Any(char.IsWhiteSpace) && _engine.ScoreWord(text, language, []).IsValid;

    /// <summary>
    /// Letters too few for a completion count as a possible start.
    /// </summary>
    private bool IsWordOrStart(string text, PredictionLanguage language)
    {
        if (text.Length == 0 || text.Any(char.IsWhiteSpace)) return false;
        if (text.Length < ShortPrefixLength) return text.All(char.IsLetter);
        return IsWord(text, language) ||
               _engine.GetSuggestions(text, language, [], 1) is { Mode: SuggestionMode.Completion, Suggestions.Count: > 0 };
    }

    private void Enqueue(Action work)
    {
        lock (_gate)
            _queue = _queue.ContinueWith(_ =>
            {
                try { work(); }
                catch (Exception exception) { _log.Error("Correction work failed.", exception); }
            }, TaskScheduler.Default);
    }
}
