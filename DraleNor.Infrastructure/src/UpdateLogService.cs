namespace DraleNor.Infrastructure;

/// <summary>
/// The update attempt log. Messages are staged in memory as they happen; an update attempt writes
/// its own stages, its outcome and the messages staged meanwhile to StoragePaths.Logs/updates.log.
/// </summary>
public sealed class UpdateLogService(StoragePaths paths)
{
    private const int MaximumStaged = 100;
    private readonly object _gate = new();
    private readonly Queue<string> _staged = new();

    public void Stage(string message) => Add($"{DateTimeOffset.Now:O} {message}");

    public void StageFailure(string message, Exception exception) =>
        Add($"{DateTimeOffset.Now:O} {message} | {exception.GetType().Name}: {exception.Message}");

    public UpdateAttempt BeginAttempt(string component, string action) => new(this, component, action);

    private void Add(string line)
    {
        lock (_gate)
        {
            _staged.Enqueue(line.Replace("\r", " ").Replace("\n", " "));
            while (_staged.Count > MaximumStaged) _staged.Dequeue();
        }
    }

    private void Write(IEnumerable<string> lines)
    {
        try
        {
            Directory.CreateDirectory(paths.Logs);
            lock (_gate)
            {
                File.AppendAllLines(Path.Combine(paths.Logs, "updates.log"), lines.Concat(_staged));
                _staged.Clear();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// One attempt; disposing it without Fail or Succeed records that it ended without a result.
    /// </summary>
    public sealed class UpdateAttempt : IDisposable
    {
        private readonly UpdateLogService _log;
        private readonly List<string> _lines = [];
        private bool _finished;

        internal UpdateAttempt(UpdateLogService log, string component, string action)
        {
            _log = log;
            _lines.Add($"{DateTimeOffset.Now:O} BEGIN {component}: {action}");
        }

        public void Stage(string message) => _lines.Add($"{DateTimeOffset.Now:O} {message}");

        public void Fail(string stage, string message) => Finish($"FAILED at {stage}: {message}");

        public void Succeed(string stage, string message) => Finish($"SUCCEEDED at {stage}: {message}");

        public void Dispose()
        {
            if (!_finished) Finish("ENDED without a result");
        }

        private void Finish(string outcome)
        {
            _finished = true;
            _lines.Add($"{DateTimeOffset.Now:O} {outcome}");
            _log.Write(_lines);
        }
    }
}
