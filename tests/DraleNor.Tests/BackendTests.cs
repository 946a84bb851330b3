using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using DraleNor.BackendStub;
using DraleNor.Core.Models;
using DraleNor.Core.Security;
using DraleNor.Infrastructure;
using Xunit;

namespace DraleNor.Tests;

/// <summary>
/// Licensing, updates and storage, against the backend stand-in on 127.0.0.1.
/// </summary>
public sealed class BackendTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly string _releases;
    private readonly BackendStub.BackendStub _backend;
    private readonly HttpClient _client;
    private readonly SettingsService _settings;
    private readonly LoggingService _log;

    public BackendTests()
    {
        // xUnit builds a new instance per test, so each test gets an empty releases folder and its
        // own BackendStub on a free port.
        _releases = Directory.CreateDirectory(Path.Combine(_folder.Root, "releases")).FullName;
        _backend = BackendStub.BackendStub.Start(releasesFolder: _releases);
        _client = new HttpClient { BaseAddress = _backend.BaseAddress };
        _settings = new SettingsService(_folder.Paths);
        _log = new LoggingService(_folder.Paths, _settings);
    }

    public void Dispose()
    {
        // The backend is closed before the folder it serves from is removed.
        _client.Dispose();
        _backend.Dispose();
        _folder.Dispose();
    }

    private LicenseSessionService License() => new(_folder.Paths, _client, _log);

    private UpdateManager Updates(LicenseSessionService license)
    {
        var store = new RocketAIEnginePackageStore(_folder.Paths, _log, TestFolder.BuiltInEngine, "1.0.0");
        return new UpdateManager(
            new ApplicationUpdateService(_client, _client, _folder.Paths, _log),
            new RocketAIEngineUpdateService(license, _folder.Paths, _log, _client, _client, store),
            new ProLearningSyncService(license, _folder.Paths, _log, _client, () => store.Active.Version),
            _folder.Paths,
            store.Active.Version,
            new UpdateLogService(_folder.Paths));
    }

    /// <summary>
    /// The version must end the file name, which is how BackendStub finds the newest installer.
    /// </summary>
    private void Publish(string version, string content = "installer") =>
        File.WriteAllText(Path.Combine(_releases, $"DraleNor-Setup-{version}.exe"), content);

    [Fact]
    public async Task ANewInstallationIsInTrialAndTheBackendRefusesActivation()
    {
        var license = License();
        Assert.Equal(LicenseStatus.Trial, license.Status);
        Assert.Equal(license.TrialDurationDays, license.TrialDaysRemaining);
        var started = license.TrialStartedAt;

        // BackendStub answers every licensed request with 403 invalid_license, so activation fails
        // and the trial is left as it was.
        var result = await license.ActivateAsync("user@example.com", "AAAA-BBBB-CCCC");
        Assert.False(result.Succeeded);
        Assert.Equal("The DraleNor license is invalid.", result.Message);
        Assert.Equal(LicenseStatus.Trial, license.Status);
        Assert.False(license.IsActivated);
        Assert.False(license.HasFeature(FeaturePermission.AIRefinement));
        Assert.False(license.TryGetCredentials(out _));
        Assert.False((await license.ValidateAsync(force: true)).Succeeded);

        // A second instance reads the same license file, so the trial start is kept rather than
        // restarted.
        var again = License();
        Assert.Equal(started, again.TrialStartedAt);
        Assert.Equal(LicenseStatus.Trial, again.Status);
        Assert.Equal(again.TrialDurationDays, again.TrialDaysRemaining);
    }

    [Fact]
    public void AnEditedTrialStartEndsTheTrialInsteadOfExtendingIt()
    {
        License();
        // A trial start in the future gives no days rather than extra ones.
        File.WriteAllText(_folder.Paths.License, """{"trialStartedAt":"2999-01-01T00:00:00+00:00"}""");
        Assert.Equal(0, License().TrialDaysRemaining);
        // A clock set back behind the latest time seen does not reopen the trial.
        var started = DateTimeOffset.UtcNow.AddDays(-10);
        // lastSeenAt is started + 20 days, which is 10 days ahead of now, so the clock looks set
        // back.
        File.WriteAllText(_folder.Paths.License, JsonSerializer.Serialize(new { trialStartedAt = started, lastSeenAt = started.AddDays(20) }));
        Assert.Equal(0, License().TrialDaysRemaining);
        // Without lastSeenAt, a start 10 days ago leaves 4 days.
        File.WriteAllText(_folder.Paths.License, JsonSerializer.Serialize(new { trialStartedAt = started }));
        Assert.Equal(4, License().TrialDaysRemaining);
        // An unreadable file closes the trial and reports NotActivated.
        File.WriteAllText(_folder.Paths.License, "not json");
        var unreadable = License();
        Assert.Equal(0, unreadable.TrialDaysRemaining);
        Assert.Equal(LicenseStatus.NotActivated, unreadable.Status);
    }

    [Fact]
    public void BackendErrorMessages()
    {
        // A non-blank server message is shown as it is; a blank one, even a single space, falls
        // back to text chosen by code and status.
        Assert.Equal("Server says no", BackendErrors.Message(HttpStatusCode.Forbidden, "invalid_license", "Server says no"));
        Assert.Equal("This license is active on a different installation.", BackendErrors.Message(HttpStatusCode.NotFound, "device_mismatch", " "));
        Assert.Equal("The licensing endpoint or license was not found.", BackendErrors.Message(HttpStatusCode.NotFound, "other", ""));
        Assert.Equal("Too many licensing requests. Please try again later.", BackendErrors.Message(HttpStatusCode.TooManyRequests, "", ""));
        Assert.Equal("The licensing server is temporarily unavailable.", BackendErrors.Message(HttpStatusCode.BadGateway, "", ""));
        // A status with no text of its own is reported by its number.
        Assert.Equal("The licensing request failed with 418.", BackendErrors.Message((HttpStatusCode)418, "", ""));
    }

    [Fact]
    public async Task ApplicationUpdateCheckComparesTheServedVersion()
    {
        var service = new ApplicationUpdateService(_client, _client, _folder.Paths, _log);
        // Nothing is published yet, so BackendStub answers 404 and the check fails.
        Assert.False((await service.CheckAsync()).Succeeded);

        Publish(DraleNorVersion.Current);
        var same = await service.CheckAsync();
        Assert.True(same.Succeeded);
        Assert.False(same.Metadata!.UpdateAvailable);

        Publish("99.1.0");
        // Release notes come from the .txt file with the installer's name.
        File.WriteAllText(Path.Combine(_releases, "DraleNor-Setup-99.1.0.txt"), "Faster fixes.");
        var newer = await service.CheckAsync();
        Assert.True(newer.Metadata!.UpdateAvailable);
        Assert.Equal("99.1.0", newer.Metadata.LatestVersion);
        Assert.Equal("Faster fixes.", newer.Metadata.ReleaseNotes);
        // 9 is the length of the default content "installer".
        Assert.Equal(9, newer.Metadata.InstallerSize);
    }

    [Fact]
    public async Task ADownloadThatDiffersFromTheServedHashFailsAndLeavesNoFile()
    {
        Publish("99.1.0");
        var updates = Updates(License());
        await updates.CheckApplicationAsync(force: true);
        Assert.Equal(UpdateStatus.UpdateAvailable, updates.Snapshot.Application.Status);

        // The check saw the hash of "installer"; the file now holds "tampered", so the downloaded
        // bytes cannot match it.
        Publish("99.1.0", "tampered");
        var result = await updates.DownloadAndInstallApplicationAsync();
        Assert.False(result.Succeeded);
        Assert.False(result.InstallerLaunched);
        Assert.Equal(UpdateStatus.UpdateFailed, updates.Snapshot.Application.Status);
        Assert.Empty(Directory.GetFiles(_folder.Paths.ApplicationUpdates));
        Assert.Contains("FAILED", File.ReadAllText(Path.Combine(_folder.Paths.Logs, "updates.log")));
    }

    [Fact]
    public async Task UpdateManagerThrottlesUnforcedChecksAndKeepsItsState()
    {
        Publish("99.1.0");
        // The unforced check saves its result, which a new manager reads back from disk.
        await Updates(License()).CheckApplicationAsync(force: false);

        Publish("99.2.0");
        var restarted = Updates(License());
        Assert.Equal(UpdateStatus.UpdateAvailable, restarted.Snapshot.Application.Status);
        Assert.Equal("99.1.0", restarted.Snapshot.Application.LatestVersion);
        // Still inside the throttle interval, so the unforced check does not see 99.2.0; only the
        // forced one does.
        await restarted.CheckApplicationAsync(force: false);
        Assert.Equal("99.1.0", restarted.Snapshot.Application.LatestVersion);
        await restarted.CheckApplicationAsync(force: true);
        Assert.Equal("99.2.0", restarted.Snapshot.Application.LatestVersion);
    }

    [Fact]
    public async Task EngineUpdateAndLearningSyncNeedAnActivatedLicense()
    {
        var license = License();
        var store = new RocketAIEnginePackageStore(_folder.Paths, _log, TestFolder.BuiltInEngine, "1.0.0");
        var engineUpdate = new RocketAIEngineUpdateService(license, _folder.Paths, _log, _client, _client, store);
        // A trial license cannot check for engines, and CheckedAt stays null.
        var result = await engineUpdate.CheckAndApplyAsync();
        Assert.False(result.Succeeded);
        Assert.Null(result.CheckedAt);

        // Even with a learning file present, sync is refused.
        File.WriteAllText(_folder.Paths.PredictionLearning, "{}");
        Assert.False(await new ProLearningSyncService(license, _folder.Paths, _log, _client, () => "1.0.0").SyncAsync());
    }

    private string Package(string version, Action<List<Dictionary<string, object>>>? tamper = null)
    {
        var path = Path.Combine(_folder.Root, $"engine-{version}.zip");
        var resources = new List<Dictionary<string, object>>();
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Built-in .json files are not packed; every other file is listed with its size and
            // uppercase hex SHA-256.
            foreach (var file in Directory.GetFiles(TestFolder.BuiltInEngine).Where(file => !file.EndsWith(".json")))
            {
                var bytes = File.ReadAllBytes(file);
                resources.Add(new() { ["path"] = Path.GetFileName(file), ["size"] = bytes.Length, ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)) });
                archive.CreateEntryFromFile(file, Path.GetFileName(file));
            }
            // tamper runs after the files are packed and before the manifest is written, so it
            // changes only the listed metadata.
            tamper?.Invoke(resources);
            using var manifest = new StreamWriter(archive.CreateEntry(RocketAIEnginePackageStore.ManifestFileName).Open());
            manifest.Write(JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["package_format_version"] = 2,
                ["engine_version"] = version,
                ["minimum_app_version"] = "1.0.0",
                ["generated_at"] = DateTimeOffset.UtcNow,
                ["resources"] = resources,
            }));
        }
        return path;
    }

    [Fact]
    public async Task PackageStoreActivatesValidPackagesAndRefusesABadDigest()
    {
        var store = new RocketAIEnginePackageStore(_folder.Paths, _log, TestFolder.BuiltInEngine, "1.0.0");
        Assert.True(store.Active.IsBuiltIn);
        Assert.Equal("1.0.0", store.Active.Version);

        await store.ActivateAsync(Package("1.1.0"), "1.1.0");
        await store.ActivateAsync(Package("1.2.0"), "1.2.0");
        Assert.Equal("1.2.0", store.Active.Version);
        Assert.False(store.Active.IsBuiltIn);
        // Activating 1.2.0 moved 1.1.0 into the previous folder.
        Assert.Contains("1.1.0", File.ReadAllText(Path.Combine(_folder.Paths.RocketAIPrevious, RocketAIEnginePackageStore.ManifestFileName)));

        // The first resource's listed digest no longer matches its file.
        var bad = Package("1.3.0", resources => resources[0]["sha256"] = new string('0', 64));
        Assert.False((await store.ValidatePackageAsync(bad, "1.3.0")).IsValid);
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ActivateAsync(bad, "1.3.0"));
        // A fresh store reads from disk, showing the failed activation left 1.2.0 active.
        Assert.Equal("1.2.0", new RocketAIEnginePackageStore(_folder.Paths, _log, TestFolder.BuiltInEngine, "1.0.0").Active.Version);
    }

    [Fact]
    public void LoggingWritesErrorsAndLifecycleAlwaysAndInfoOnlyWithDiagnostics()
    {
        // With DiagnosticsLogging off, Info is dropped while Error and Lifecycle are always
        // written.
        _log.Info("quiet info");
        _log.Error("an error", new IOException("disk"));
        _log.Lifecycle("started");
        // Set in memory without SaveAsync; the next Info call must already see it.
        _settings.Current.DiagnosticsLogging = true;
        _log.Info("loud info");
        // The log file is named by the local date.
        var text = File.ReadAllText(Path.Combine(_folder.Paths.Logs, $"dralenor-{DateTime.Now:yyyy-MM-dd}.log"));
        Assert.DoesNotContain("quiet info", text);
        Assert.Contains("[ERROR] an error | IOException: disk", text);
        Assert.Contains("[LIFECYCLE] started", text);
        Assert.Contains("[INFO] loud info", text);
    }

    [Fact]
    public async Task SettingsAndExclusionsSurviveANewInstance()
    {
        _settings.Current.UiLanguage = "ar";
        _settings.Current.MinimumWordLength = 4;
        await _settings.SaveAsync();
        var settings = new SettingsService(_folder.Paths);
        await settings.LoadAsync();
        Assert.Equal(("ar", 4), (settings.Current.UiLanguage, settings.Current.MinimumWordLength));

        var exclusions = new ApplicationExclusionService(_folder.Paths);
        // A full path and a bare name in other case count as one exclusion, matched by file name
        // ignoring case.
        await exclusions.AddAsync(@"C:\Program Files\Editor\Code.exe");
        await exclusions.AddAsync("code.EXE");
        var reloaded = new ApplicationExclusionService(_folder.Paths);
        Assert.Single(reloaded.ExcludedProcesses);
        Assert.True(reloaded.IsExcluded("Code.exe"));
        Assert.False(reloaded.IsExcluded("notepad.exe"));
        // Removing by full path clears the single entry both adds produced.
        await reloaded.RemoveAsync(@"C:\Program Files\Editor\Code.exe");
        Assert.False(new ApplicationExclusionService(_folder.Paths).IsExcluded("code.exe"));
    }
}
