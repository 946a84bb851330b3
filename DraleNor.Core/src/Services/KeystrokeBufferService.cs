using DraleNor.Core.Models;
using System.Linq;

namespace DraleNor.Core.Services;

/// <summary>
/// Rebuilds the current word from physical keystrokes, keeping each stroke paired with the logical
/// text it produced.
/// </summary>
public sealed class KeystrokeBufferService
{
    private readonly Func<string, bool> _isDictionaryMappingPrefix;
    private readonly Func<string, bool> _isDictionaryMapping;
    private readonly Func<IReadOnlyList<PhysicalKeyStroke>, bool> _shouldPreservePhysicalSeparator;
    private readonly Func<IReadOnlyList<PhysicalKeyStroke>, int, bool> _shouldCommitDeferredSeparatorAsLexical;
    private readonly List<PhysicalKeyStroke> _strokes = [];
    private readonly List<string> _logicalText = [];
    private int _deferredPhysicalSeparatorIndex = -1;
    private const uint VkBack = 0x08;
    private const uint VkDelete = 0x2E;

    private CompletedWord? _lastCompleted;
    public CompletedWord? LastCompleted => _lastCompleted;

    public int Count => _strokes.Count;

    public KeystrokeBufferService(
        Func<string, bool>? isDictionaryMappingPrefix = null,
        Func<string, bool>? isDictionaryMapping = null,
        Func<IReadOnlyList<PhysicalKeyStroke>, bool>? shouldPreservePhysicalSeparator = null,
        Func<IReadOnlyList<PhysicalKeyStroke>, int, bool>? shouldCommitDeferredSeparatorAsLexical = null)
    {
        _isDictionaryMappingPrefix = isDictionaryMappingPrefix ?? (_ => false);
        _isDictionaryMapping = isDictionaryMapping ?? (_ => false);
        _shouldPreservePhysicalSeparator = shouldPreservePhysicalSeparator ?? (_ => false);
        _shouldCommitDeferredSeparatorAsLexical = shouldCommitDeferredSeparatorAsLexical ?? ((_, _) => false);
    }

    private int _leadingSeparatorCount;

