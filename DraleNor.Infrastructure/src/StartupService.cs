using Microsoft.Win32;

namespace DraleNor.Infrastructure;

/// <summary>
/// Starts DraleNor with Windows through the current user's Run key; does nothing elsewhere.
/// </summary>
public sealed class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DraleNor";

    public void SetEnabled(bool enabled, string? executablePath)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled && !string.IsNullOrWhiteSpace(executablePath)) key.SetValue(ValueName, $"\"{executablePath}\"");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
