/*
 * Coordinates update checks for the application and the RocketAI engine, plus a ProLearning sync.
 * It keeps an in-memory UpdateSnapshot for the UI and an UpdateStateDocument on disk. Each check
 * or sync method takes a semaphore and, unless forced, skips itself if its last attempt falls
 * inside its throttle window. Otherwise it records the attempt time, calls the matching service,
 * updates the snapshot and writes the whole document. Snapshot changes go through SetApplication
 * or SetRocketAI, which raise StateChanged, and disk writes go through PersistAsync. The
 * application check and install share one semaphore; the engine check and learning sync share
 * another.
 */
using DraleNor.Core.Models;

namespace DraleNor.Infrastructure;

public sealed class UpdateManager
{
    /// <summary>
    /// Saved between runs as JSON; attempt times drive throttling, and the application and engine
    /// success times and versions seed the startup snapshot.
    /// </summary>
    public sealed class UpdateStateDocument
    {
        public DateTimeOffset? LastApplicationAttempt { get; set; }
        public DateTimeOffset? LastApplicationSuccess { get; set; }
        public string? LatestApplicationVersion { get; set; }
        public string? ReleaseNotes { get; set; }
        public DateTimeOffset? LastRocketAIEngineAttempt { get; set; }
        public DateTimeOffset? LastRocketAIEngineSuccess { get; set; }
        public string? LatestRocketAIEngineVersion { get; set; }
        public DateTimeOffset? LastProLearningAttempt { get; set; }
        public DateTimeOffset? LastProLearningSuccess { get; set; }
    }

    /// <summary>
    /// Applies only to the application check, through the one-argument RecentlyAttempted; the
    /// engine check and learning sync pass 12 hours instead.
    /// </summary>
    private static readonly TimeSpan AutomaticThrottle = TimeSpan.FromMinutes(30);

    private readonly ApplicationUpdateService _application;
    private readonly RocketAIEngineUpdateService _rocketAI;
    private readonly ProLearningSyncService _learningSync;
    private readonly StoragePaths _paths;
    private readonly UpdateLogService? _updateLog;
    /// <summary>
    /// Mutated in place by the locked methods and written out whole by PersistAsync, so one write
    /// carries every component's latest fields.
    /// </summary>
    private UpdateStateDocument _persisted;
    private readonly SemaphoreSlim _applicationLock = new(1, 1);
    /// <summary>
    /// Shared by the engine check and the learning sync, so those two never run at the same time;
    /// the application lock is separate from it.
    /// </summary>
    private readonly SemaphoreSlim _proSyncLock = new(1, 1);
    /// <summary>
    /// The two locks above may overlap, so each snapshot change is made under this lock and each
    /// state file write under the next, and neither component's change is lost.
    /// </summary>
    private readonly object _snapshotLock = new();
    private readonly SemaphoreSlim _persistLock = new(1, 1);

    public UpdateSnapshot Snapshot { get; private set; }
    /// <summary>
    /// Raised after every snapshot change, on the thread that made the change, including the
    /// progress handler during an install.
    /// </summary>
    public event EventHandler<UpdateSnapshot>? StateChanged;
    public UpdateManager(
        ApplicationUpdateService application,
        RocketAIEngineUpdateService rocketAI,
        ProLearningSyncService learningSync,
        StoragePaths paths,
        string activeEngineVersion,
        UpdateLogService? updateLog = null)
    {
        _application = application;
        _rocketAI = rocketAI;
        _learningSync = learningSync;
        _paths = paths;
        _updateLog = updateLog;
        // Falls back to an empty document when the file is absent, which leaves every component
        // unthrottled and Unknown.
        _persisted = JsonFileStore.Read(paths.UpdateState, new UpdateStateDocument());
        // The engine status always starts Unknown, while the application status is derived from
        // the saved result; latest versions fall back to the running version so the UI never shows
        // a null.
        Snapshot = new UpdateSnapshot(
            new UpdateComponentSnapshot(
                PersistedApplicationStatus(_persisted),
                DraleNorVersion.Current,
                _persisted.LatestApplicationVersion ?? DraleNorVersion.Current,
                0,
                null,
                _persisted.LastApplicationSuccess,
                _persisted.ReleaseNotes),
            new UpdateComponentSnapshot(
                UpdateStatus.Unknown,
                activeEngineVersion,
                _persisted.LatestRocketAIEngineVersion ?? activeEngineVersion,
                0,
                null,
                _persisted.LastRocketAIEngineSuccess,
                null));
    }

