namespace DraleNor.Core.Models;

/// <summary>
/// Unified result of the application and Rocket AI engine update checks.
/// </summary>
/// <param name="Application">Application update status.</param>
/// <param name="RocketAIEngine">Rocket AI engine update status.</param>
public sealed record UpdateSnapshot(
    UpdateComponentSnapshot Application,
    UpdateComponentSnapshot RocketAIEngine
)
{
    /// <summary>
    /// True when at least one component reports an available update.
    /// </summary>
    public bool HasAvailableUpdates =>
        Application.Status == UpdateStatus.UpdateAvailable
        || RocketAIEngine.Status == UpdateStatus.UpdateAvailable;
}
