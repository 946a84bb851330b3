using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DraleNor.Core.Abstractions;
using DraleNor.Core.Security;
using Microsoft.Win32;

namespace DraleNor.Infrastructure;

/// <summary>
/// The trial and the Pro licence of this installation. A new installation starts a trial whose
/// start is stored once and whose length is fixed; a licence is activated, validated and
/// deactivated against the backend, and its key and token are kept protected for the Windows user.
/// </summary>
public sealed class LicenseSessionService
{
    public const int TrialLengthDays = 14;
    public const string Product = "dralenor";
    private const string ActivateEndpoint = "api/v1/dralenor/license/activate";
    private const string ValidateEndpoint = "api/v1/dralenor/license/validate";
    private const string DeactivateEndpoint = "api/v1/dralenor/license/deactivate";
    private const string TicketEndpoint = "api/v1/dralenor/license/ticket";
    private const string TrialRegistryKey = @"Software\DraleNor";
    private static readonly TimeSpan ValidationInterval = TimeSpan.FromDays(1);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly StoragePaths _paths;
    private readonly HttpClient _client;
    private readonly ILoggingService? _log;
    private readonly LicenseDocument _state;

    public LicenseSessionService(StoragePaths paths, HttpClient client, ILoggingService? log = null)
    {
        _paths = paths;
        _client = client;
        _log = log;
        var now = DateTimeOffset.UtcNow;
        var recorded = RecordedTrialStart();
        // An unreadable file keeps no trial start, so the trial counts as ended rather than
        // starting again; on Windows a removed file does not restart it either, as the earlier
        // start recorded for the user counts.
        _state = File.Exists(paths.License)
            ? JsonFileStore.Read(paths.License, new LicenseDocument())
            : new LicenseDocument { TrialStartedAt = recorded ?? now };
        if (recorded < _state.TrialStartedAt) _state.TrialStartedAt = recorded;
        if (recorded is null && _state.TrialStartedAt is { } start) RecordTrialStart(start);
        // The latest time seen keeps a clock set back from reopening the trial.
        _state.LastSeenAt = _state.LastSeenAt > now ? _state.LastSeenAt : now;
        JsonFileStore.WriteAsync(paths.License, _state).GetAwaiter().GetResult();
        Status = HasStoredLicense ? LicenseStatus.Activated : TrialOrNotActivated();
    }

    public event EventHandler? StateChanged;

    public LicenseStatus Status { get; private set; }
    public string Email => _state.Email ?? string.Empty;
    public bool IsActivated => HasStoredLicense && Status is LicenseStatus.Activated or LicenseStatus.Offline;
    public DateTimeOffset? ActivatedAt => _state.ActivatedAt;
    public DateTimeOffset? LastSuccessfulValidation => _state.LastSuccessfulValidation;
    public int TrialDurationDays => TrialLengthDays;
    public DateTimeOffset? TrialStartedAt => _state.TrialStartedAt;
    public DateTimeOffset? TrialExpiresAt => _state.TrialStartedAt?.AddDays(TrialLengthDays);

    /// <summary>
    /// Zero without a stored start, or when the start lies in the future (a moved clock or an
    /// edited file).
    /// </summary>
    public int TrialDaysRemaining
    {
        get
        {
            var now = _state.LastSeenAt > DateTimeOffset.UtcNow ? _state.LastSeenAt.Value : DateTimeOffset.UtcNow;
            if (_state.TrialStartedAt is not { } start || start > now.AddMinutes(5)) return 0;
            return (int)Math.Clamp(Math.Ceiling((start.AddDays(TrialLengthDays) - now).TotalDays), 0, TrialLengthDays);
        }
    }

    public string StatusText => Status switch
    {
        LicenseStatus.NotActivated => "Not activated",
        LicenseStatus.Trial => "Trial",
        LicenseStatus.ValidationRequired => "Validation required",
        LicenseStatus.Validating => "Validating",
        LicenseStatus.Activated => "Activated",
        LicenseStatus.Offline => "Offline / temporarily unavailable",
        LicenseStatus.Expired => "Expired",
        LicenseStatus.Disabled => "Disabled",
        LicenseStatus.Revoked => "Revoked",
        LicenseStatus.WrongProduct => "Licensed for another product",
        LicenseStatus.EmailMismatch => "Email mismatch",
        LicenseStatus.DeviceMismatch => "Device mismatch",
        LicenseStatus.DeviceLimitReached => "Device limit reached",
        _ => "Invalid license"
    };

    public string ProductName => IsActivated ? "DraleNor Pro" : "DraleNor";
    public string LicenseModelText => IsActivated ? _state.LicenseModel ?? "Lifetime Offline" : "Trial";

    public string MaskedLicenseKey
    {
        get
        {
            var key = Unprotect(_state.ProtectedLicenseKey);
            return key.Length == 0 ? "—" : "••••-••••-" + key[Math.Max(0, key.Length - 4)..];
        }
    }

