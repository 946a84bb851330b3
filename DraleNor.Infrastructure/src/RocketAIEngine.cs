/*
 * Selects, checks and installs engine data packages made of a JSON manifest plus lexicon and
 * suggestion files. At construction the store picks the active slot, then the previous slot, then
 * the bundled directory, taking the first whose files match their manifest sizes and SHA-256
 * digests. ValidatePackageAsync checks a zip archive's flat layout, entry set, sizes and digests.
 * ActivateAsync then extracts it to a staging folder, moves the active slot to previous and moves
 * staging into active. ValidateManifest is shared by both paths and enforces the format range,
 * compatibility with the application version and the allowed resource names.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;

namespace DraleNor.Infrastructure;

/// <summary>
/// Schema-v2 packages add optional pretrained context indexes.
/// Schema-v1 packages remain supported by the same validator.
/// </summary>
public sealed class RocketAIEnginePackageStore
{
    /// <summary>
    /// Together with the next constant this bounds the accepted package_format_version to 1 or 2,
    /// checked in ValidateManifest.
    /// </summary>
    public const int MinimumSupportedPackageFormatVersion = 1;
    public const int SupportedPackageFormatVersion = 2;

    /// <summary>
    /// Every manifest must list all four of these names; the two context index names are accepted
    /// only in format 2.
    /// </summary>
    private static readonly string[] RequiredResources = ["arabic.lex", "arabic.suggestions.gz", "english.lex", "english.suggestions.gz"];
    private static readonly string[] OptionalContextResources = [PretrainedContextIndex.ArabicFileName, PretrainedContextIndex.EnglishFileName];
    /// <summary>
    /// Web defaults make matching case-insensitive, while the JsonPropertyName attributes on the
    /// manifest types supply the snake_case names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    public const string ManifestFileName = "rocket-ai-engine.json";
    /// <summary>
    /// 256 MiB, that is 268,435,456 bytes.
    /// </summary>
    public const long MaximumPackageBytes = 256L * 1024 * 1024;
    private readonly StoragePaths _paths;
    private readonly ILoggingService _log;
    private readonly string _builtInDirectory;
    private readonly string _appVersion;

    public RocketAIEnginePackageStore(StoragePaths paths, ILoggingService log, string builtInDirectory, string? appVersion = null)
    {
        _paths = paths;
        _log = log;
        _builtInDirectory = builtInDirectory;
        // This version is what ValidateManifest compares against each manifest's minimum and
        // maximum application versions.
        _appVersion = appVersion ?? DraleNorVersion.Current;
        // The constructor throws InvalidDataException when not even the built-in directory
        // validates.
        Active = ResolveBestEngine();
    }

    /// <summary>
    /// Set only by the constructor and by a successful ActivateAsync.
    /// </summary>
    public RocketAIEngineDescriptor Active { get; private set; }
    public event EventHandler<RocketAIEngineDescriptor>? Activated;

    public RocketAIEngineDescriptor ResolveBestEngine()
    {
        Directory.CreateDirectory(_paths.RocketAI);

        // Fail closed per installation slot, but never let a corrupt downloaded
        // candidate hide an intact bundled engine required by the application.
        if (TryValidateDirectory(_paths.RocketAIActive, false, out var active, out var activeError))
            return active!;
        // The error stays null when the slot directory does not exist, so an empty slot is skipped
        // silently and only a rejected one is logged.
        if (!string.IsNullOrWhiteSpace(activeError))
            _log.Error("Active Rocket AI Engine was rejected safely.", new InvalidDataException(activeError));

        if (TryValidateDirectory(_paths.RocketAIPrevious, false, out var previous, out var previousError))
        {
            _log.Info("Rocket AI Engine fallback selected previous downloaded version " + previous!.Version + ".");
            return previous!;
        }
        if (!string.IsNullOrWhiteSpace(previousError))
            _log.Error("Previous Rocket AI Engine was rejected safely.", new InvalidDataException(previousError));

        // The bundled engine is the last resort, so its failure is thrown rather than logged.
        if (TryValidateDirectory(_builtInDirectory, true, out var builtIn, out var builtInError))
            return builtIn!;

        throw new InvalidDataException("The built-in Rocket AI Engine is invalid: " + builtInError);
    }

    public async Task<RocketAIEngineValidation> ValidatePackageAsync(string packagePath, string? expectedVersion = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var stream = File.OpenRead(packagePath);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
            var manifestEntry = archive.GetEntry(ManifestFileName);
            // Only an entry at the archive root with exactly this name counts as the manifest.
            if (manifestEntry is null)
                return RocketAIEngineValidation.Invalid("The package must contain exactly one engine manifest.");

            RocketAIEngineManifest? manifest;
            await using (var input = manifestEntry.Open())
            {
                // Length is the entry's uncompressed size, so a manifest over 1,048,576 bytes is
                // refused before any JSON is parsed.
                if (manifestEntry.Length > 1024 * 1024) return RocketAIEngineValidation.Invalid("The package manifest exceeds the size limit.");
                manifest = await JsonSerializer.DeserializeAsync<RocketAIEngineManifest>(input, JsonOptions, cancellationToken);
            }
            // A non-null string means rejection; past this point manifest is known to be non-null.
            if (ValidateManifest(manifest, expectedVersion) is { } manifestError) return RocketAIEngineValidation.Invalid(manifestError);

            // The expected count is the manifest plus one per resource; ValidateManifest has
            // already ruled out duplicate resource paths.
            var expectedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ManifestFileName };
            foreach (var item in manifest!.Resources) expectedEntries.Add(item.Path);
            // Rejecting separators and empty names (directory entries) keeps every entry at the
            // archive root, which lets ActivateAsync extract by entry.Name alone.
            if (archive.Entries.Any(entry => entry.FullName.Contains('/') || entry.FullName.Contains('\\') || string.IsNullOrWhiteSpace(entry.Name)))
                return RocketAIEngineValidation.Invalid("The package contains an unsupported archive path.");
            var actualEntries = archive.Entries.Select(entry => entry.Name).ToArray();
            // The count check catches extra or repeated entries, and the name check catches
            // unknown files. Example: four resources expect five entries, so an archive with a
            // sixth file fails here; a missing resource is caught in the loop below.
            if (actualEntries.Length != expectedEntries.Count ||
                archive.Entries.Any(entry => entry.Name != ManifestFileName && manifest.Resources.All(resource => resource.Path != entry.Name)))
                return RocketAIEngineValidation.Invalid("The package contents do not match its signed manifest.");

            foreach (var item in manifest.Resources)
            {
                var resourceEntry = archive.GetEntry(item.Path);
                if (resourceEntry is null) return RocketAIEngineValidation.Invalid($"Resource '{item.Path}' is missing.");
                // The declared uncompressed length must equal the manifest size before any hashing
                // is done.
                if (resourceEntry.Length != item.Size) return RocketAIEngineValidation.Invalid($"Resource '{item.Path}' has an invalid size.");
                await using var input = resourceEntry.Open();
                // The hash covers the decompressed content. ToHexString yields uppercase, hence
                // the case-insensitive comparison.
                var digest = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken));
                if (!digest.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase)) return RocketAIEngineValidation.Invalid($"Resource '{item.Path}' has an invalid SHA-256 digest.");
            }
            return new RocketAIEngineValidation(true, null, manifest);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return RocketAIEngineValidation.Invalid(ex.Message); }
    }

    public async Task<RocketAIEngineDescriptor> ActivateAsync(string packagePath, string expectedVersion, CancellationToken cancellationToken = default)
    {
        // Here the version is mandatory, so the package must carry exactly the version named by
        // the release metadata.
        var validation = await ValidatePackageAsync(packagePath, expectedVersion, cancellationToken);
        if (!validation.IsValid || validation.Manifest is null) throw new InvalidDataException(validation.Error);

        Directory.CreateDirectory(_paths.RocketAITemporary);
        // A fresh GUID name gives each activation its own staging folder under the temporary root.
        var staging = Path.Combine(_paths.RocketAITemporary, "staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using (var archive = ZipFile.OpenRead(packagePath))
                foreach (var entry in archive.Entries) entry.ExtractToFile(Path.Combine(staging, entry.Name), overwrite: true);
            // The extracted files are hashed again on disk before any slot is touched.
            if (!TryValidateDirectory(staging, false, out _, out var stagingError)) throw new InvalidDataException(stagingError);

            // The old previous slot is moved aside rather than deleted, so it can be restored if
            // the swap fails.
            var retired = Path.Combine(_paths.RocketAITemporary, "retired-" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(_paths.RocketAIPrevious)) Directory.Move(_paths.RocketAIPrevious, retired);
            try
            {
                // Order matters: active must vacate its path before staging can be renamed into
                // it.
                if (Directory.Exists(_paths.RocketAIActive)) Directory.Move(_paths.RocketAIActive, _paths.RocketAIPrevious);
                Directory.Move(staging, _paths.RocketAIActive);
            }
            catch
            {
                // If active is missing but previous exists, the old active was moved and the
                // staging move failed, so it is moved back.
                if (!Directory.Exists(_paths.RocketAIActive) && Directory.Exists(_paths.RocketAIPrevious))
                    Directory.Move(_paths.RocketAIPrevious, _paths.RocketAIActive);
                // The retired copy returns only when the previous slot is empty.
                if (!Directory.Exists(_paths.RocketAIPrevious) && Directory.Exists(retired))
                    Directory.Move(retired, _paths.RocketAIPrevious);
                throw;
            }
            // The retired copy is discarded only after both moves succeed, and errors are ignored.
            TryDeleteDirectory(retired);

            // Active and the event change only after the engine validates at its final location.
            if (!TryValidateDirectory(_paths.RocketAIActive, false, out var activated, out var activatedError)) throw new InvalidDataException(activatedError);
            Active = activated!;
            // Subscribers are notified synchronously after Active already holds the new
            // descriptor.
            Activated?.Invoke(this, Active);
            _log.Info("Rocket AI Engine " + Active.Version + " activated atomically.");
            return Active;
        }
        finally { TryDeleteDirectory(staging); }
    }

    /// <summary>
    /// Writes a downloaded package, checked against its published size and SHA-256.
    /// </summary>
    public Task WriteVerifiedPackageAsync(Stream source, Stream destination, long expectedSize, string sha256, CancellationToken cancellationToken = default) =>
        ApplicationUpdateService.WriteVerifiedAsync(source, destination, expectedSize, sha256, cancellationToken);

    /// <summary>
    /// The active engine as release metadata: its version, offered as nothing newer.
    /// </summary>
    public Task<RocketAIEngineReleaseMetadata?> GetActiveMetadataAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<RocketAIEngineReleaseMetadata?>(Active.Manifest is not { } manifest ? null : new(
            Active.Version, Active.Version, false, string.Empty, string.Empty,
            manifest.MinimumAppVersion, manifest.MaximumAppVersion, manifest.PackageFormatVersion, null));

    /// <summary>
    /// Returns false with a null error when the directory is absent, and false with a message when
    /// it exists but fails any check.
    /// </summary>
    private bool TryValidateDirectory(string directory, bool builtIn, out RocketAIEngineDescriptor? descriptor, out string? error)
    {
        descriptor = null; error = null;
        try
        {
            var manifestPath = Path.Combine(directory, ManifestFileName);
            if (!File.Exists(manifestPath)) { error = Directory.Exists(directory) ? "Manifest not found." : null; return false; }
            var manifest = JsonSerializer.Deserialize<RocketAIEngineManifest>(File.ReadAllText(manifestPath), JsonOptions);
            if (ValidateManifest(manifest, null) is { } manifestError) { error = manifestError; return false; }
            foreach (var item in manifest!.Resources)
            {
                var path = Path.Combine(directory, item.Path);
                // The size check short-circuits before the whole file is read into memory and
                // hashed.
                if (!File.Exists(path) || new FileInfo(path).Length != item.Size ||
                    !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
                { error = $"Resource '{item.Path}' is invalid."; return false; }
            }
            // Each listed context index is loaded and the result discarded; an exception of the
            // kinds caught below rejects the directory.
            if (manifest.Resources.Any(item => item.Path == PretrainedContextIndex.ArabicFileName)) _ = PretrainedContextIndex.LoadOptional(directory, PredictionLanguage.Arabic);
            if (manifest.Resources.Any(item => item.Path == PretrainedContextIndex.EnglishFileName)) _ = PretrainedContextIndex.LoadOptional(directory, PredictionLanguage.English);
            descriptor = new RocketAIEngineDescriptor(directory, manifest.EngineVersion, builtIn, manifest);
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidDataException) { error = ex.Message; return false; }
    }

    /// <summary>
    /// Returns null when the manifest is acceptable, otherwise the first failing reason.
    /// </summary>
    private string? ValidateManifest(RocketAIEngineManifest? manifest, string? expectedVersion)
    {
        if (manifest is null) return "The package manifest is invalid.";
        // For example, a manifest with format 0 or 3 is rejected here.
        if (manifest.PackageFormatVersion is < MinimumSupportedPackageFormatVersion or > SupportedPackageFormatVersion) return "The package format is unsupported.";
        if (!ApplicationUpdateService.TrySemanticVersion(manifest.EngineVersion, out _)) return "The engine version is invalid.";
        // When an expected version is given, the match ignores case.
        if (expectedVersion is not null && !manifest.EngineVersion.Equals(expectedVersion, StringComparison.OrdinalIgnoreCase)) return "The engine version does not match the release metadata.";
        // The application's own version must parse too, otherwise every manifest is rejected with
        // this message.
        if (!ApplicationUpdateService.TrySemanticVersion(_appVersion, out var appVersion) ||
            !ApplicationUpdateService.TrySemanticVersion(manifest.MinimumAppVersion, out var minimumAppVersion))
            return "The application compatibility metadata is invalid.";
        if (appVersion < minimumAppVersion)
            return "This Rocket AI Engine requires a newer DraleNor application.";
        // A maximum application version is optional; when present it must parse and must not be
        // below the running version.
        if (!string.IsNullOrWhiteSpace(manifest.MaximumAppVersion))
        {
            if (!ApplicationUpdateService.TrySemanticVersion(manifest.MaximumAppVersion, out var maximumAppVersion)) return "The maximum application version is invalid.";
            if (appVersion > maximumAppVersion) return "This Rocket AI Engine is not compatible with this DraleNor application.";
        }
        // A default timestamp means generated_at was absent or left at its zero value.
        if (manifest.GeneratedAt == default) return "The package timestamp is invalid.";
        var allowedResources = new HashSet<string>(RequiredResources.Concat(OptionalContextResources), StringComparer.Ordinal);
        // These are three rules: no duplicate paths, all four required names present, and nothing
        // outside the six allowed names. Comparison is ordinal, so case matters here, unlike the
        // archive matching above.
        if (manifest.Resources.Select(x => x.Path).Distinct(StringComparer.Ordinal).Count() != manifest.Resources.Count ||
            RequiredResources.Any(required => manifest.Resources.All(item => item.Path != required)) ||
            manifest.Resources.Any(item => !allowedResources.Contains(item.Path))) return "The engine resource manifest is incomplete or contains unsupported resources.";
        var pretrainedContextResources = manifest.Resources.Where(item => OptionalContextResources.Contains(item.Path, StringComparer.Ordinal)).ToArray();
        // Format 1 may not carry context indexes, while format 2 may omit them.
        if (manifest.PackageFormatVersion == 1 && pretrainedContextResources.Length > 0) return "Package format 1 cannot contain pretrained context indexes.";
        // Each context index must declare kind pretrained_context and the index format version the
        // code supports; a missing format_version fails.
        if (pretrainedContextResources.Any(item => item.FormatVersion != PretrainedContextIndex.FormatVersion || !string.Equals(item.Kind, "pretrained_context", StringComparison.Ordinal)))
            return "The pretrained context resource metadata is unsupported.";
        // Sizes must be positive, and digests must be 64 hex characters, the text form of a
        // 32-byte SHA-256.
        if (manifest.Resources.Any(item => item.Size <= 0 || item.Sha256.Length != 64 || item.Sha256.Any(character => !Uri.IsHexDigit(character))))
            return "The engine resource metadata is invalid.";
        return null;
    }

    /// <summary>
    /// Best-effort cleanup that swallows every failure.
    /// </summary>
    private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
}

/// <summary>
/// Missing string fields deserialize as empty strings, which then fail the semantic version checks
/// in ValidateManifest.
/// </summary>
public sealed class RocketAIEngineManifest
{
    [JsonPropertyName("package_format_version")] public int PackageFormatVersion { get; set; }
    [JsonPropertyName("engine_version")] public string EngineVersion { get; set; } = "";
    [JsonPropertyName("minimum_app_version")] public string MinimumAppVersion { get; set; } = "";
    [JsonPropertyName("maximum_app_version")] public string? MaximumAppVersion { get; set; }
    [JsonPropertyName("generated_at")] public DateTimeOffset GeneratedAt { get; set; }
    [JsonPropertyName("resources")] public List<RocketAIEngineResource> Resources { get; set; } = [];
}

/// <summary>
/// Kind and FormatVersion are checked only for the pretrained context index resources.
/// </summary>
public sealed class RocketAIEngineResource
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("format_version")] public int? FormatVersion { get; set; }
}

/// <summary>
/// DataDirectory is the slot folder the engine was validated in; IsBuiltIn is true only for the
/// bundled directory.
/// </summary>
public sealed record RocketAIEngineDescriptor(string DataDirectory, string Version, bool IsBuiltIn, RocketAIEngineManifest? Manifest);
public sealed record RocketAIEngineValidation(bool IsValid, string? Error, RocketAIEngineManifest? Manifest)
{
    /// <summary>
    /// A null error is replaced by a generic message, so invalid results always carry text.
    /// </summary>
    public static RocketAIEngineValidation Invalid(string? error) => new(false, error ?? "Invalid Rocket AI Engine package.", null);
}
