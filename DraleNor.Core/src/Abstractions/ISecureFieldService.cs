/*
 * Contract that reports whether the focused field is a secure one.
 */
namespace DraleNor.Core.Abstractions;

public interface ISecureFieldService
{
    bool IsSecureFieldFocused();
}
