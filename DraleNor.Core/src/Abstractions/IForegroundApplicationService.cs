/*
 * Contract for reading the foreground window, its focused control, its process name and its title.
 */
namespace DraleNor.Core.Abstractions;

public interface IForegroundApplicationService
{
    nint GetWindowHandle();

    nint GetFocusedControlHandle();

    string GetProcessName();

    string GetApplicationTitle();
}
