using DraleNor.Core.Models;

namespace DraleNor.Core.Services
{
    /// <summary>
    /// Selection state for a suggestion list of at most 8 items shown through a 3-item window.
    /// </summary>
    public sealed class CorrectionSuggestionSelection
    {
        public const int MaximumVisibleSuggestions = 3;
        public const int MaximumTotalSuggestions = 8;

        public bool IsVisible => _suggestions.Count > 0;
        public bool IsSelectionMode { get; private set; }
        public int SelectedIndex { get; private set; } = -1;
        public int ViewportStartIndex { get; private set; }
        public bool HasHiddenItemsAbove => ViewportStartIndex > 0;
        public bool HasHiddenItemsBelow =>
            ViewportStartIndex + VisibleSuggestions.Count < _suggestions.Count;
        /// <summary>
        /// SelectedIndex is -1 whenever selection mode is off, so Selected is null then.
        /// </summary>
        public CorrectionSuggestion? Selected =>
            SelectedIndex >= 0 ? _suggestions[SelectedIndex] : null;
        public IReadOnlyList<CorrectionSuggestion> Suggestions => _suggestions;
        public IReadOnlyList<CorrectionSuggestion> VisibleSuggestions =>
            _suggestions
                .Skip(ViewportStartIndex)
                .Take(MaximumVisibleSuggestions)
                .ToArray();

        private IReadOnlyList<CorrectionSuggestion> _suggestions = Array.Empty<CorrectionSuggestion>();

        public void Show(IReadOnlyList<CorrectionSuggestion> suggestions)
        {
            _suggestions = suggestions.Take(MaximumTotalSuggestions).ToArray();
            IsSelectionMode = false;
            SelectedIndex = -1;
            ViewportStartIndex = 0;
        }

        public void Clear()
        {
            _suggestions = Array.Empty<CorrectionSuggestion>();
            IsSelectionMode = false;
            SelectedIndex = -1;
            ViewportStartIndex = 0;
        }

        public SuggestionKeyResult Handle(
            uint virtualKey,
            CorrectionSuggestionLanguage language)
        {
            if (!IsVisible)
            {
                return SuggestionKeyResult.NotHandled;
            }

            // Every suggestion shares the first one's mode; Tab (virtual key 9) acts only for
            // prediction and completion lists.
            bool navigationMode = _suggestions[0].Mode is
                SuggestionMode.NextWordPrediction or SuggestionMode.Completion;
            if (navigationMode && virtualKey == 9)
            {
                // A first Tab enters selection on the top item; the caller is told Accepted either
                // way.
                if (!IsSelectionMode)
                {
                    IsSelectionMode = true;
                    SelectedIndex = 0;
                    EnsureSelectedVisible();
                }

                return SuggestionKeyResult.Accepted;
            }

            if (!IsSelectionMode)
            {
                // Entry key follows reading direction: Left arrow for Arabic, Right arrow for
                // English.
                uint entryKey = language == CorrectionSuggestionLanguage.Arabic ? 0x25u : 0x27u;
                if (virtualKey != entryKey)
                {
                    return SuggestionKeyResult.NotHandled;
                }

                IsSelectionMode = true;
                SelectedIndex = 0;
                EnsureSelectedVisible();
                return SuggestionKeyResult.Handled;
            }

            switch (virtualKey)
            {
                case 0x26:
                    // Up wraps from the first item to the last; adding Count keeps the modulo
                    // non-negative.
                    SelectedIndex =
                        (SelectedIndex - 1 + _suggestions.Count) % _suggestions.Count;
                    EnsureSelectedVisible();
                    return SuggestionKeyResult.Handled;
                case 0x28:
                    SelectedIndex = (SelectedIndex + 1) % _suggestions.Count;
                    EnsureSelectedVisible();
                    return SuggestionKeyResult.Handled;
                case 0x0D:
                    return SuggestionKeyResult.Accepted;
                case 0x1B:
                    return SuggestionKeyResult.Dismissed;
                default:
                    return SuggestionKeyResult.NotHandled;
            }
        }

