/*
 * Contract for a list of excluded process names. The list is queried synchronously and changed
 * asynchronously.
 */
namespace DraleNor.Core.Abstractions;

public interface IApplicationExclusionService
{
    IReadOnlyCollection<string> ExcludedProcesses { get; }

    bool IsExcluded(string processName);

    Task AddAsync(string processName);

    Task RemoveAsync(string processName);
}
