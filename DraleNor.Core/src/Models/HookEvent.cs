/*
 * Hook event record holding an explicitly numbered kind, key codes, modifier states, an injected
 * flag, a timestamp and a layout handle.
 */
namespace DraleNor.Core.Models;

public enum HookEventKind
{
    KeyDown = 0,
    ManualFix = 1,
    Undo = 2,
    TogglePause = 3
}

public sealed record HookEvent(
    HookEventKind Kind,
    uint VirtualKey,
    uint ScanCode,
    bool Shift,
    bool CapsLock,
    bool AltGr,
    bool InjectedByDraleNor,
    long Timestamp,
    nint KeyboardLayout);
