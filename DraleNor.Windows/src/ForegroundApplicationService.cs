using System.Diagnostics;
using System.Text;
using DraleNor.Core.Abstractions;
using static DraleNor.Windows.NativeMethods;

namespace DraleNor.Windows;

/// <summary>
/// The foreground window, its focused control, its title and its process name with ".exe".
/// </summary>
public sealed class ForegroundApplicationService : IForegroundApplicationService
{
    private (nint Window, string Name) _last;

    public nint GetWindowHandle() => GetForegroundWindow();

    public nint GetFocusedControlHandle() => FocusedControl();

    /// <summary>
    /// Looked up once per foreground window, since the hook asks on every key.
    /// </summary>
    public string GetProcessName()
    {
        var window = GetForegroundWindow();
        if (window == _last.Window) return _last.Name;
        GetWindowThreadProcessId(window, out var processId);
        try
        {
            using var process = Process.GetProcessById((int)processId);
            _last = (window, process.ProcessName + ".exe");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _last = (window, string.Empty);
        }
        return _last.Name;
    }

    /// <summary>
    /// The screen position, in pixels, of the bottom of the foreground thread's caret, if it has one.
    /// </summary>
    public (int X, int Y)? GetCaretScreenPosition()
    {
        var info = new GuiThreadInfo { Size = System.Runtime.InteropServices.Marshal.SizeOf<GuiThreadInfo>() };
        if (!GetGUIThreadInfo(GetWindowThreadProcessId(GetForegroundWindow(), out _), ref info) || info.Caret == 0) return null;
        var point = new Point { X = info.CaretLeft, Y = info.CaretBottom };
        return ClientToScreen(info.Caret, ref point) ? (point.X, point.Y) : null;
    }

    public string GetApplicationTitle()
    {
        var title = new StringBuilder(512);
        return GetWindowText(GetForegroundWindow(), title, title.Capacity) > 0 ? title.ToString() : string.Empty;
    }
}
