/*
 * Uploads the locally stored prediction learning file as one JSON snapshot, together with the
 * license credentials and app and engine versions. SyncAsync returns false without a network call
 * when there are no credentials or no file. It returns true only when the server answers with a
 * success status; listed I/O, HTTP, JSON and access failures are logged and also return false.
 */
using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraleNor.Infrastructure;

/// <summary>
/// Sends the local prediction learning snapshot to the learning endpoint
/// using the Pro license credentials.
/// </summary>
public sealed class ProLearningSyncService
{
    /// <summary>
    /// A relative path, so the injected HttpClient needs a BaseAddress to resolve it.
    /// </summary>
    public const string LearningUploadEndpoint = "api/v1/dralenor/learning-from-user";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The explicit JSON property names override the camel-case naming from the Web serializer
    /// defaults.
    /// </summary>
    private sealed class LearningRequest
    {
        [JsonPropertyName("license_key")] public string LicenseKey { get; init; } = "";
        [JsonPropertyName("email")] public string Email { get; init; } = "";
        [JsonPropertyName("product")] public string Product { get; init; } = "dralenor";
        [JsonPropertyName("device_id")] public string DeviceId { get; init; } = "";
        [JsonPropertyName("app_version")] public string AppVersion { get; init; } = "";
        [JsonPropertyName("engine_version")] public string EngineVersion { get; init; } = "";
        [JsonPropertyName("learning")] public JsonElement Learning { get; init; }
    }

    private readonly LicenseSessionService _license;
    private readonly StoragePaths _paths;
    private readonly ILoggingService _log;
    private readonly HttpClient _client;
    private readonly Func<string> _engineVersion;

    public ProLearningSyncService(
        LicenseSessionService license,
        StoragePaths paths,
        ILoggingService log,
        HttpClient client,
        Func<string> engineVersion)
    {
        _license = license;
        _paths = paths;
        _log = log;
        _client = client;
        _engineVersion = engineVersion;
    }

    /// <summary>
    /// Cancellation, including HttpClient timeouts, is not in the catch filter, so it propagates to
    /// the caller instead of returning false.
    /// </summary>
    public async Task<bool> SyncAsync(CancellationToken cancellationToken = default)
    {
        if (!_license.TryGetCredentials(out var credentials) || !File.Exists(_paths.PredictionLearning))
            return false;

        try
        {
            var learningJson = await File.ReadAllTextAsync(_paths.PredictionLearning, cancellationToken);
            // Parsing first means a malformed file fails with JsonException before any request is
            // sent.
            using var learning = JsonDocument.Parse(learningJson);
            // Product starts with a default but is always overwritten with the credentials' value.
            var request = new LearningRequest
            {
                LicenseKey = credentials!.LicenseKey,
                Email = credentials.Email,
                Product = credentials.Product,
                DeviceId = credentials.DeviceId,
                AppVersion = DraleNorVersion.Current,
                EngineVersion = _engineVersion(),
                Learning = learning.RootElement.Clone(),
            };

            using var response = await _client.PostAsJsonAsync(
                LearningUploadEndpoint, request, JsonOptions, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _log.Info($"Pro Learning From User sync deferred. HTTP {(int)response.StatusCode}.");
                return false;
            }

            _log.Info("Pro Learning From User structured snapshot synchronized.");
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or UnauthorizedAccessException)
        {
            _log.Error("Pro Learning From User sync failed safely; local learning remains authoritative.", ex);
            return false;
        }
    }
}
