/*
 * Writes log lines to a daily file and passes every message on to an optional update log.
 * Lifecycle and error entries are always written. Info entries are written only while the
 * DiagnosticsLogging setting is on, and that setting is read on each call. A line holds a
 * round-trip local timestamp, the level and the message, with line breaks flattened.
 */
using DraleNor.Core.Abstractions;

namespace DraleNor.Infrastructure;

public sealed class LoggingService(StoragePaths paths, ISettingsService settings, UpdateLogService? updateLog = null) : ILoggingService
{
    private readonly object _gate = new();

    public void Lifecycle(string technicalMessage) => Write("LIFECYCLE", technicalMessage, null, always: true);
    public void Info(string technicalMessage) => Write("INFO", technicalMessage, null);
    public void Error(string technicalMessage, Exception? exception = null) => Write("ERROR", technicalMessage, exception);

    private void Write(string level, string message, Exception? exception, bool always = false)
    {
        // The update log gets every message, including those the settings check below drops.
        if (exception is null) updateLog?.Stage(message); else updateLog?.StageFailure(message, exception);
        // ERROR and lifecycle entries bypass the diagnostics switch.
        if (!always && !settings.Current.DiagnosticsLogging && level != "ERROR") return;
        // File system failures in this block are swallowed, so a failed write does not reach the
        // caller.
        try
        {
            Directory.CreateDirectory(paths.Logs);
            var line = $"{DateTimeOffset.Now:O} [{level}] {Sanitize(message)}";
            // Only the exception's type name and message are kept; its stack trace is not written.
            if (exception is not null) line += " | " + exception.GetType().Name + ": " + Sanitize(exception.Message);
            // One file per local calendar day, e.g. dralenor-2024-03-05.log; the lock keeps
            // appends from concurrent callers of this instance from interleaving.
            lock (_gate) File.AppendAllText(Path.Combine(paths.Logs, $"dralenor-{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// CR and LF each become a space, so "a\r\nb" becomes "a  b" and one entry stays on one line.
    /// </summary>
    private static string Sanitize(string value) => value.Replace("\r", " ").Replace("\n", " ");
}
