/*
 * Enumerations for detection strictness and for the language inferred from context, with Unknown
 * listed first.
 */
namespace DraleNor.Core.Models;

public enum DetectionMode
{
    Conservative,
    Smart,
    Aggressive
}

public enum ContextLanguage
{
    Unknown,
    Arabic,
    English
}
