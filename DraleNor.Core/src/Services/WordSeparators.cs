/*
 * Classifies typed input. Text is a separator if any character is whitespace, punctuation or a
 * symbol, and a fixed set of eleven virtual-key codes gets its own test.
 */
namespace DraleNor.Core.Services;

public static class WordSeparators
{
    /// <summary>
    /// An empty string returns false, because Any finds no character.
    /// </summary>
    public static bool IsSeparator(string logicalText) => logicalText.Any(character => char.IsWhiteSpace(character) || char.IsPunctuation(character) || char.IsSymbol(character));

    public static bool IsNavigationOrEditingKey(uint virtualKey) => virtualKey is 0x1B or 0x21 or 0x22 or 0x23 or 0x24 or 0x25 or 0x26 or 0x27 or 0x28 or 0x2D or 0x2E;
}
