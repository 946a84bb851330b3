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
    public nint GetWindowHandle() => GetForegroundWindow();

    public nint GetFocusedControlHandle() => FocusedControl();

    public string GetProcessName()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var processId);
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName + ".exe";
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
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
