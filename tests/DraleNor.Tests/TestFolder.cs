using DraleNor.Infrastructure;

namespace DraleNor.Tests;

/// <summary>
/// A temporary folder per test, with StoragePaths under it and the built-in engine beside the tests.
/// </summary>
public sealed class TestFolder : IDisposable
{
    public static readonly string BuiltInEngine = Path.Combine(AppContext.BaseDirectory, "RocketAIEngine");

    public TestFolder()
    {
        Root = Directory.CreateTempSubdirectory("dralenor-").FullName;
        Paths = new StoragePaths(Path.Combine(Root, "data"));
    }

    public string Root { get; }
    public StoragePaths Paths { get; }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
