/*
 * Holds user preferences as settable properties, with initializers that supply first-run defaults.
 * Detection, correction, learning and both languages start enabled, and hotkeys are stored as text
 * in the Ctrl+Alt+Key form that HotkeyGesture.Parse reads.
 */
namespace DraleNor.Core.Models;

/// <summary>User-facing preferences.</summary>
public sealed class AppSettings
{
    public bool AutoDetection { get; set; } = true;
    public bool AutoCorrect { get; set; } = true;
    public bool CorrectionSuggestions { get; set; } = true;
    public DetectionMode DetectionMode { get; set; } = DetectionMode.Smart;
    public int MinimumWordLength { get; set; } = 3;
    public int UndoSensitivitySeconds { get; set; } = 5;
    public bool LearningFromUserEnabled { get; set; } = true;
    public bool ArabicEnabled { get; set; } = true;
    public bool EnglishEnabled { get; set; } = true;
    public bool SwitchKeyboardAfterCorrection { get; set; } = true;
    public bool SmartCursorLanguage { get; set; } = true;
    /// <summary>
    /// Hotkeys stay as plain strings here, so a malformed value is only noticed when parsed, and
    /// Parse then returns its fallback gesture.
    /// </summary>
    public string ManualFixHotkey { get; set; } = "Ctrl+Alt+Space";
    public string UndoHotkey { get; set; } = "Ctrl+Alt+Backspace";
    public string PauseHotkey { get; set; } = "Ctrl+Alt+P";
    public string UiLanguage { get; set; } = "en";
    /// <summary>
    /// Properties with no initializer, like this one, start false.
    /// </summary>
    public bool PlayCorrectionSound { get; set; }
    public bool StartWithWindows { get; set; }
    public bool ShowTrayIcon { get; set; } = true;
    public bool DiagnosticsLogging { get; set; }
    public bool FirstRunCompleted { get; set; }
    public bool TrayCloseHintShown { get; set; }
}
