using System.Runtime.InteropServices;
using System.Text;

namespace DraleNor.Windows;

/// <summary>
/// The Win32 calls the Windows services use; they are called only on Windows.
/// </summary>
internal static class NativeMethods
{
    public const int WhKeyboardLl = 13;
    public const int WmKeyDown = 0x0100;
    public const int WmSysKeyDown = 0x0104;
    public const int WmGetText = 0x000D;
    public const int WmGetTextLength = 0x000E;
    public const int WmInputLangChangeRequest = 0x0050;
    public const int EmGetSel = 0x00B0;
    public const int GwlStyle = -16;
    public const int EsPassword = 0x0020;
    public const uint SmtoAbortIfHung = 0x0002;
    public const uint InputKeyboard = 1;
    public const uint KeyEventFKeyUp = 0x0002;
    public const uint KeyEventFUnicode = 0x0004;

    /// <summary>
    /// A delegate passed to SetWindowsHookEx must stay referenced while the hook is installed, or
    /// the garbage collector can free it under native code.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int code, nint message, nint data);

    /// <summary>
    /// Field order and widths in these structures follow the native ones; reordering them breaks
    /// marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardHookData
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Input
    {
        public uint Type;
        public KeyboardInput Keyboard;
        // The union's larger mouse member sets the structure's size.
        private readonly ulong _padding;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GuiThreadInfo
    {
        /// <summary>
        /// Size must hold the structure's size before GetGUIThreadInfo is called, or the call
        /// fails.
        /// </summary>
        public int Size;
        public int Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public int CaretLeft, CaretTop, CaretRight, CaretBottom;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why the hook or SendInput failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int hook, LowLevelKeyboardProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    /// <summary>
    /// A null name gives the handle of the process's own executable.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    public static extern short GetKeyState(int key);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    public static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint window, StringBuilder text, int maximum);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint window, StringBuilder name, int maximum);

    [DllImport("user32.dll")]
    public static extern int GetWindowLong(nint window, int index);

    [DllImport("user32.dll")]
    public static extern nint GetKeyboardLayout(uint threadId);

    [DllImport("user32.dll")]
    public static extern int GetKeyboardLayoutList(int count, [Out] nint[]? layouts);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint LoadKeyboardLayout(string id, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int ToUnicodeEx(uint virtualKey, uint scanCode, byte[] keyState, StringBuilder text, int size, uint flags, nint layout);

    [DllImport("user32.dll")]
    public static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    /// <summary>
    /// These overloads differ only in how wParam and lParam are marshalled; all return 0 when the
    /// call fails or times out.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SendMessageTimeout(nint window, int message, nint wParam, StringBuilder lParam, uint flags, uint timeout, out nint result);

    /// <summary>
    /// The two out ints receive the selection start and end, as EM_GETSEL writes them through its
    /// two pointers.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint SendMessageTimeout(nint window, int message, out int wParam, out int lParam, uint flags, uint timeout, out nint result);

    [DllImport("user32.dll")]
    public static extern nint SendMessageTimeout(nint window, int message, nint wParam, nint lParam, uint flags, uint timeout, out nint result);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    public static extern bool MessageBeep(uint type);

    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    public static extern bool ClientToScreen(nint window, ref Point point);

    /// <summary>
    /// The focused control of the foreground window's thread, or the window itself.
    /// </summary>
    public static nint FocusedControl()
    {
        var window = GetForegroundWindow();
        var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
        return GetGUIThreadInfo(GetWindowThreadProcessId(window, out _), ref info) && info.Focus != 0 ? info.Focus : window;
    }

    public static string ClassName(nint window)
    {
        // 256 characters covers the longest class name; a failed call gives an empty string, which
        // no Edit check matches.
        var name = new StringBuilder(256);
        return GetClassName(window, name, name.Capacity) > 0 ? name.ToString() : string.Empty;
    }
}
