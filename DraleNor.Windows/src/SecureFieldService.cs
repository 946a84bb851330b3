using DraleNor.Core.Abstractions;
using static DraleNor.Windows.NativeMethods;

namespace DraleNor.Windows;

/// <summary>
/// True when the focused control is an edit control with the password style.
/// </summary>
public sealed class SecureFieldService : ISecureFieldService
{
    public bool IsSecureFieldFocused()
    {
        var focus = FocusedControl();
        return ClassName(focus).Contains("Edit", StringComparison.OrdinalIgnoreCase) &&
               (GetWindowLong(focus, GwlStyle) & EsPassword) != 0;
    }
}
