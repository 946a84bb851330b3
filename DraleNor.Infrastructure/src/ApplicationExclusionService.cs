using DraleNor.Core.Abstractions;

namespace DraleNor.Infrastructure;

/// <summary>
/// Excluded programs, stored as JSON. Names compare by file name ignoring case, so a browsed full
/// path and a captured "name.exe" of the same program match.
/// </summary>
public sealed class ApplicationExclusionService : IApplicationExclusionService
{
    private readonly object _gate = new();
    private readonly StoragePaths _paths;
    private List<string> _excluded;

    public ApplicationExclusionService(StoragePaths paths)
    {
        _paths = paths;
        _excluded = JsonFileStore.Read(paths.Exclusions, new List<string>());
    }

    public IReadOnlyCollection<string> ExcludedProcesses
    {
        get { lock (_gate) return _excluded.ToArray(); }
    }

    public bool IsExcluded(string processName)
    {
        var name = FileName(processName);
        lock (_gate) return name.Length > 0 && _excluded.Any(item => FileName(item).Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public Task AddAsync(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName) || IsExcluded(processName)) return Task.CompletedTask;
        return Change(list => list.Append(processName.Trim()));
    }

    public Task RemoveAsync(string processName) =>
        Change(list => list.Where(item => !item.Equals(processName, StringComparison.OrdinalIgnoreCase)));

    private Task Change(Func<IEnumerable<string>, IEnumerable<string>> change)
    {
        List<string> snapshot;
        lock (_gate) snapshot = _excluded = change(_excluded).ToList();
        return JsonFileStore.WriteAsync(_paths.Exclusions, snapshot);
    }

    private static string FileName(string value)
    {
        var trimmed = value.Trim();
        return trimmed[(trimmed.LastIndexOfAny(['\\', '/']) + 1)..];
    }
}
