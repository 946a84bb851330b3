using System.Runtime.InteropServices;
using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;
using static DraleNor.Windows.NativeMethods;

namespace DraleNor.Windows;

/// <summary>
/// Types through SendInput: Backspace for each character to remove, then the text as Unicode
/// characters (Enter and Tab as their keys) or as physical keys. Every key is marked as injected
/// by DraleNor.
/// </summary>
public sealed class InputInjectionService : IInputInjectionService
{
    public void ReplaceText(string existingText, string replacement, string separator)
    {
        DeleteText(existingText, separator);
        InjectText(replacement, separator);
    }

    public void ReplaceWithPhysicalKeys(string existingText, IReadOnlyList<PhysicalKeyStroke> strokes, string separator)
    {
        DeleteText(existingText, separator);
        InjectPhysicalKeys(strokes, separator);
    }

    public void DeleteText(string existingText, string separator) =>
        Send(Enumerable.Repeat(0x08, existingText.Length + separator.Length).SelectMany(key => Key((ushort)key, 0, false)));

    public void InjectPhysicalKeys(IReadOnlyList<PhysicalKeyStroke> strokes, string separator)
    {
        Send(strokes.SelectMany(stroke =>
        {
            var key = Key((ushort)stroke.VirtualKey, (ushort)stroke.ScanCode, false);
            if (!stroke.Shift) return key;
            // Shift goes down before the key and up after it.
            var shift = Key(0x10, 0, false).ToArray();
            return key.Prepend(shift[0]).Append(shift[1]);
        }));
        InjectText(string.Empty, separator);
    }

    public void InjectText(string text, string separator) =>
        Send((text + separator).SelectMany(character => character switch
        {
            '\r' or '\n' => Key(0x0D, 0, false),
            '\t' => Key(0x09, 0, false),
            _ => Key(0, character, true)
        }));

    /// <summary>
    /// A key press and its release.
    /// </summary>
    private static IEnumerable<Input> Key(ushort virtualKey, ushort scanCode, bool unicode)
    {
        var flags = unicode ? KeyEventFUnicode : 0;
        foreach (var up in new[] { 0u, KeyEventFKeyUp })
            yield return new Input
            {
                Type = InputKeyboard,
                Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = scanCode, Flags = flags | up, ExtraInfo = KeyboardHookService.InjectedMarker },
            };
    }

    private static void Send(IEnumerable<Input> inputs)
    {
        var array = inputs.ToArray();
        if (array.Length > 0) SendInput((uint)array.Length, array, Marshal.SizeOf<Input>());
    }
}