    /// <summary>
    /// Runs the three steps in order, each with its own throttle and lock; force is passed to all,
    /// and a cancellation or exception in one stops the later ones.
    /// </summary>
    public async Task CheckAllAsync(bool force, CancellationToken cancellationToken = default)
    {
        await CheckApplicationAsync(force, cancellationToken);
        await CheckRocketAIEngineAsync(force, cancellationToken);
        await SyncProLearningAsync(force, cancellationToken);
    }

    public async Task CheckRocketAIEngineAsync(bool force, CancellationToken cancellationToken = default)
    {
        await _proSyncLock.WaitAsync(cancellationToken);
        try
        {
            // With force false, an attempt 5 hours ago skips the call, while one 13 hours ago
            // proceeds.
            if (!force && RecentlyAttempted(_persisted.LastRocketAIEngineAttempt, TimeSpan.FromHours(12)))
            {
                return;
            }

            // Stored before the call, so a failed check still starts the 12-hour throttle window.
            _persisted.LastRocketAIEngineAttempt = DateTimeOffset.UtcNow;
            SetRocketAI(Snapshot.RocketAIEngine with { Status = UpdateStatus.Checking });
            RocketAIEngineUpdateResult result = await _rocketAI.CheckAndApplyAsync(cancellationToken);
            if (!result.Succeeded)
            {
                // Only the status changes; the earlier current and latest versions remain, and the
                // persisted success fields stay untouched.
                SetRocketAI(Snapshot.RocketAIEngine with { Status = UpdateStatus.UnableToCheck });
                await PersistAsync(cancellationToken);
                return;
            }

            _persisted.LastRocketAIEngineSuccess = result.CheckedAt;
            _persisted.LatestRocketAIEngineVersion = result.Metadata.LatestVersion;
            // Replaces the whole component, so the Checking status and all earlier values give way
            // to the service's reported versions and check time.
            SetRocketAI(new UpdateComponentSnapshot(
                UpdateStatus.UpToDate,
                result.Metadata.CurrentVersion,
                result.Metadata.LatestVersion,
                0,
                null,
                result.CheckedAt,
                null));
            await PersistAsync(cancellationToken);
        }
        finally { _proSyncLock.Release(); }
    }

    public async Task SyncProLearningAsync(bool force, CancellationToken cancellationToken = default)
    {
        await _proSyncLock.WaitAsync(cancellationToken);
        try
        {
            if (!force && RecentlyAttempted(_persisted.LastProLearningAttempt, TimeSpan.FromHours(12)))
            {
                return;
            }

            _persisted.LastProLearningAttempt = DateTimeOffset.UtcNow;
            // A false result leaves LastProLearningSuccess as it was but still persists the new
            // attempt time; the snapshot is not touched here.
            if (await _learningSync.SyncAsync(cancellationToken))
            {
                _persisted.LastProLearningSuccess = DateTimeOffset.UtcNow;
            }
            await PersistAsync(cancellationToken);
        }
        finally { _proSyncLock.Release(); }
    }

    public async Task CheckApplicationAsync(bool force, CancellationToken cancellationToken = default)
    {
        // Holding this lock also keeps a check from overlapping
        // DownloadAndInstallApplicationAsync.
        await _applicationLock.WaitAsync(cancellationToken);
        try
        {
            if (!force && RecentlyAttempted(_persisted.LastApplicationAttempt))
            {
                return;
            }

            // attempt is null when no log service was given, so every log call uses ?.; the using
            // disposes it on each exit after this line, including the failure return.
            using var attempt = _updateLog?.BeginAttempt("DraleNor application", "check for update");
            attempt?.Stage("Stage: preparing authenticated update check.");
            // Recorded before the call, so a failure still counts toward the 30-minute throttle.
            _persisted.LastApplicationAttempt = DateTimeOffset.UtcNow;
            SetApplication(Snapshot.Application with { Status = UpdateStatus.Checking });
            ApplicationUpdateResult result = await _application.CheckAsync(cancellationToken);
            if (!result.Succeeded)
            {
                attempt?.Fail("application update check", result.Message);
                SetApplication(Snapshot.Application with { Status = UpdateStatus.UnableToCheck });
                await PersistAsync(cancellationToken);
                return;
            }

            _persisted.LastApplicationSuccess = result.CheckedAt;
            _persisted.LatestApplicationVersion = result.Metadata.LatestVersion;
            _persisted.ReleaseNotes = result.Metadata.ReleaseNotes;
            // UpdateAvailable comes straight from the service's metadata here, unlike the startup
            // status, which compares the versions itself.
            SetApplication(new UpdateComponentSnapshot(
                result.Metadata.UpdateAvailable ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate,
                result.Metadata.CurrentVersion,
                result.Metadata.LatestVersion,
                0,
                null,
                result.CheckedAt,
                result.Metadata.ReleaseNotes));
            // For example, an available 1.5.0 logs "Update 1.5.0 is available."; otherwise the
            // running version is logged as current.
            attempt?.Succeed("application update check", result.Metadata.UpdateAvailable
                ? $"Update {result.Metadata.LatestVersion} is available."
                : $"Version {result.Metadata.CurrentVersion} is current.");
            await PersistAsync(cancellationToken);
        }
        finally { _applicationLock.Release(); }
    }

