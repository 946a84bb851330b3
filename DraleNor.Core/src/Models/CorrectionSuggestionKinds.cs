/*
 * Enumerations that label a suggestion's language, its source and the kind of character edit it
 * represents.
 */
namespace DraleNor.Core.Models;

public enum CorrectionSuggestionLanguage
{
    Arabic,
    English
}

public enum CorrectionSuggestionSource
{
    AnySoftKeyboard
}

public enum CorrectionEditKind
{
    MissingCharacter,
    ExtraCharacter,
    IncorrectCharacter,
    AdjacentTransposition
}
