/*
 * Answers next-word questions from a read-only binary phrase file loaded whole into memory: given
 * the last one or two typed words, it returns candidate following words with their stored
 * frequencies. The constructor checks the header and that the sections sit back to back, and every
 * later read trusts those offsets. Lookups go word text → word id (binary search by hash, then
 * string comparison) → bigram or trigram group (binary search by id pair) → a run of edges.
 * GetFollowing merges the bigram and trigram runs, letting trigram hits win, and ranks the result;
 * FindFollowing reuses it for a single candidate.
 */
using DraleNor.Core.Models;
using System.Buffers.Binary;
using System.Text;

namespace DraleNor.Infrastructure;

/// <summary>
/// Sorted lookup table over the pretrained phrase corpus, held in memory.
/// </summary>
internal sealed class PretrainedContextIndex
{
    /// <summary>
    /// Must equal the unsigned 16-bit value at byte 8 of the header.
    /// </summary>
    public const int FormatVersion = 1;
    public const string ArabicFileName = "arabic.context";
    public const string EnglishFileName = "english.context";

    /// <summary>
    /// Compared as ASCII against the first six bytes of the file.
    /// </summary>
    private const string Magic = "ALCTX1";
    private const int HeaderSize = 64;
    private const int WordEntrySize = 16;
    private const int GroupEntrySize = 16;
    private const int EdgeEntrySize = 8;
    /// <summary>
    /// Keeps the low 56 bits, so Hash output and the hashes stored in the word table must be masked
    /// the same way to compare equal.
    /// </summary>
    private const ulong HashMask = (1UL << 56) - 1UL;

    /// <summary>
    /// The whole file; every offset field below indexes into this array.
    /// </summary>
    private readonly byte[] _data;
    private readonly PredictionLanguage _language;
    private readonly int _wordCount;
    private readonly int _bigramGroupCount;
    private readonly int _trigramGroupCount;
    private readonly int _edgeCount;
    private readonly int _wordTableOffset;
    private readonly int _stringBlobOffset;
    private readonly int _bigramTableOffset;
    private readonly int _trigramTableOffset;
    private readonly int _edgeTableOffset;

    /// <summary>
    /// The header and layout checks run here once, so the readers below can trust the offsets and
    /// counts.
    /// </summary>
    private PretrainedContextIndex(byte[] data, PredictionLanguage language)
    {
        _data = data;
        _language = language;
        if (data.Length < HeaderSize || Encoding.ASCII.GetString(data, 0, Magic.Length) != Magic)
            throw new InvalidDataException("Invalid pretrained context header.");

        // Byte 6 of the header names the language: 1 for Arabic, 2 for anything else.
        var expectedLanguage = language == PredictionLanguage.Arabic ? (byte)1 : (byte)2;
        if (data[6] != expectedLanguage || ReadUInt16(8) != FormatVersion)
            throw new InvalidDataException("Unsupported pretrained context language or format.");

        _wordCount = ReadInt32(12);
        _bigramGroupCount = ReadInt32(16);
        _trigramGroupCount = ReadInt32(20);
        _edgeCount = ReadInt32(24);
        _wordTableOffset = CheckedOffset(ReadInt64(32));
        _stringBlobOffset = CheckedOffset(ReadInt64(40));
        _bigramTableOffset = CheckedOffset(ReadInt64(48));
        _trigramTableOffset = CheckedOffset(ReadInt64(56));
        // The header stores no edge table offset; the edges start straight after the trigram
        // groups. An overflow in this checked sum throws OverflowException, not
        // InvalidDataException.
        _edgeTableOffset = checked(_trigramTableOffset + (_trigramGroupCount * GroupEntrySize));

        // The sections must be contiguous: the word table at byte 64, the string blob right after
        // it, the bigram table after the blob, the trigram table next, and the edges ending
        // exactly at the end of the file. For example, 10 words put the blob at 64 + 10 × 16 =
        // 224.
        if (_wordCount < 0 || _bigramGroupCount < 0 || _trigramGroupCount < 0 || _edgeCount < 0 ||
            _wordTableOffset != HeaderSize ||
            _stringBlobOffset != checked(_wordTableOffset + (_wordCount * WordEntrySize)) ||
            _bigramTableOffset < _stringBlobOffset ||
            _trigramTableOffset != checked(_bigramTableOffset + (_bigramGroupCount * GroupEntrySize)) ||
            checked(_edgeTableOffset + (_edgeCount * EdgeEntrySize)) != data.Length)
            throw new InvalidDataException("Invalid pretrained context index layout.");
    }

