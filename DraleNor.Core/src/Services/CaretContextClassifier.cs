using DraleNor.Core.Models;
using System.Linq;

namespace DraleNor.Core.Services
{
    /// <summary>
    /// Works out whether the text around a caret is Arabic or English by finding the nearest
    /// classifiable letter on each side, stopping at a line break or after 64 characters.
    /// </summary>
    public static class CaretContextClassifier
    {
        public const int MaximumContextCharacters = 64;

        public static ContextLanguage Classify(string? text, int caretIndex)
        {
            text ??= string.Empty;
            // Out-of-range carets are clamped, so a negative index or one past the end still
            // yields valid substrings.
            caretIndex = Math.Clamp(caretIndex, 0, text.Length);
            // Keeps at most 64 characters immediately before the caret; with caret 100 this is
            // text[36..100].
            string before = text.Substring(
                Math.Max(0, caretIndex - MaximumContextCharacters),
                Math.Min(caretIndex, MaximumContextCharacters));
            string after = text.Substring(
                caretIndex,
                Math.Min(text.Length - caretIndex, MaximumContextCharacters));
            return Classify(before, after);
        }

        public static ContextLanguage Classify(string? beforeCaret, string? afterCaret)
        {
            var before = FindBefore(beforeCaret ?? string.Empty);
            var after = FindAfter(afterCaret ?? string.Empty);

            if (before.Language == ContextLanguage.Unknown)
            {
                return after.Language;
            }

            if (after.Language == ContextLanguage.Unknown)
            {
                return before.Language;
            }

            // Ties go to the text before the caret, so "a|b" style equal distances follow what was
            // just typed.
            return before.Distance <= after.Distance
                ? before.Language
                : after.Language;
        }
        public static ContextLanguage ClassifyEditableContext(
            bool isEditable,
            string? editableValue,
            string? beforeCaret,
            string? afterCaret)
        {
            // An empty value means nothing to classify, but a null value only means it could not
            // be read, so null falls back to the surrounding text.
            if (!isEditable || editableValue is { Length: 0 })
            {
                return ContextLanguage.Unknown;
            }

            var surrounding = Classify(beforeCaret, afterCaret);
            if (editableValue is null)
            {
                return surrounding;
            }

            bool hasArabic = false;
            bool hasEnglish = false;
            foreach (char value in editableValue)
            {
                var language = ClassifyCharacter(value);
                hasArabic |= language == ContextLanguage.Arabic;
                hasEnglish |= language == ContextLanguage.English;
            }

            if (!hasArabic && !hasEnglish)
            {
                return ContextLanguage.Unknown;
            }

            // If the caret context names a language the field does not contain at all, the other
            // language present in the field wins.
            return surrounding switch
            {
                ContextLanguage.Arabic when !hasArabic => ContextLanguage.English,
                ContextLanguage.English when !hasEnglish => ContextLanguage.Arabic,
                _ => surrounding
            };
        }

        /// <summary>
        /// True when nothing precedes the caret and the field's text, which is also everything
        /// after the caret, equals one of the semantic labels, ignoring case and runs of
        /// whitespace.
        /// </summary>
        public static bool IsAccessiblePlaceholder(
            string? editableValue,
            string? beforeCaret,
            string? afterCaret,
            System.Collections.Generic.IEnumerable<string?> semanticLabels)
        {
            if (!string.IsNullOrWhiteSpace(beforeCaret))
            {
                return false;
            }

            string? afterText = NormalizeSemanticText(afterCaret);
            // A null or blank value falls back to the text after the caret, so the comparison
            // below then only requires that text to be non-empty.
            string? candidate = NormalizeSemanticText(editableValue) ?? afterText;
            if (string.IsNullOrEmpty(candidate)
                || !candidate.Equals(afterText, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return semanticLabels
                .Select(NormalizeSemanticText)
                .Any(label => !string.IsNullOrEmpty(label)
                    && label.Equals(candidate, StringComparison.OrdinalIgnoreCase));
        }

        private static string? NormalizeSemanticText(string? value)
        {
            // Splitting on null separators splits on any whitespace, so "  Search\tname " becomes
            // "Search name".
            return string.IsNullOrWhiteSpace(value)
                ? null
                : string.Join(
                    ' ',
                    value.Split(
                        (char[]?)null,
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        private static (ContextLanguage Language, int Distance) FindBefore(string text)
        {
            // Distance counts characters back from the caret: the character just before it is
            // distance 0.
            for (
                int distance = 0, index = text.Length - 1;
                index >= 0 && distance < MaximumContextCharacters;
                index--, distance++)
            {
                if (text[index] is '\n' or '\r')
                {
                    break;
                }

                var language = ClassifyCharacter(text[index]);
                if (language != ContextLanguage.Unknown)
                {
                    return (language, distance);
                }
            }

            // int.MaxValue marks "not found" so it never wins a distance comparison.
            return (ContextLanguage.Unknown, int.MaxValue);
        }

        private static (ContextLanguage Language, int Distance) FindAfter(string text)
        {
            for (int index = 0;
                index < text.Length && index < MaximumContextCharacters;
                index++)
            {
                if (text[index] is '\n' or '\r')
                {
                    break;
                }

                var language = ClassifyCharacter(text[index]);
                if (language != ContextLanguage.Unknown)
                {
                    return (language, index);
                }
            }

            return (ContextLanguage.Unknown, int.MaxValue);
        }

        private static ContextLanguage ClassifyCharacter(char value)
        {
            // ASCII letters are tested first because char.IsLetter accepts letters from every
            // script.
            if (value is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z'))
            {
                return ContextLanguage.English;
            }

            if (!char.IsLetter(value))
            {
                return ContextLanguage.Unknown;
            }

            // Only letters inside these Arabic blocks count; other non-Latin letters stay Unknown.
            return value is
                (>= '\u0600' and <= '\u06FF') or
                (>= '\u0750' and <= '\u077F') or
                (>= '\u0870' and <= '\u08FF') or
                (>= '\uFB50' and <= '\uFDFF') or
                (>= '\uFE70' and <= '\uFEFF')
                ? ContextLanguage.Arabic
                : ContextLanguage.Unknown;
        }
    }

    /// <summary>
    /// Thread-safe dirty flag: starts dirty so the first evaluation always runs.
    /// </summary>
    public sealed class CaretContextEvaluationState
    {
        private int _needsEvaluation = 1;

        public bool NeedsEvaluation => Volatile.Read(ref _needsEvaluation) != 0;

        public void Invalidate()
        {
            Volatile.Write(ref _needsEvaluation, 1);
        }

        /// <summary>
        /// Clears the flag atomically, so of several concurrent callers only one begins an
        /// evaluation per invalidation.
        /// </summary>
        public bool TryBeginEvaluation()
        {
            return Interlocked.Exchange(ref _needsEvaluation, 0) != 0;
        }
    }
}
