/*
 * Contract for the current AppSettings. The settings are loaded and saved asynchronously, and a
 * Changed event is raised.
 */
using DraleNor.Core.Models;

namespace DraleNor.Core.Abstractions;

public interface ISettingsService
{
    AppSettings Current { get; }

    event EventHandler? Changed;

    Task LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(CancellationToken cancellationToken = default);
}
