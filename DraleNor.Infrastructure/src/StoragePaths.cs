namespace DraleNor.Infrastructure;

/// <summary>
/// Where DraleNor keeps its files: under %LOCALAPPDATA%\DraleNor unless a root is given.
/// </summary>
public sealed class StoragePaths(string? root = null)
{
    /// <summary>
    /// Root is fixed at construction; a given root replaces the LocalApplicationData folder for
    /// every path below.
    /// </summary>
    public string Root { get; } = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleNor");
    /// <summary>
    /// Each property builds its path on access; nothing here creates folders or files.
    /// </summary>
    public string Settings => Path.Combine(Root, "settings.json");
    public string License => Path.Combine(Root, "license.json");
    public string Exclusions => Path.Combine(Root, "exclusions.json");
    public string PredictionLearning => Path.Combine(Root, "prediction-learning.json");
    public string UpdateState => Path.Combine(Root, "update-state.json");
    public string Logs => Path.Combine(Root, "logs");
    public string ApplicationUpdates => Path.Combine(Root, "updates");
    public string RocketAI => Path.Combine(Root, "rocket-ai");
    public string RocketAIActive => Path.Combine(RocketAI, "active");
    public string RocketAIPrevious => Path.Combine(RocketAI, "previous");
    public string RocketAITemporary => Path.Combine(RocketAI, "temp");
    public string ModelEnginesDirectory => Path.Combine(RocketAI, "downloads");
}
