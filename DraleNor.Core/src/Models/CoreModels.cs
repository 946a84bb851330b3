/*
 * Immutable records for hotkeys, captured keystrokes, completed words and layout candidates.
 * HotkeyGesture turns text such as "Ctrl+Alt+P" into three modifier flags plus a virtual-key code.
 * Matches then compares a pressed key and its modifier state against that gesture, field by field.
 */
namespace DraleNor.Core.Models;

public sealed record HotkeyGesture(bool Control, bool Alt, bool Shift, uint VirtualKey)
{
    /// <summary>
    /// Modifier names may come in any order or case. The key is the last part that is not a
    /// modifier, so "Ctrl+Alt+Space" sets Control and Alt with key 0x20. Blank input, modifiers
    /// alone or an unknown key name return fallback instead of throwing.
    /// </summary>
    public static HotkeyGesture Parse(string value, HotkeyGesture fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var parts = value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var control = parts.Any(p => p.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || p.Equals("Control", StringComparison.OrdinalIgnoreCase));
        var alt = parts.Any(p => p.Equals("Alt", StringComparison.OrdinalIgnoreCase));
        var shift = parts.Any(p => p.Equals("Shift", StringComparison.OrdinalIgnoreCase));
        var keyPart = parts.LastOrDefault(p => !p.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) && !p.Equals("Control", StringComparison.OrdinalIgnoreCase) && !p.Equals("Alt", StringComparison.OrdinalIgnoreCase) && !p.Equals("Shift", StringComparison.OrdinalIgnoreCase));
        if (!TryVirtualKey(keyPart, out var key)) return fallback;
        return new HotkeyGesture(control, alt, shift, key);
    }

    /// <summary>
    /// All four fields must be equal, so a gesture without Shift does not match while Shift is also
    /// held.
    /// </summary>
    public bool Matches(uint virtualKey, bool control, bool alt, bool shift) => VirtualKey == virtualKey && Control == control && Alt == alt && Shift == shift;

    private static bool TryVirtualKey(string? name, out uint key)
    {
        key = 0;
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name.Equals("Space", StringComparison.OrdinalIgnoreCase)) { key = 0x20; return true; }
        if (name.Equals("Backspace", StringComparison.OrdinalIgnoreCase)) { key = 0x08; return true; }
        if (name.Equals("Tab", StringComparison.OrdinalIgnoreCase)) { key = 0x09; return true; }
        if (name.Equals("Enter", StringComparison.OrdinalIgnoreCase)) { key = 0x0D; return true; }
        // A letter is upper-cased before it becomes the code, so "p" and "P" both give 0x50.
        if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0])) { key = (uint)char.ToUpperInvariant(name[0]); return true; }
        // "F13" parses as a number but fails the 1 to 12 range check, and "Fx" fails TryParse, so
        // both return false.
        if ((name.Length == 2 || name.Length == 3) && name[0] is 'F' or 'f' && int.TryParse(name[1..], out var fn) && fn is >= 1 and <= 12)
        {
            // Function-key codes are consecutive, so F1 gives 0x70 and F12 gives 0x7B.
            key = (uint)(0x70 + fn - 1); return true;
        }
        return false;
    }
}

public sealed record PhysicalKeyStroke(uint VirtualKey, uint ScanCode, bool Shift, bool CapsLock, bool AltGr, long Timestamp, nint SourceLayout);

public sealed record CompletedWord(IReadOnlyList<PhysicalKeyStroke> Strokes, uint? SeparatorVirtualKey, string? SeparatorText, nint SourceLayout);

public sealed record LayoutCandidate(string Text, string LayoutId, nint LayoutHandle);
