using System.Globalization;
using System.Text;
using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;
using static DraleNor.Windows.NativeMethods;

namespace DraleNor.Windows;

/// <summary>
/// Windows keyboard layouts: the installed English and Arabic ones, what a key types in each
/// (ToUnicodeEx), and switching the foreground window's layout.
/// </summary>
public sealed class KeyboardLayoutService : IKeyboardLayoutService
{
    private const int EnglishLanguage = 0x09;
    private const int ArabicLanguage = 0x01;
    private const uint DoNotChangeKeyboardState = 0x4;

    public KeyboardLayoutService()
    {
        // A first call with no buffer returns the number of installed layouts.
        var count = GetKeyboardLayoutList(0, null);
        var installed = new nint[count];
        GetKeyboardLayoutList(count, installed);
        // FirstOrDefault gives 0 when no installed layout matches, and 0 selects loading one
        // instead.
        EnglishLayout = installed.FirstOrDefault(IsEnglish) is var english && english != 0 ? english : LoadKeyboardLayout("00000409", 0x80);
        ArabicLayout = installed.FirstOrDefault(IsArabic) is var arabic && arabic != 0 ? arabic : LoadKeyboardLayout("00000401", 0x80);
    }

    public nint EnglishLayout { get; }
    public nint ArabicLayout { get; }

    public nint GetActiveLayout() => GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), out _));

    /// <summary>
    /// The culture name of the layout's language, such as "en-US" or "ar-SA".
    /// </summary>
    public string GetLayoutId(nint layout)
    {
        try
        {
            // The low word of the handle is its language identifier; an unknown one gives an empty
            // string.
            return CultureInfo.GetCultureInfo((int)(layout & 0xFFFF)).Name;
        }
        catch (CultureNotFoundException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Only the low 10 bits, the primary language, are compared: 0x0409 &amp; 0x3FF = 0x09, so
    /// every sublanguage matches.
    /// </summary>
    public bool IsArabic(nint layout) => (layout & 0x3FF) == ArabicLanguage;

    public bool IsEnglish(nint layout) => (layout & 0x3FF) == EnglishLanguage;

    public string Convert(IReadOnlyList<PhysicalKeyStroke> strokes, nint targetLayout) =>
        string.Concat(strokes.Select(stroke => ConvertKey(stroke, targetLayout)));

    public string ConvertKey(PhysicalKeyStroke stroke, nint targetLayout)
    {
        var state = new byte[256];
        // 0x80 marks a key as held; 0x01 on the Caps Lock entry marks it toggled on.
        if (stroke.Shift) state[0x10] = 0x80;
        if (stroke.CapsLock) state[0x14] = 0x01;
        if (stroke.AltGr) state[0x11] = state[0x12] = 0x80;
        var text = new StringBuilder(8);
        // The flag keeps the call from changing keyboard state; a dead key returns a negative
        // length, which yields an empty string.
        var length = ToUnicodeEx(stroke.VirtualKey, stroke.ScanCode, state, text, text.Capacity, DoNotChangeKeyboardState, targetLayout);
        return length > 0 ? text.ToString(0, length) : string.Empty;
    }

    /// <summary>
    /// PostMessage only queues the request, so true does not mean the layout has switched.
    /// </summary>
    public bool SwitchForegroundLayout(nint layout) =>
        PostMessage(GetForegroundWindow(), WmInputLangChangeRequest, 0, layout);
}