    /// <summary>
    /// Returns null only when the file is absent; a file that exists but is malformed throws from
    /// the constructor.
    /// </summary>
    public static PretrainedContextIndex? LoadOptional(string dataDirectory, PredictionLanguage language)
    {
        var fileName = language == PredictionLanguage.Arabic ? ArabicFileName : EnglishFileName;
        var path = Path.Combine(dataDirectory, fileName);
        if (!File.Exists(path))
            return null;
        return new PretrainedContextIndex(File.ReadAllBytes(path), language);
    }

    /// <summary>
    /// Only the last two entries of previousWords are used. An empty list, maxResults of zero or
    /// less, or an unknown last word give an empty array.
    /// </summary>
    public IReadOnlyList<PretrainedContextCandidate> GetFollowing(IReadOnlyList<string> previousWords, int maxResults)
    {
        if (maxResults <= 0 || previousWords.Count == 0)
            return [];

        var w1Id = FindWordId(AnySoftKeyboardLexicon.Normalize(previousWords[^1], _language));
        if (w1Id < 0)
            return [];

        var candidates = new Dictionary<int, PretrainedContextCandidate>();
        // Bigram groups are keyed as (last word, -1). Each group contributes at most three times
        // maxResults edges, so 5 requested results read up to 15 edges.
        AddGroup(candidates, _bigramTableOffset, _bigramGroupCount, w1Id, -1, 1, maxResults * 3);
        if (previousWords.Count > 1)
        {
            // Trigram groups are keyed as (word before last, last word), matching the order
            // FindGroup compares.
            var w2Id = FindWordId(AnySoftKeyboardLexicon.Normalize(previousWords[^2], _language));
            if (w2Id >= 0)
                AddGroup(candidates, _trigramTableOffset, _trigramGroupCount, w2Id, w1Id, 2, maxResults * 3);
        }

        var comparer = _language == PredictionLanguage.Arabic ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        // Trigram hits rank above bigram hits, then higher counts come first. Equal counts fall
        // back to word order, case-insensitive except for Arabic.
        return candidates.Values
            .OrderByDescending(item => item.ContextOrder)
            .ThenByDescending(item => item.Count)
            .ThenBy(item => item.Word, comparer)
            .Take(maxResults)
            .ToArray();
    }

