/*
 * Contract for three log channels: lifecycle, info, and errors with an optional exception.
 */
namespace DraleNor.Core.Abstractions;

public interface ILoggingService
{
    void Lifecycle(string technicalMessage);

    void Info(string technicalMessage);

    void Error(string technicalMessage, Exception? exception = null);
}