        /// <summary>
        /// Scroll moves the selection when selecting, otherwise the viewport; both clamp without
        /// wrapping and return false when nothing moved.
        /// </summary>
        public bool Scroll(int direction)
        {
            if (!IsVisible || direction == 0)
            {
                return false;
            }

            int step = Math.Sign(direction);
            if (IsSelectionMode)
            {
                int nextSelected = Math.Clamp(
                    SelectedIndex + step,
                    0,
                    _suggestions.Count - 1);
                if (nextSelected == SelectedIndex)
                {
                    return false;
                }

                SelectedIndex = nextSelected;
                EnsureSelectedVisible();
                return true;
            }

            // With 8 items the viewport start ranges 0 to 5; with 3 or fewer it stays 0.
            int maximumStart = Math.Max(
                0,
                _suggestions.Count - MaximumVisibleSuggestions);
            int nextViewportStart = Math.Clamp(
                ViewportStartIndex + step,
                0,
                maximumStart);
            if (nextViewportStart == ViewportStartIndex)
            {
                return false;
            }

            ViewportStartIndex = nextViewportStart;
            return true;
        }

        private void EnsureSelectedVisible()
        {
            if (SelectedIndex < ViewportStartIndex)
            {
                ViewportStartIndex = SelectedIndex;
                return;
            }

            // Selecting index 4 with viewport start 0 moves the start to 2 so items 2 to 4 show.
            if (SelectedIndex >= ViewportStartIndex + MaximumVisibleSuggestions)
            {
                ViewportStartIndex = SelectedIndex - MaximumVisibleSuggestions + 1;
            }
        }
    }

    public static class NextWordSuggestionPolicy
    {
        public static IReadOnlyList<CorrectionSuggestion> Create(
            IReadOnlyList<NextWordPrediction> predictions,
            PredictionLanguage language,
            int maxResults)
        {
            if (maxResults <= 0)
            {
                return Array.Empty<CorrectionSuggestion>();
            }

            var comparer = language == PredictionLanguage.Arabic
                ? StringComparer.Ordinal
                : StringComparer.OrdinalIgnoreCase;
            // Only words seen after the current context are kept; duplicates (case-insensitive for
            // English) collapse to their best entry before ranking.
            return predictions
                .Where(candidate => candidate.ObservedAfterContextCount > 0)
                .GroupBy(candidate => candidate.Text, comparer)
                .Select(group => group
                    .OrderByDescending(candidate => candidate.ObservedAfterContextCount)
                    .ThenByDescending(candidate => candidate.Score)
                    .First())
                .OrderByDescending(candidate => candidate.ObservedAfterContextCount)
                .ThenByDescending(candidate => candidate.Score)
                .Take(maxResults)
                .Select(candidate => new CorrectionSuggestion(
                    candidate.Text,
                    language == PredictionLanguage.Arabic
                        ? CorrectionSuggestionLanguage.Arabic
                        : CorrectionSuggestionLanguage.English,
                    CorrectionSuggestionSource.AnySoftKeyboard,
                    CorrectionEditKind.MissingCharacter,
                    Math.Round(
                        Math.Clamp(candidate.Score / 100d, 0, 0.99),
                        3),
                    SuggestionMode.NextWordPrediction))
                .ToArray();
        }
    }

    public static class CompletionAcceptancePolicy
    {
        public static bool TryGetMissingSuffix(
            string? typedPrefix,
            string completion,
            CorrectionSuggestionLanguage language,
            out string suffix)
        {
            suffix = string.Empty;
            // The completion must be strictly longer than a non-empty typed prefix, so an exact
            // match yields no suffix.
            if (string.IsNullOrEmpty(typedPrefix) ||
                completion.Length <= typedPrefix.Length)
            {
                return false;
            }

            var comparison = language == CorrectionSuggestionLanguage.English
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (!completion.StartsWith(typedPrefix, comparison))
            {
                return false;
            }

            suffix = completion[typedPrefix.Length..];
            return suffix.Length > 0;
        }
    }

    public static class SuggestionDismissalPolicy
    {
        public static bool ShouldDismissForKey(uint virtualKey)
        {
            return virtualKey is
                0x08 or
                0x09 or
                0x0D or
                0x1B or
                0x20 or
                0x21 or
                0x22 or
                0x23 or
                0x24 or
                0x25 or
                0x26 or
                0x27 or
                0x28 or
                0x2E;
        }

        public static bool ContextMatches(
            nint expectedWindow,
            nint expectedFocus,
            nint currentWindow,
            nint currentFocus)
        {
            // A zero expected focus matches any focused control in the same window.
            return currentWindow == expectedWindow &&
                (expectedFocus == 0 || currentFocus == expectedFocus);
        }
    }
}