    public string DeviceStatusText => Status == LicenseStatus.DeviceMismatch
        ? "Device mismatch"
        : !OperatingSystem.IsWindows()
            ? "Device unavailable"
            : IsActivated ? "Registered — this device" : "This device";

    public string OfflineEntitlementStatus => Status switch
    {
        LicenseStatus.Activated when HasStoredLicense => "Lifetime offline entitlement verified",
        LicenseStatus.Offline => "Offline access available",
        LicenseStatus.ValidationRequired => "Online validation required",
        _ => "Not applicable"
    };

    public bool HasFeature(FeaturePermission permission) => permission == FeaturePermission.AIRefinement && IsActivated;

    /// <summary>
    /// The licence key, email, product, device id and activation token; only for an activated
    /// licence.
    /// </summary>
    internal bool TryGetCredentials(out LicenseRequestCredentials? credentials)
    {
        credentials = IsActivated ? StoredCredentials() : null;
        return credentials is not null;
    }

    public async Task<LicenseOperationResult> ActivateAsync(string email, string licenseKey, CancellationToken cancellationToken = default)
    {
        email = email.Trim();
        licenseKey = licenseKey.Trim();
        if (email.Length == 0 || licenseKey.Length == 0)
            return new(false, "Enter the email address and the license key.");

        var previous = Status;
        SetStatus(LicenseStatus.Validating);
        try
        {
            var (accepted, status, body) = await PostAsync(ActivateEndpoint, new(licenseKey, email, Product, DeviceId(), string.Empty), cancellationToken);
            // A refused key leaves the licence or trial already there as it was.
            if (!accepted) return Refused(status, body, previous, keepStatus: true);

            _state.Email = email;
            _state.ProtectedLicenseKey = Protect(licenseKey);
            _state.ProtectedActivationToken = Protect(body.ActivationToken ?? string.Empty);
            _state.LicenseModel = body.LicenseModel;
            _state.ActivatedAt = _state.LastSuccessfulValidation = DateTimeOffset.UtcNow;
            await JsonFileStore.WriteAsync(_paths.License, _state, cancellationToken);
            _log?.Lifecycle("DraleNor license activated.");
            SetStatus(LicenseStatus.Activated);
            return new(true, body.Message ?? "DraleNor license activated.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            _log?.Error("License activation could not reach the server.", exception);
            SetStatus(previous);
            return new(false, "The licensing server could not be reached.");
        }
    }

    /// <summary>
    /// Unforced, a validation within the last day answers from the stored result; one dated in the
    /// future counts as none. A network failure after an earlier successful validation keeps the
    /// licence usable offline.
    /// </summary>
    public async Task<LicenseOperationResult> ValidateAsync(bool force, CancellationToken cancellationToken = default)
    {
        if (StoredCredentials() is not { } credentials)
            return new(false, BackendErrors.Message(HttpStatusCode.BadRequest, "license_not_activated", string.Empty));
        if (!force && IsActivated && DateTimeOffset.UtcNow - _state.LastSuccessfulValidation is { } age &&
            age >= TimeSpan.Zero && age < ValidationInterval)
            return new(true, "DraleNor license is valid.", UsedCache: true);

        var previous = Status;
        SetStatus(LicenseStatus.Validating);
        try
        {
            var (accepted, status, body) = await PostAsync(ValidateEndpoint, credentials, cancellationToken);
            if (!accepted) return Refused(status, body, previous);
            _state.LastSuccessfulValidation = DateTimeOffset.UtcNow;
            await JsonFileStore.WriteAsync(_paths.License, _state, cancellationToken);
            SetStatus(LicenseStatus.Activated);
            return new(true, body.Message ?? "DraleNor license is valid.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            _log?.Error("License validation could not reach the server.", exception);
            if (_state.LastSuccessfulValidation is null)
            {
                SetStatus(LicenseStatus.ValidationRequired);
                return new(false, "The licensing server could not be reached.");
            }
            SetStatus(LicenseStatus.Offline);
            return new(true, "The licensing server could not be reached; offline access is available.", UsedCache: true);
        }
    }

    public async Task<LicenseOperationResult> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        if (StoredCredentials() is not { } credentials)
            return new(false, BackendErrors.Message(HttpStatusCode.BadRequest, "license_not_activated", string.Empty));
        try
        {
            var (accepted, status, body) = await PostAsync(DeactivateEndpoint, credentials, cancellationToken);
            if (!accepted) return Refused(status, body, Status);
            _state.Email = _state.ProtectedLicenseKey = _state.ProtectedActivationToken = _state.LicenseModel = null;
            _state.ActivatedAt = _state.LastSuccessfulValidation = null;
            await JsonFileStore.WriteAsync(_paths.License, _state, cancellationToken);
            _log?.Lifecycle("DraleNor license deactivated.");
            SetStatus(TrialOrNotActivated());
            return new(true, body.Message ?? "DraleNor license deactivated on this device.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            _log?.Error("License deactivation could not reach the server.", exception);
            return new(false, "The licensing server could not be reached.");
        }
    }

    /// <summary>
    /// A short-lived ticket the backend signs for an activated licence, or null.
    /// </summary>
    public async Task<string?> TryGetSignedAccessTicketAsync(CancellationToken cancellationToken = default)
    {
        if (!TryGetCredentials(out var credentials)) return null;
        try
        {
            var (accepted, _, body) = await PostAsync(TicketEndpoint, credentials!, cancellationToken);
            return accepted && !string.IsNullOrWhiteSpace(body.Ticket) ? body.Ticket : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    private bool HasStoredLicense => !string.IsNullOrEmpty(_state.ProtectedLicenseKey);

    private LicenseStatus TrialOrNotActivated() => TrialDaysRemaining > 0 ? LicenseStatus.Trial : LicenseStatus.NotActivated;

    private LicenseRequestCredentials? StoredCredentials() => HasStoredLicense
        ? new(Unprotect(_state.ProtectedLicenseKey), Email, Product, DeviceId(), Unprotect(_state.ProtectedActivationToken))
        : null;

    private async Task<(bool Accepted, HttpStatusCode Status, LicenseResponse Body)> PostAsync(
        string endpoint, LicenseRequestCredentials credentials, CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync(endpoint, credentials, JsonOptions, cancellationToken);
        LicenseResponse body;
        try
        {
            body = await response.Content.ReadFromJsonAsync<LicenseResponse>(JsonOptions, cancellationToken) ?? new();
        }
        catch (JsonException)
        {
            body = new();
        }
        return (response.IsSuccessStatusCode && body.Success && body.Valid, response.StatusCode, body);
    }

    private LicenseOperationResult Refused(HttpStatusCode status, LicenseResponse body, LicenseStatus unchanged, bool keepStatus = false)
    {
        var message = BackendErrors.Message(status, body.Code ?? string.Empty, body.Message ?? string.Empty);
        _log?.Info("Licensing request refused: " + (body.Code ?? ((int)status).ToString()));
        SetStatus(keepStatus ? unchanged : body.Code switch
        {
            "license_not_found" or "invalid_license" => LicenseStatus.Invalid,
            "license_not_activated" => LicenseStatus.NotActivated,
            "license_disabled" => LicenseStatus.Disabled,
            "license_expired" => LicenseStatus.Expired,
            "license_revoked" or "revoked" => LicenseStatus.Revoked,
            "email_mismatch" => LicenseStatus.EmailMismatch,
            "product_mismatch" => LicenseStatus.WrongProduct,
            "device_mismatch" => LicenseStatus.DeviceMismatch,
            "device_limit" or "device_limit_reached" => LicenseStatus.DeviceLimitReached,
            _ => unchanged
        });
        return new(false, message);
    }

    private void SetStatus(LicenseStatus status)
    {
        Status = status;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private static DateTimeOffset? RecordedTrialStart()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.CurrentUser.OpenSubKey(TrialRegistryKey);
        return key?.GetValue("TrialStartedAt") is long ticks ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;
    }

    private static void RecordTrialStart(DateTimeOffset start)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(TrialRegistryKey);
        key.SetValue("TrialStartedAt", start.UtcTicks, RegistryValueKind.QWord);
    }

    private static string DeviceId() => OperatingSystem.IsWindows() ? DeviceFingerprint.Create() : string.Empty;

    private static string Protect(string value) =>
        Convert.ToBase64String(WindowsDataProtection.Protect(Encoding.UTF8.GetBytes(value)));

    private static string Unprotect(string? value) =>
        string.IsNullOrEmpty(value) ? string.Empty : Encoding.UTF8.GetString(WindowsDataProtection.Unprotect(Convert.FromBase64String(value)));

    private sealed class LicenseDocument
    {
        public DateTimeOffset? TrialStartedAt { get; set; }
        public DateTimeOffset? LastSeenAt { get; set; }
        public string? Email { get; set; }
        public string? ProtectedLicenseKey { get; set; }
        public string? ProtectedActivationToken { get; set; }
        public string? LicenseModel { get; set; }
        public DateTimeOffset? ActivatedAt { get; set; }
        public DateTimeOffset? LastSuccessfulValidation { get; set; }
    }

    private sealed class LicenseResponse
    {
        public bool Success { get; set; }
        public bool Valid { get; set; }
        public string? Code { get; set; }
        public string? Message { get; set; }
        public string? ActivationToken { get; set; }
        public string? LicenseModel { get; set; }
        public string? Ticket { get; set; }
    }
}
