using System.Runtime.InteropServices;
using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;
using static DraleNor.Windows.NativeMethods;

namespace DraleNor.Windows;

/// <summary>
/// The low-level keyboard hook. It turns each key press into a HookEvent for the handler, marks the
/// keys DraleNor injected, turns the settings' hotkeys into ManualFix, Undo and TogglePause events,
/// and swallows what the handler asks. It must be created on a thread with a message loop.
/// </summary>
public sealed class KeyboardHookService : IDisposable
{
    /// <summary>
    /// The extra information InputInjectionService puts on every key it sends.
    /// </summary>
    public const uint InjectedMarker = 0x44524C4E;

    private static readonly HotkeyGesture ManualFixFallback = new(true, true, false, 0x20);
    private static readonly HotkeyGesture UndoFallback = new(true, true, false, 0x08);
    private static readonly HotkeyGesture PauseFallback = new(true, true, false, 0x50);

    private readonly ISettingsService _settings;
    private readonly IKeyboardLayoutService _layouts;
    private readonly Func<HookEvent, bool> _handler;
    private readonly LowLevelKeyboardProc _callback;
    private readonly nint _hook;

    public KeyboardHookService(ISettingsService settings, IKeyboardLayoutService layouts, Func<HookEvent, bool> handler)
    {
        _settings = settings;
        _layouts = layouts;
        _handler = handler;
        // The delegate is kept in a field so the collector cannot free it while Windows calls it.
        _callback = Callback;
        _hook = SetWindowsHookEx(WhKeyboardLl, _callback, GetModuleHandle(null), 0);
        if (_hook == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    public void Dispose() => UnhookWindowsHookEx(_hook);

    private nint Callback(int code, nint message, nint data)
    {
        if (code >= 0 && (message == WmKeyDown || message == WmSysKeyDown))
        {
            var key = Marshal.PtrToStructure<KeyboardHookData>(data);
            try
            {
                if (_handler(Create(key))) return 1;
            }
            catch (Exception)
            {
                // A failing handler must never block the user's typing.
            }
        }

        return CallNextHookEx(_hook, code, message, data);
    }

    private HookEvent Create(KeyboardHookData key)
    {
        bool Down(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
        var control = Down(0x11);
        var alt = Down(0x12);
        var shift = Down(0x10);
        var altGr = Down(0xA5) && control;
        var injected = key.ExtraInfo == InjectedMarker;
        var kind = HookEventKind.KeyDown;
        var virtualKey = key.VirtualKey;
        var settings = _settings.Current;
        if (!injected && (control || alt) && !altGr && virtualKey is not (>= 0x10 and <= 0x12 or >= 0xA0 and <= 0xA5))
        {
            kind = HotkeyGesture.Parse(settings.ManualFixHotkey, ManualFixFallback).Matches(virtualKey, control, alt, shift) ? HookEventKind.ManualFix
                : HotkeyGesture.Parse(settings.UndoHotkey, UndoFallback).Matches(virtualKey, control, alt, shift) ? HookEventKind.Undo
                : HotkeyGesture.Parse(settings.PauseHotkey, PauseFallback).Matches(virtualKey, control, alt, shift) ? HookEventKind.TogglePause
                : HookEventKind.KeyDown;
            // Any other chord (Ctrl+V, Ctrl+Backspace) edits the text: it reaches the buffer as
            // Delete, which ends the word being typed.
            if (kind == HookEventKind.KeyDown) virtualKey = 0x2E;
        }

        return new HookEvent(kind, virtualKey, key.ScanCode, shift, (GetKeyState(0x14) & 1) != 0, altGr, injected,
            key.Time, _layouts.GetActiveLayout());
    }
}