    /// <summary>
    /// Returns null if the candidate is not in the word table. Otherwise it asks GetFollowing for
    /// up to 64 results, so a word ranked below 64th is not found.
    /// </summary>
    public PretrainedContextCandidate? FindFollowing(IReadOnlyList<string> previousWords, string candidate)
    {
        var normalized = AnySoftKeyboardLexicon.Normalize(candidate, _language);
        if (FindWordId(normalized) < 0)
            return null;
        return GetFollowing(previousWords, HeaderSize)
            .FirstOrDefault(item => item.Word.Equals(normalized, _language == PredictionLanguage.Arabic ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds the edges of one group to target, keyed by word id. A word already present is replaced
    /// only by a higher order, or by the same order with a higher frequency.
    /// </summary>
    private void AddGroup(
        Dictionary<int, PretrainedContextCandidate> target,
        int tableOffset,
        int groupCount,
        int first,
        int second,
        int order,
        int maxResults)
    {
        var groupIndex = FindGroup(tableOffset, groupCount, first, second);
        if (groupIndex < 0)
            return;

        var entry = tableOffset + (groupIndex * GroupEntrySize);
        var start = ReadInt32(entry + 8);
        var count = ReadInt32(entry + 12);
        // Written as start > _edgeCount - count so that start + count cannot overflow while the
        // range is checked.
        if (start < 0 || count < 0 || start > _edgeCount - count)
            throw new InvalidDataException("Invalid pretrained context group.");

        // Takes the group's edges in stored order, so the cap keeps the first ones in the file.
        for (var i = 0; i < Math.Min(count, maxResults); i++)
        {
            var edge = _edgeTableOffset + ((start + i) * EdgeEntrySize);
            var wordId = ReadInt32(edge);
            var frequency = ReadUInt32(edge + 4);
            var candidate = new PretrainedContextCandidate(ReadWord(wordId), frequency, order);
            if (!target.TryGetValue(wordId, out var existing) ||
                order > existing.ContextOrder ||
                (order == existing.ContextOrder && frequency > existing.Count))
                target[wordId] = candidate;
        }
    }

    /// <summary>
    /// Binary search over group entries sorted by first id, then second id, both ascending as
    /// signed integers. Returns the entry index, or -1 when there is no match.
    /// </summary>
    private int FindGroup(int tableOffset, int count, int first, int second)
    {
        var low = 0;
        var high = count - 1;
        while (low <= high)
        {
            // Computed this way so low + high cannot overflow.
            var mid = low + ((high - low) >> 1);
            var entry = tableOffset + (mid * GroupEntrySize);
            var candidateFirst = ReadInt32(entry);
            var candidateSecond = ReadInt32(entry + 4);
            var comparison = candidateFirst != first
                ? candidateFirst.CompareTo(first)
                : candidateSecond.CompareTo(second);
            if (comparison < 0)
                low = mid + 1;
            else if (comparison > 0)
                high = mid - 1;
            else
                return mid;
        }
        return -1;
    }

    /// <summary>
    /// Returns the word's id, which is its position in the hash-sorted word table, or -1 for an
    /// empty or unknown word.
    /// </summary>
    private int FindWordId(string word)
    {
        if (word.Length == 0)
            return -1;
        // English words are looked up in lower case, as the lexicon holds them.
        var hash = Hash(word.ToLowerInvariant());
        var low = 0;
        var high = _wordCount - 1;
        while (low <= high)
        {
            var mid = low + ((high - low) >> 1);
            // The first eight bytes of each 16-byte word entry hold its hash.
            var candidateHash = ReadUInt64(_wordTableOffset + (mid * WordEntrySize));
            if (candidateHash < hash)
                low = mid + 1;
            else if (candidateHash > hash)
                high = mid - 1;
            else
            {
                // Several words can share a hash, so the search steps back to the first entry with
                // this hash. It then scans forward, comparing decoded text until the run of equal
                // hashes ends.
                var first = mid;
                while (first > 0 && ReadUInt64(_wordTableOffset + ((first - 1) * WordEntrySize)) == hash)
                    first--;
                for (var id = first; id < _wordCount && ReadUInt64(_wordTableOffset + (id * WordEntrySize)) == hash; id++)
                {
                    if (ReadWord(id).Equals(word, _language == PredictionLanguage.Arabic ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                        return id;
                }
                return -1;
            }
        }
        return -1;
    }

    /// <summary>
    /// Decodes a word from its entry: bytes 8–11 hold the offset into the string blob and bytes
    /// 12–13 hold the UTF-8 byte length.
    /// </summary>
    private string ReadWord(int id)
    {
        // The unsigned cast rejects negative ids and ids past the end with one comparison.
        if ((uint)id >= (uint)_wordCount)
            throw new InvalidDataException("Invalid context word identifier.");
        var entry = _wordTableOffset + (id * WordEntrySize);
        var offset = ReadInt32(entry + 8);
        var length = ReadUInt16(entry + 12);
        var absolute = checked(_stringBlobOffset + offset);
        // The string must lie entirely inside the blob, which ends where the bigram table begins.
        if (absolute < _stringBlobOffset || absolute + length > _bigramTableOffset)
            throw new InvalidDataException("Invalid context word data.");
        return Encoding.UTF8.GetString(_data, absolute, length);
    }

    /// <summary>
    /// Rejects header offsets that are negative, beyond the file, or too large for an int index.
    /// </summary>
    private int CheckedOffset(long value)
    {
        if (value < 0 || value > int.MaxValue || value > _data.Length)
            throw new InvalidDataException("Invalid context index offset.");
        return (int)value;
    }

    private int ReadInt32(int offset) => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(offset, sizeof(int)));
    private long ReadInt64(int offset) => BinaryPrimitives.ReadInt64LittleEndian(_data.AsSpan(offset, sizeof(long)));
    private ushort ReadUInt16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(offset, sizeof(ushort)));
    private uint ReadUInt32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(offset, sizeof(uint)));
    private ulong ReadUInt64(int offset) => BinaryPrimitives.ReadUInt64LittleEndian(_data.AsSpan(offset, sizeof(ulong)));

    /// <summary>
    /// Multiply-xor hash over each UTF-16 code unit, mixing the low byte and then the high byte.
    /// The result is masked to 56 bits, and the word table must be built with the same function.
    /// </summary>
    internal static ulong Hash(string value)
    {
        unchecked
        {
            ulong hash = 14695981039346656037UL;
            foreach (var ch in value)
            {
                hash ^= (byte)ch;
                hash *= 1099511628211UL;
                hash ^= (byte)(ch >> 8);
                hash *= 1099511628211UL;
            }
            return hash & HashMask;
        }
    }
}

/// <summary>
/// Count is the edge frequency. ContextOrder is 1 for a bigram hit and 2 for a trigram hit.
/// </summary>
internal sealed record PretrainedContextCandidate(string Word, uint Count, int ContextOrder);
