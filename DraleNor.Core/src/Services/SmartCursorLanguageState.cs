using DraleNor.Core.Models;

namespace DraleNor.Core.Services;

public sealed class SmartCursorLanguageState
{
    /// <summary>
    /// Never Unknown once any known language has been confirmed; Unknown inputs are ignored.
    /// </summary>
    public ContextLanguage LastConfirmedLanguage { get; private set; }

    public SmartCursorLanguageState(ContextLanguage initialLanguage = ContextLanguage.Unknown)
    {
        Confirm(initialLanguage);
    }

    public void Confirm(ContextLanguage language)
    {
        if (language != ContextLanguage.Unknown)
        {
            LastConfirmedLanguage = language;
        }
    }

    /// <summary>
    /// Non-editable targets give Unknown without touching the remembered language; otherwise an
    /// Unknown detection falls back to the last confirmed one.
    /// </summary>
    public ContextLanguage Resolve(CaretContextDetection detection)
    {
        if (!detection.IsEditable)
        {
            return ContextLanguage.Unknown;
        }

        Confirm(detection.Language);
        return detection.Language != ContextLanguage.Unknown
            ? detection.Language
            : LastConfirmedLanguage;
    }
}