    /// <summary>
    /// Not throttled and writes no state file; the status follows the service's progress reports,
    /// and the result is handed back to the caller.
    /// </summary>
    public async Task<ApplicationUpdateResult> DownloadAndInstallApplicationAsync(CancellationToken cancellationToken = default)
    {
        await _applicationLock.WaitAsync(cancellationToken);
        try
        {
            using var attempt = _updateLog?.BeginAttempt("DraleNor application", "download and install update");
            attempt?.Stage("Stage: validating selected release metadata.");
            // Each reported status is logged as a stage and copied into the application snapshot,
            // which raises StateChanged.
            var progress = new Progress<UpdateStatus>(status =>
            {
                attempt?.Stage($"Stage: {status}.");
                SetApplication(Snapshot.Application with { Status = status });
            });
            ApplicationUpdateResult result = await _application.DownloadAndInstallAsync(progress, cancellationToken);
            if (!result.Succeeded)
            {
                attempt?.Fail("application download/validation/installer launch", result.Message);
                // A success leaves the last reported progress status in place; only failure forces
                // UpdateFailed.
                SetApplication(Snapshot.Application with { Status = UpdateStatus.UpdateFailed });
            }
            else
            {
                attempt?.Succeed("installer launch", result.Message);
            }
            return result;
        }
        finally { _applicationLock.Release(); }
    }

    /// <summary>
    /// With the 30-minute window, an attempt 10 minutes ago counts as recent and one 31 minutes ago
    /// does not; a future timestamp gives a negative gap and also counts as recent.
    /// </summary>
    private bool RecentlyAttempted(DateTimeOffset? value) =>
        value is not null && DateTimeOffset.UtcNow - value.Value < AutomaticThrottle;
    private static bool RecentlyAttempted(DateTimeOffset? value, TimeSpan throttle) =>
        value is not null && DateTimeOffset.UtcNow - value.Value < throttle;

    private void SetApplication(UpdateComponentSnapshot value)
    {
        // The with expression copies the record, so the engine half set by the other lock holder
        // is kept; the event then reads Snapshot again outside the lock.
        lock (_snapshotLock) Snapshot = Snapshot with { Application = value };
        StateChanged?.Invoke(this, Snapshot);
    }

    private void SetRocketAI(UpdateComponentSnapshot value)
    {
        lock (_snapshotLock) Snapshot = Snapshot with { RocketAIEngine = value };
        StateChanged?.Invoke(this, Snapshot);
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        // If cancellation fires while waiting, WaitAsync throws before the try, so no release is
        // owed.
        await _persistLock.WaitAsync(cancellationToken);
        // IO and access errors are swallowed: the in-memory document stays current, and the next
        // PersistAsync rewrites it whole.
        try { await JsonFileStore.WriteAsync(_paths.UpdateState, _persisted, cancellationToken); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally { _persistLock.Release(); }
    }

    /// <summary>
    /// Called only from the constructor, and attempt times are ignored, so after a failed check the
    /// status still reflects the last successful one.
    /// </summary>
    private static UpdateStatus PersistedApplicationStatus(UpdateStateDocument state)
    {
        // Any unparseable version or missing success yields Unknown rather than guessing.
        if (state.LastApplicationSuccess is null
            || !ApplicationUpdateService.TrySemanticVersion(DraleNorVersion.Current, out Version? current)
            || !ApplicationUpdateService.TrySemanticVersion(state.LatestApplicationVersion, out Version? latest))
        {
            return UpdateStatus.Unknown;
        }
        // For example, 1.4.0 running with 1.5.0 saved gives UpdateAvailable; equal or older saved
        // versions give UpToDate.
        return latest > current ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate;
    }
}
