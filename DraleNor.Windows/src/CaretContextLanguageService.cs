using System.Text;
using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;
using DraleNor.Core.Services;
using static DraleNor.Windows.NativeMethods;

namespace DraleNor.Windows;

/// <summary>
/// Reads the focused edit control's text and caret (within the timeout) and classifies the letters
/// around the caret; any other control is unavailable.
/// </summary>
public sealed class CaretContextLanguageService : ICaretContextLanguageService
{
    public CaretContextDetection Detect(TimeSpan timeout)
    {
        var focus = FocusedControl();
        // A zero or negative timeout still waits 1 ms; fractions are dropped by the cast, so 1.7
        // ms becomes 1.
        var milliseconds = (uint)Math.Max(1, timeout.TotalMilliseconds);
        // Any class containing Edit in any case, such as RichEdit20W, is read; SendMessageTimeout
        // returns 0 on failure or timeout.
        if (!ClassName(focus).Contains("Edit", StringComparison.OrdinalIgnoreCase) ||
            SendMessageTimeout(focus, WmGetTextLength, 0, 0, SmtoAbortIfHung, milliseconds, out var length) == 0)
            return CaretContextDetection.Unavailable;

        // One extra slot for the terminating null that WM_GETTEXT writes.
        var text = new StringBuilder((int)length + 1);
        if (SendMessageTimeout(focus, WmGetText, text.Capacity, text, SmtoAbortIfHung, milliseconds, out _) == 0 ||
            SendMessageTimeout(focus, EmGetSel, out var start, out _, SmtoAbortIfHung, milliseconds, out _) == 0)
            return CaretContextDetection.Unavailable;

        var value = text.ToString();
        // The text can change between the messages, so the selection start is clamped to keep both
        // slices in range.
        var caret = Math.Clamp(start, 0, value.Length);
        return CaretContextDetection.Editable(CaretContextClassifier.ClassifyEditableContext(true, value, value[..caret], value[caret..]));
    }
}
