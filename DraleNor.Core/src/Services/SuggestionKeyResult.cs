/*
 * Defines four result values; NotHandled is zero, so it is the default value.
 */
namespace DraleNor.Core.Services;

public enum SuggestionKeyResult
{
    NotHandled = 0,
    Handled = 1,
    Accepted = 2,
    Dismissed = 3
}
