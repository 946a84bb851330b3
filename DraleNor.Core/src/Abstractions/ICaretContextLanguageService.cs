/*
 * Contract for detecting the language at the caret, with the wait bounded by a timeout the caller
 * supplies.
 */
using DraleNor.Core.Models;

namespace DraleNor.Core.Abstractions;

public interface ICaretContextLanguageService
{
    CaretContextDetection Detect(TimeSpan timeout);
}