    public CompletedWord? Process(HookEvent keyEvent, string? logicalText)
    {
        // Keys injected by this program are ignored so replacements are not buffered again as
        // typing.
        if (keyEvent.Kind != HookEventKind.KeyDown || keyEvent.InjectedByDraleNor)
        {
            return null;
        }

        if (keyEvent.VirtualKey == VkBack)
        {
            if (_strokes.Count > 0)
            {
                _strokes.RemoveAt(_strokes.Count - 1);
                // _strokes and _logicalText always hold one entry per stroke and shrink together.
                _logicalText.RemoveAt(_logicalText.Count - 1);
                _leadingSeparatorCount = Math.Min(_leadingSeparatorCount, _strokes.Count);
                if (_deferredPhysicalSeparatorIndex >= _strokes.Count)
                {
                    _deferredPhysicalSeparatorIndex = -1;
                }
            }

            return null;
        }

        if (keyEvent.VirtualKey == VkDelete || WordSeparators.IsNavigationOrEditingKey(keyEvent.VirtualKey))
        {
            Clear();
            return null;
        }

        var stroke = new PhysicalKeyStroke(
            keyEvent.VirtualKey,
            keyEvent.ScanCode,
            keyEvent.Shift,
            keyEvent.CapsLock,
            keyEvent.AltGr,
            keyEvent.Timestamp,
            keyEvent.KeyboardLayout);

        // The stroke is built before this check, but a key with no text is dropped without
        // changing the buffer.
        if (string.IsNullOrEmpty(logicalText))
        {
            return null;
        }

        if (WordSeparators.IsSeparator(logicalText))
        {
            var prospectiveLogicalText = string.Concat(_logicalText) + logicalText;
            // A separator that still continues a dictionary mapping is kept as part of the word
            // instead of ending it.
            if (_isDictionaryMappingPrefix(prospectiveLogicalText))
            {
                // Separators count as leading only while every buffered stroke so far is one.
                if (_strokes.Count == 0 || _leadingSeparatorCount == _strokes.Count)
                {
                    _leadingSeparatorCount++;
                }

                _strokes.Add(stroke);
                _logicalText.Add(logicalText);
                return null;
            }

            var prospective = _strokes.Append(stroke).ToArray();
            if (_shouldPreservePhysicalSeparator(prospective))
            {
                // Only the first preserved separator's position is remembered; later ones extend
                // the deferred tail.
                if (_deferredPhysicalSeparatorIndex < 0)
                {
                    _deferredPhysicalSeparatorIndex = _strokes.Count;
                }

                _strokes.Add(stroke);
                _logicalText.Add(logicalText);
                return null;
            }

            if (_deferredPhysicalSeparatorIndex >= 0)
            {
                if (_shouldCommitDeferredSeparatorAsLexical(_strokes, _deferredPhysicalSeparatorIndex))
                {
                    _deferredPhysicalSeparatorIndex = -1;
                }
                else
                {
                    int start = TokenStartIndex();
                    // The word ends at the deferred separator; if nothing precedes it, the buffer is
                    // discarded.
                    int deferredCount = _deferredPhysicalSeparatorIndex - start;
                    if (deferredCount <= 0)
                    {
                        Clear();
                        return null;
                    }

                    var deferred = _strokes.Skip(start).Take(deferredCount).ToArray();
                    // The logical text from the deferred separator onwards, plus this key's text,
                    // becomes the completed word's trailing text.
                    var deferredLogicalText = string.Concat(
                        _logicalText.Skip(_deferredPhysicalSeparatorIndex)) + logicalText;
                    var deferredCompleted = new CompletedWord(
                        deferred,
                        keyEvent.VirtualKey,
                        deferredLogicalText,
                        deferred[0].SourceLayout);
                    _lastCompleted = deferredCompleted;
                    Clear();
                    return deferredCompleted;
                }
            }

            if (_strokes.Count == 0)
            {
                return null;
            }

            int tokenStart = TokenStartIndex();
            if (tokenStart == _strokes.Count)
            {
                Clear();
                return null;
            }

            var completedStrokes = _strokes.Skip(tokenStart).ToArray();

            var completed = new CompletedWord(
                completedStrokes,
                keyEvent.VirtualKey,
                logicalText,
                completedStrokes[0].SourceLayout);
            _lastCompleted = completed;
            Clear();
            return completed;
        }

        // Any letter typed after a preserved separator makes it part of the word again.
        _deferredPhysicalSeparatorIndex = -1;
        _strokes.Add(stroke);
        _logicalText.Add(logicalText);
        return null;
    }

    public CompletedWord? SnapshotCurrent()
    {
        if (_strokes.Count == 0)
        {
            return null;
        }

        int tokenStart = TokenStartIndex();
        if (tokenStart == _strokes.Count)
        {
            return null;
        }

        var currentStrokes = _strokes.Skip(tokenStart).ToArray();
        return new CompletedWord(
            currentStrokes,
            null,
            string.Empty,
            currentStrokes[0].SourceLayout);
    }

    public void MarkCurrentReplaced()
    {
        Clear();
    }

    public void Clear()
    {
        _strokes.Clear();
        _logicalText.Clear();
        _leadingSeparatorCount = 0;
        _deferredPhysicalSeparatorIndex = -1;
    }

    private int TokenStartIndex()
    {
        // Leading separators are skipped unless the whole buffered text is itself a dictionary
        // mapping.
        if (_leadingSeparatorCount <= 0 ||
            _isDictionaryMapping(string.Concat(_logicalText)))
        {
            return 0;
        }

        return Math.Min(_leadingSeparatorCount, _strokes.Count);
    }
}
