using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;

namespace DraleNor.Infrastructure;

/// <summary>
/// AppSettings stored as JSON at StoragePaths.Settings.
/// </summary>
public sealed class SettingsService(StoragePaths paths) : ISettingsService
{
    public AppSettings Current { get; private set; } = new();

    public event EventHandler? Changed;

    public Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Current becomes a new object, so code holding the old one misses later loads; Changed
        // fires on every load.
        Current = JsonFileStore.Read(paths.Settings, new AppSettings());
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // A failed write throws here, before Changed is raised.
        await JsonFileStore.WriteAsync(paths.Settings, Current, cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
