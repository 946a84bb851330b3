/*
 * Asks a license-gated metadata endpoint for the newest engine package and checks the reply. If a
 * newer, compatible version is offered, it downloads the package to a temporary file, checks size
 * and hash while writing, validates it, and passes it to the package store for activation. The
 * store's active version is read both for the request body and for the version comparison. When a
 * signed ticket can be obtained, the metadata request and the download each carry the ticket
 * header and the token-hash header. Rejections the code expects come back as a failed result,
 * while other errors propagate after the temporary file is cleaned up.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;
using DraleNor.Core.Security;

namespace DraleNor.Infrastructure;

/// <summary>
/// Describes an offered release as returned to callers. CurrentVersion is the active package's
/// version at check time, and Sha256 is the server's digest trimmed and lower-cased.
/// </summary>
public sealed record RocketAIEngineReleaseMetadata(
    string CurrentVersion,
    string LatestVersion,
    bool UpdateAvailable,
    string DownloadUrl,
    string Sha256,
    string MinimumAppVersion,
    string? MaximumAppVersion,
    int PackageFormatVersion,
    long? PackageSize);

/// <summary>
/// Outcome of one check. Succeeded is true both when the active engine is already current and when
/// a new one was activated, and only the second case sets Activated. CheckedAt is null only for the
/// license failures that end before any request is sent.
/// </summary>
public sealed record RocketAIEngineUpdateResult(
    bool Succeeded,
    string Message,
    RocketAIEngineReleaseMetadata? Metadata,
    DateTimeOffset? CheckedAt,
    bool Activated = false);

/// <summary>
/// Checks the DraleNor metadata endpoint and activates a
/// license-gated Rocket.AI engine artifact after integrity checks.
/// </summary>
public sealed class RocketAIEngineUpdateService
{
    /// <summary>
    /// Relative path, resolved against the metadata client's BaseAddress when the request is sent.
    /// </summary>
    public const string MetadataEndpoint = "api/v1/dralenor/rocket-ai-engine";

    private readonly LicenseSessionService _license;
    private readonly StoragePaths _paths;
    private readonly ILoggingService _log;
    private readonly HttpClient _client;
    /// <summary>
    /// Separate client for the package download. TryTrustedUri compares hosts against _client, not
    /// this one.
    /// </summary>
    private readonly HttpClient _downloadClient;
    private readonly RocketAIEnginePackageStore _packages;
    /// <summary>
    /// Web defaults give case-insensitive camelCase matching, so Success, Valid and Error bind
    /// without explicit names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public RocketAIEngineUpdateService(
        LicenseSessionService license,
        StoragePaths paths,
        ILoggingService log,
        HttpClient client,
        HttpClient downloadClient,
        RocketAIEnginePackageStore packages)
    {
        _license = license;
        _paths = paths;
        _log = log;
        _client = client;
        _downloadClient = downloadClient;
        _packages = packages;
    }

    /// <summary>
    /// Runs the whole check in order: license gate, metadata request, reply checks, version
    /// comparison, then download, validation and activation. HTTP errors other than 404, unreadable
    /// JSON, and exceptions from the download, write, validation or activation propagate to the
    /// caller.
    /// </summary>
    public async Task<RocketAIEngineUpdateResult> CheckAndApplyAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_license.HasFeature(FeaturePermission.AIRefinement))
        {
            return new(false, "AI 精修深度内核仅对 Pro/高级授权开放。", null, null);
        }

        // The null check covers a TryGet that reports success without supplying credentials.
        if (!_license.TryGetCredentials(out var license) || license is null)
        {
            return new(false, "请先连接 DraleNor License Server。", null, null);
        }
        var deviceId = license.DeviceId;
        // The backend knows the activation token by its SHA-256.
        string? tokenHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(license.ActivationToken)));

        // The body reports the active engine version and the supported package format, so the
        // server can choose a matching release.
        var metadataRequest = new HttpRequestMessage(HttpMethod.Post, MetadataEndpoint)
        {
            Content = JsonContent.Create(new MetadataRequest
            {
                LicenseKey = license.LicenseKey,
                Email = license.Email,
                Product = "dralenor",
                DeviceId = deviceId,
                CurrentAppVersion = DraleNorVersion.Current,
                CurrentEngineVersion = _packages.Active.Version,
                PackageFormatVersion = RocketAIEnginePackageStore.SupportedPackageFormatVersion
            })
        };
        // The headers are added only when a signed ticket is obtained; otherwise the request
        // carries just the body. ToHexString yields upper-case hex, so the hash is lower-cased for
        // the header.
        if (await _license.TryGetSignedAccessTicketAsync(cancellationToken) is { } ticket &&
            tokenHash is not null)
        {
            metadataRequest.Headers.TryAddWithoutValidation("X-DraleNor-Access-Ticket", ticket);
            metadataRequest.Headers.TryAddWithoutValidation(
                "X-License-Token-Hash",
                tokenHash.Trim().ToLowerInvariant());
        }
        using var response = await _client.SendAsync(
            metadataRequest,
            cancellationToken);
        // A 404 is treated as nothing published yet and is returned as a failure rather than
        // thrown.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return new(false, "更新服务器尚未提供 DraleNor AI 新内核。", null, DateTimeOffset.UtcNow);
        }
        response.EnsureSuccessStatusCode();
        var metadata = await response.Content.ReadFromJsonAsync<MetadataResponse>(JsonOptions, cancellationToken)
                       ?? throw new InvalidDataException("AI 新内核 metadata 格式有误。");
        // A reply marked valid but unsuccessful is reported with the server's error text or a
        // format message. Any other unsuccessful or invalid reply falls to the next check and gets
        // a rejection message.
        if (!metadata.Success && metadata.Valid)
        {
            return new(
                false,
                metadata.Error ?? "AI 新内核 metadata 格式有误。",
                null,
                DateTimeOffset.UtcNow);
        }
        if (!metadata.Success || !metadata.Valid)
        {
            return new(
                false,
                metadata.Error ?? "更新服务器拒绝了授权验证。",
                null,
                DateTimeOffset.UtcNow);
        }

        // Values are trimmed before the checks, so surrounding whitespace from the server cannot
        // fail the hash length test or the version parse.
        var latestVersion = metadata.LatestEngineVersion?.Trim();
        var downloadUrl = metadata.DownloadUrl?.Trim();
        var sha256 = metadata.Sha256?.Trim().ToLowerInvariant();
        var minimumAppVersion = metadata.MinimumAppVersion?.Trim();
        var maximumAppVersion = metadata.MaximumAppVersion?.Trim();

        // After lower-casing, the hash must be exactly 64 hex characters; for example, a
        // 63-character value is rejected here.
        if (string.IsNullOrWhiteSpace(latestVersion) ||
            string.IsNullOrWhiteSpace(downloadUrl) ||
            string.IsNullOrWhiteSpace(sha256) ||
            string.IsNullOrWhiteSpace(minimumAppVersion) ||
            TrySha256(sha256) is false)
        {
            return new(false, "AI 新内核 metadata 缺少必要字段或文件指纹无效。", null, DateTimeOffset.UtcNow);
        }

        // Only letters, digits, '.', '-' and '_' are allowed, so a value such as "1.2/../x" is
        // refused before it reaches the store.
        if (latestVersion.Any(character => !(char.IsLetterOrDigit(character) || character is '.' or '-' or '_')))
        {
            return new(false, "AI 新内核版本号格式无效。", null, DateTimeOffset.UtcNow);
        }

        if (metadata.PackageFormatVersion != RocketAIEnginePackageStore.SupportedPackageFormatVersion)
        {
            return new(false, "AI 新内核包格式不受当前 DraleNor 支持。", null, DateTimeOffset.UtcNow);
        }

        // Rejects a missing size, zero, negatives, and anything above the store's limit. The size
        // later bounds the verified write.
        if (metadata.PackageSize is null or < 1 or > RocketAIEnginePackageStore.MaximumPackageBytes)
        {
            return new(false, "AI 新内核文件大小无效。", null, DateTimeOffset.UtcNow);
        }

        if (!IsCompatible(minimumAppVersion, maximumAppVersion))
        {
            return new(
                false,
                $"AI 新内核 {latestVersion} 不兼容当前 DraleNor {DraleNorVersion.Current}。",
                null,
                DateTimeOffset.UtcNow);
        }

        // packageUri is assigned only on success, and it is what the download actually requests.
        if (!TryTrustedUri(downloadUrl, out var packageUri))
        {
            return new(false, "AI 新内核下载地址不是可信的 HTTPS 域名。", null, DateTimeOffset.UtcNow);
        }

        // For example, latest "1.4.0" against active "1.3.2" gives true. If the active version
        // does not parse, any parseable latest counts as newer. If the latest version does not
        // parse, the result is false and nothing is downloaded.
        var updateAvailable =
            ApplicationUpdateService.TrySemanticVersion(latestVersion, out var latest) &&
            (!ApplicationUpdateService.TrySemanticVersion(
                _packages.Active.Version,
                out var current) || latest > current);
        var requestedMetadata = new RocketAIEngineReleaseMetadata(
            _packages.Active.Version,
            latestVersion,
            updateAvailable,
            downloadUrl,
            sha256,
            minimumAppVersion,
            maximumAppVersion,
            metadata.PackageFormatVersion,
            metadata.PackageSize);
        // No download happens on this path. The store's own metadata for the active package is
        // preferred, falling back to the offered release marked as not available.
        if (!updateAvailable)
        {
            var active = await _packages.GetActiveMetadataAsync(cancellationToken);
            return new(
                true,
                "当前 AI 精修内核已经是正式版。",
                active ?? requestedMetadata with { UpdateAvailable = false },
                DateTimeOffset.UtcNow);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Each run uses a new GUID name and FileMode.CreateNew, so two runs never share or
        // overwrite a temporary file.
        var temporaryFile = Path.Combine(
            _paths.ModelEnginesDirectory,
            $"dralenor-rocket-ai-{Guid.NewGuid():N}.dralenorai");
        Directory.CreateDirectory(Path.GetDirectoryName(temporaryFile)!);

        try
        {
            using var packageRequest = new HttpRequestMessage(
                HttpMethod.Get,
                packageUri);
            if (await _license.TryGetSignedAccessTicketAsync(cancellationToken) is { } packageTicket &&
                tokenHash is not null)
            {
                packageRequest.Headers.TryAddWithoutValidation(
                    "X-DraleNor-Access-Ticket",
                    packageTicket);
                packageRequest.Headers.TryAddWithoutValidation(
                    "X-License-Token-Hash",
                    tokenHash.Trim().ToLowerInvariant());
            }
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory first.
            using var download = await _downloadClient.SendAsync(
                packageRequest,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            download.EnsureSuccessStatusCode();

            using (var source = await download.Content.ReadAsStreamAsync(cancellationToken))
            using (var destination = new FileStream(
                       temporaryFile,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       81920,
                       useAsync: true))
            {
                // The store gets the expected size and hash. If it throws, the catch below removes
                // the partial file before rethrowing.
                await _packages.WriteVerifiedPackageAsync(
                    source,
                    destination,
                    metadata.PackageSize!.Value,
                    sha256,
                    cancellationToken);
            }
        }
        catch
        {
            // Exists is checked because the failure can happen before the FileStream has created
            // the file.
            if (File.Exists(temporaryFile))
            {
                File.Delete(temporaryFile);
            }
            throw;
        }

        // The package is validated against the offered version. One that fails, or whose check
        // throws, is removed, and a failure is returned with the requested metadata. The current
        // engine stays active.
        RocketAIEngineValidation validation;
        try
        {
            validation = await _packages.ValidatePackageAsync(temporaryFile, latestVersion, cancellationToken);
        }
        catch
        {
            File.Delete(temporaryFile);
            throw;
        }
        if (!validation.IsValid)
        {
            if (File.Exists(temporaryFile))
            {
                File.Delete(temporaryFile);
            }
            return new(
                false,
                $"新内核 {requestedMetadata.LatestVersion} 不能在当前设备上使用（{validation.Error}）。现有内核未改变。",
                requestedMetadata,
                DateTimeOffset.UtcNow);
        }

        // Activation is reached only after the size and hash-checked write and the package
        // validation have both succeeded on the temporary file, which is removed afterwards.
        try
        {
            // The finally removes the temporary file whether activation succeeds or throws, so
            // activation cannot depend on the file still existing afterwards.
            await _packages.ActivateAsync(temporaryFile, latestVersion, cancellationToken);
        }
        finally
        {
            File.Delete(temporaryFile);
        }
        // This is logged only after ActivateAsync has returned without throwing.
        _log.Info("AI engine package activation requested.");
        return new(
            true,
            $"AI 精修深度内核已校验指纹、绑定到本机并激活 {requestedMetadata.LatestVersion}。",
            requestedMetadata,
            DateTimeOffset.UtcNow,
            true);
    }

    /// <summary>
    /// Accepts only absolute HTTPS URLs whose host equals, ignoring case, the host of the metadata
    /// client's BaseAddress, or of the production base URI when none is set. Port and path are not
    /// compared.
    /// </summary>
    private bool TryTrustedUri(string value, out Uri uri)
    {
        uri = null!;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var candidate) || 
            candidate.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        if (!candidate.Host.Equals(
                (_client.BaseAddress ?? DraleNorBackendConfiguration.ProductionBaseUri).Host,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        uri = candidate;
        return true;
    }

    /// <summary>
    /// The current app version must parse and be at least the minimum; the maximum is optional. For
    /// example, current 2.3.0 with minimum 2.0.0 and no maximum is compatible, while a maximum of
    /// 2.2.0 makes it incompatible. A maximum that does not parse also fails.
    /// </summary>
    private static bool IsCompatible(string minimumValue, string? maximumValue)
    {
        if (!ApplicationUpdateService.TrySemanticVersion(DraleNorVersion.Current, out var current) ||
            !ApplicationUpdateService.TrySemanticVersion(minimumValue, out var minimum) ||
            current < minimum)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(maximumValue) ||
               ApplicationUpdateService.TrySemanticVersion(maximumValue, out var maximum) &&
               current <= maximum;
    }

    /// <summary>
    /// Request body using snake_case JSON names; every property is set explicitly in
    /// CheckAndApplyAsync.
    /// </summary>
    private sealed class MetadataRequest
    {
        [JsonPropertyName("license_key")]
        public string LicenseKey { get; init; } = "";

        [JsonPropertyName("email")]
        public string Email { get; init; } = "";

        [JsonPropertyName("product")]
        public string Product { get; init; } = "dralenor";

        [JsonPropertyName("device_id")]
        public string DeviceId { get; init; } = "";

        [JsonPropertyName("current_app_version")]
        public string CurrentAppVersion { get; init; } = "";

        [JsonPropertyName("current_engine_version")]
        public string CurrentEngineVersion { get; init; } = "";

        [JsonPropertyName("package_format_version")]
        public int PackageFormatVersion { get; init; }
    }

    /// <summary>
    /// Reply model filled by deserialization. Properties absent from the reply keep their defaults,
    /// so missing version fields stay empty and fail the required-field check.
    /// </summary>
    private sealed class MetadataResponse
    {
        public bool Success { get; set; }
        public bool Valid { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }

        [JsonPropertyName("download_url")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("latest_engine_version")]
        public string? LatestEngineVersion { get; set; } = "";

        [JsonPropertyName("minimum_app_version")]
        public string? MinimumAppVersion { get; set; } = "";

        [JsonPropertyName("maximum_app_version")]
        public string? MaximumAppVersion { get; set; }

        [JsonPropertyName("package_format_version")]
        public int PackageFormatVersion { get; set; }

        [JsonPropertyName("published_at")]
        public string? PublishedAt { get; set; }

        [JsonPropertyName("package_size")]
        public long? PackageSize { get; set; }
    }

    /// <summary>
    /// For example, 64 characters of 0-9 and a-f pass, while any non-hex character or any other
    /// length fails. The null test matters only for callers that pass null despite the signature.
    /// </summary>
    private static bool TrySha256(string value)
    {
        return value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);
    }

}
