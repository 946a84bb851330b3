/*
 * View model for the settings window. It exposes the loaded AppSettings, plus license, update,
 * adaptive-learning and excluded-application state, as bindable properties and commands, and
 * passes user actions on to the injected services. Most read-only properties are computed from the
 * services each time they are read, so the screen only changes when a Notify method raises
 * PropertyChanged for them. License events reach those methods directly, while update and learning
 * events go through the WPF dispatcher. Visible text comes either from application resources
 * looked up by key or from English/Arabic pairs chosen by Settings.UiLanguage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;
using DraleNor.Infrastructure;
using Microsoft.Win32;
using Application = System.Windows.Application;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace DraleNor.App;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly ISettingsService _settings;
    private readonly ILanguagePredictionEngine _prediction;
    private readonly UpdateManager _updates;
    private readonly LicenseSessionService _license;
    private readonly IApplicationExclusionService _exclusions;
    private readonly StartupService _startup;
    private readonly IForegroundApplicationService _foreground;
    /// <summary>
    /// Callback that receives "ar" or "en". It runs when UiLanguage changes and again after every
    /// successful Save, so the window's resources follow the setting.
    /// </summary>
    private readonly Action<string> _applyLanguage;
    /// <summary>
    /// Lets only one language-triggered settings save run at a time, because each UiLanguage change
    /// starts a save without awaiting it.
    /// </summary>
    private readonly SemaphoreSlim _uiLanguageSaveGate = new(1, 1);
    private string _dictionarySearch = string.Empty;
    private string _mappingArabicWord = string.Empty;
    private string _englishMappingWord = string.Empty;
    private string _status = string.Empty;
    private string _selectedExclusion = null!;
    private string _capturedProcess = string.Empty;
    private string _licenseEmail;
    private string _licenseMessage = string.Empty;
    private bool _isChangingLicense;
    private UserPredictionLearningEntry? _selectedLearnedMapping;
    /// <summary>
    /// The English and Arabic versions of the current status message. When both are set, Status can
    /// be re-rendered in the other language after a UI switch. When they are null, Status holds a
    /// raw message that is shown as it is.
    /// </summary>
    private string? _localizedStatusEnglish;
    private string? _localizedStatusArabic;
    /// <summary>
    /// Resource key for the runtime indicator. It is only ever "Running" or "RuntimePaused",
    /// because UpdateRuntimeStatus ignores any other input.
    /// </summary>
    private string _runtimeStatusResourceKey = "Running";

    public MainViewModel(
        ISettingsService settings,
        ILanguagePredictionEngine prediction,
        LicenseSessionService license,
        UpdateManager updates,
        IApplicationExclusionService exclusions,
        StartupService startup,
        IForegroundApplicationService foreground,
        Action<string> applyLanguage)
    {
        _settings = settings;
        _prediction = prediction;
        _license = license;
        _updates = updates;
        _exclusions = exclusions;
        _startup = startup;
        _foreground = foreground;
        _applyLanguage = applyLanguage;
        // Starts from the service's stored email. Later it is replaced only on successful
        // activation (new email) or deactivation (empty).
        _licenseEmail = license.Email;

        Settings = settings.Current;
        // Makes the engine's live-learning flag match the persisted setting before any learning
        // event can occur.
        _prediction.LearningEnabled = Settings.LearningFromUserEnabled;
        _localizedStatusEnglish = "Ready";
        _localizedStatusArabic = "جاهز";
        // Sets up the initial "Ready" pair, so the first status already follows the UI language
        // and re-renders on a language switch.
        _status = LocalizedStatus();
        LearnedMappings = new ObservableCollection<UserPredictionLearningEntry>(_prediction.LearnedEntries);
        // The default view is shared by every binding to LearnedMappings. Its filter reads
        // DictionarySearch, and the DictionarySearch setter refreshes it.
        FilteredLearnedMappings = CollectionViewSource.GetDefaultView(LearnedMappings);
        FilteredLearnedMappings.Filter = FilterLearnedMapping;
        ExcludedApps = new ObservableCollection<string>(exclusions.ExcludedProcesses);
        SaveCommand = new AsyncCommand(SaveAsync);
        AddManualArabicLearningCommand = new AsyncCommand(AddManualArabicLearningAsync);
        AddManualEnglishLearningCommand = new AsyncCommand(AddManualEnglishLearningAsync);
        DeleteLearnedMappingCommand = new AsyncCommand(DeleteLearnedMappingAsync);
        ClearLearnedMappingsCommand = new AsyncCommand(ClearLearnedMappingsAsync);
        CheckAllUpdatesCommand = new AsyncCommand(() => CheckAllUpdatesAsync(true));
        CheckApplicationUpdateCommand = new AsyncCommand(CheckApplicationUpdateAsync);
        CheckRocketAIEngineUpdateCommand = new AsyncCommand(CheckRocketAIEngineUpdateAsync);
        DownloadAndInstallApplicationCommand = new AsyncCommand(DownloadAndInstallApplicationAsync);
        AddCurrentAppCommand = new AsyncCommand(AddCurrentAppAsync);
        BrowseAppCommand = new AsyncCommand(BrowseAppAsync);
        RemoveAppCommand = new AsyncCommand(RemoveAppAsync);
        // License changes re-raise every license-derived property directly on the thread that
        // raised StateChanged. Learning and update events, below, are marshalled to the dispatcher
        // first.
        license.StateChanged += (_, _) => NotifyLicenseStateChanged();
        prediction.LearningChanged += PredictionLearningChanged;
        updates.StateChanged += UpdateStateChanged;
    }

    public event EventHandler? InstallerLaunched;

    public event EventHandler? SaveSucceeded;

    public AppSettings Settings { get; }
    /// <summary>
    /// Bound language selector. Any value other than "ar" (case-insensitive) becomes "en". For
    /// example, "AR" is stored as "ar", and "fr" is stored as "en".
    /// </summary>
    public string UiLanguage
    {
        get => Settings.UiLanguage;
        set
        {
            string normalized = value.Equals("ar", StringComparison.OrdinalIgnoreCase) ? "ar" : "en";
            // Re-selecting the current language does nothing, so it neither re-applies resources
            // nor starts a redundant save.
            if (Settings.UiLanguage.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Settings.UiLanguage = normalized;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UiLanguage)));
            _applyLanguage(normalized);
            // The save is not awaited, so the setter returns at once. PersistUiLanguageAsync
            // serialises these saves and reports failures through Status.
            _ = PersistUiLanguageAsync();
        }
    }
    public string ApplicationVersion => DraleNorVersion.Current;
    /// <summary>
    /// Falls back to the raw key, such as "Running", when the resource dictionary has no entry for
    /// it.
    /// </summary>
    public string RuntimeStatusText => Application.Current.TryFindResource(_runtimeStatusResourceKey)?.ToString()
        ?? _runtimeStatusResourceKey;
    public bool RuntimeStatusActive => _runtimeStatusResourceKey == "Running";
    public string RocketAIEngineVersion => _updates.Snapshot.RocketAIEngine.InstalledVersion;
    /// <summary>
    /// All DetectionMode values, listed for a selector in declaration order.
    /// </summary>
    public Array DetectionModes => Enum.GetValues(typeof(DetectionMode));
    public ObservableCollection<UserPredictionLearningEntry> LearnedMappings { get; }
    public ICollectionView FilteredLearnedMappings { get; }
    public ObservableCollection<string> ExcludedApps { get; }
    public System.Windows.Input.ICommand SaveCommand { get; }
    public System.Windows.Input.ICommand AddManualArabicLearningCommand { get; }
    public System.Windows.Input.ICommand AddManualEnglishLearningCommand { get; }
    public System.Windows.Input.ICommand DeleteLearnedMappingCommand { get; }
    public System.Windows.Input.ICommand ClearLearnedMappingsCommand { get; }
    public System.Windows.Input.ICommand CheckAllUpdatesCommand { get; }
    public System.Windows.Input.ICommand CheckApplicationUpdateCommand { get; }
    public System.Windows.Input.ICommand CheckRocketAIEngineUpdateCommand { get; }
    public System.Windows.Input.ICommand DownloadAndInstallApplicationCommand { get; }
    public System.Windows.Input.ICommand AddCurrentAppCommand { get; }
    public System.Windows.Input.ICommand BrowseAppCommand { get; }
    public System.Windows.Input.ICommand RemoveAppCommand { get; }
    public string MappingArabicWord
    {
        get => _mappingArabicWord;
        set => Set(ref _mappingArabicWord, value);
    }

    public string EnglishMappingWord
    {
        get => _englishMappingWord;
        set => Set(ref _englishMappingWord, value);
    }

    public string DictionarySearch
    {
        get => _dictionarySearch;
        set
        {
            // Set returns false when the text is unchanged, which avoids re-filtering the whole
            // list on a no-op assignment.
            if (Set(ref _dictionarySearch, value))
            {
                FilteredLearnedMappings.Refresh();
            }
        }
    }

    public UserPredictionLearningEntry? SelectedLearnedMapping
    {
        get => _selectedLearnedMapping;
        set => Set(ref _selectedLearnedMapping, value);
    }

    public string SelectedExclusion
    {
        get => _selectedExclusion;
        set => Set(ref _selectedExclusion, value);
    }
    public bool LearningFromUserEnabled => Settings.LearningFromUserEnabled;

    /// <summary>Change only the live-learning checkbox and persist immediately.</summary>
    public async Task SetLearningFromUserEnabledAsync(bool enabled)
    {
        if (Settings.LearningFromUserEnabled == enabled)
        {
            return;
        }

        // If the save fails, the catch block restores both the setting and the engine flag from
        // this value, notifies again so the checkbox flips back, and then rethrows to the caller.
        bool previous = Settings.LearningFromUserEnabled;
        Settings.LearningFromUserEnabled = enabled;
        _prediction.LearningEnabled = enabled;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LearningFromUserEnabled)));

        try
        {
            await _settings.SaveAsync();
        }
        catch
        {
            Settings.LearningFromUserEnabled = previous;
            _prediction.LearningEnabled = previous;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LearningFromUserEnabled)));
            throw;
        }
    }

    public string LicenseEmail
    {
        get => _licenseEmail;
        set => Set(ref _licenseEmail, value);
    }

    public string LicenseMessage
    {
        get => _licenseMessage;
        private set => Set(ref _licenseMessage, value);
    }

    public bool IsLicenseActivated => _license.IsActivated;
    public bool IsLicenseTrial => _license.Status == LicenseStatus.Trial;
    /// <summary>
    /// This and ShowActivatedPanel are never both true. The form shows when unlicensed or while
    /// changing the key; the panel shows only when activated and not changing.
    /// </summary>
    public bool ShowActivationForm => !_license.IsActivated || IsChangingLicense;
    public bool ShowActivatedPanel => _license.IsActivated && !IsChangingLicense;
    public bool IsChangingLicense
    {
        get => _isChangingLicense;
        private set
        {
            // Changing this flag alters the two Show* properties, so the whole license set is
            // re-raised.
            if (Set(ref _isChangingLicense, value))
            {
                NotifyLicenseStateChanged();
            }
        }
    }
    /// <summary>
    /// In Arabic, each status gets a fixed translation, and unknown values read as "invalid
    /// license". In English, the service's own StatusText is used unchanged.
    /// </summary>
    public string LicenseStatusText => IsArabicUi ? _license.Status switch
    {
        LicenseStatus.NotActivated => "غير مفعّل",
        LicenseStatus.Trial => "تجريبي",
        LicenseStatus.ValidationRequired => "يتطلب التحقق",
        LicenseStatus.Validating => "جارٍ التحقق",
        LicenseStatus.Activated => "مفعّل",
        LicenseStatus.Offline => "دون اتصال / غير متاح مؤقتًا",
        LicenseStatus.Expired => "منتهي",
        LicenseStatus.Disabled => "معطّل",
        LicenseStatus.Revoked => "ملغى",
        LicenseStatus.Invalid => "ترخيص غير صالح",
        LicenseStatus.WrongProduct => "لمنتج آخر",
        LicenseStatus.EmailMismatch => "البريد غير مطابق",
        LicenseStatus.DeviceMismatch => "الجهاز غير مطابق",
        LicenseStatus.DeviceLimitReached => "تم بلوغ حد الأجهزة",
        _ => "ترخيص غير صالح"
    } : _license.StatusText;

    public string FooterLicenseStatusText
    {
        get
        {
            // Picks a resource key. Trial splits on days left: with 3 days remaining it uses
            // FooterLicenseTrialRemaining, and with 0 it uses the plain FooterLicenseTrial.
            string key = _license.Status switch
            {
                LicenseStatus.Trial when _license.TrialDaysRemaining > 0 => "FooterLicenseTrialRemaining",
                LicenseStatus.Trial => "FooterLicenseTrial",
                LicenseStatus.Activated => "FooterLicenseActivated",
                LicenseStatus.Offline => "FooterLicenseOffline",
                LicenseStatus.Expired => "FooterLicenseExpired",
                LicenseStatus.Revoked => "FooterLicenseRevoked",
                LicenseStatus.Disabled => "FooterLicenseDisabled",
                LicenseStatus.ValidationRequired => "FooterLicenseValidationRequired",
                LicenseStatus.Validating => "FooterLicenseValidating",
                LicenseStatus.WrongProduct => "FooterLicenseWrongProduct",
                LicenseStatus.EmailMismatch => "FooterLicenseEmailMismatch",
                LicenseStatus.DeviceMismatch => "FooterLicenseDeviceMismatch",
                LicenseStatus.DeviceLimitReached => "FooterLicenseDeviceLimitReached",
                LicenseStatus.Invalid => "FooterLicenseInvalid",
                _ => "FooterLicenseNotActivated"
            };

            // A missing resource gives an empty string, and formatting an empty template also
            // yields empty text.
            string template = Application.Current.TryFindResource(key)?.ToString() ?? string.Empty;
            // Only the trial-remaining template gets an argument. For 3 days it is formatted with
            // {0} = 3 in the current culture.
            return key == "FooterLicenseTrialRemaining"
                ? string.Format(CultureInfo.CurrentCulture, template, _license.TrialDaysRemaining)
                : template;
        }
    }

    public string LicenseProduct => _license.ProductName;

    /// <summary>
    /// Arabic mode translates the known English model texts. Any other text is shown untranslated.
    /// The same pattern is used for the device and offline-status properties below.
    /// </summary>
    public string LicenseModel => IsArabicUi ? _license.LicenseModelText switch
    {
        "Trial" => "تجريبي",
        "Lifetime Offline" => "دائم دون اتصال",
        _ => _license.LicenseModelText
    } : _license.LicenseModelText;
    public string MaskedLicenseKey => _license.MaskedLicenseKey;
    public string LicenseDeviceStatus => IsArabicUi ? _license.DeviceStatusText switch
    {
        "This device" => "هذا الجهاز",
        "Device unavailable" => "الجهاز غير متاح",
        "Registered — this device" => "مسجّل — هذا الجهاز",
        "Device mismatch" => "الجهاز غير مطابق",
        _ => _license.DeviceStatusText
    } : _license.DeviceStatusText;
    public string LicenseActivationDateText => FormatDate(_license.ActivatedAt);
    public string LicenseLastValidationText => FormatDate(_license.LastSuccessfulValidation);
    public string LicenseOfflineStatus => IsArabicUi ? _license.OfflineEntitlementStatus switch
    {
        "Not applicable" => "لا ينطبق",
        "Lifetime offline entitlement verified" => "تم التحقق من استحقاق دائم دون اتصال",
        "Offline access available" => "الوصول دون اتصال متاح",
        "Online validation required" => "يلزم التحقق عبر الإنترنت",
        _ => _license.OfflineEntitlementStatus
    } : _license.OfflineEntitlementStatus;

    public int TrialDurationDays => _license.TrialDurationDays;
    public string TrialStartDateText => FormatDate(_license.TrialStartedAt);
    public string TrialExpirationDateText => FormatDate(_license.TrialExpiresAt);
    public int TrialDaysRemaining => _license.TrialDaysRemaining;

    /// <summary>
    /// Update properties read the service's current snapshot each time. They refresh on screen only
    /// through NotifyUpdateStateChanged, which must list any new property added here.
    /// </summary>
    public bool HasAvailableUpdates => _updates.Snapshot.Application.Status == UpdateStatus.UpdateAvailable;
    public string ApplicationCurrentVersion => _updates.Snapshot.Application.InstalledVersion;
    public string ApplicationLatestVersion => _updates.Snapshot.Application.LatestVersion;
    public string ApplicationUpdateStatus => LocalizeStatus(_updates.Snapshot.Application.Status);
    public string ApplicationLastChecked => FormatDate(_updates.Snapshot.Application.LastSuccessfulCheck);
    public string ApplicationReleaseNotes => _updates.Snapshot.Application.ReleaseNotes ?? string.Empty;
    public bool HasApplicationReleaseNotes => !string.IsNullOrWhiteSpace(ApplicationReleaseNotes);
    public bool CanInstallApplicationUpdate => _updates.Snapshot.Application.Status == UpdateStatus.UpdateAvailable;
    public string RocketAIEngineCurrentVersion => _updates.Snapshot.RocketAIEngine.InstalledVersion;
    public string RocketAIEngineLatestVersion => _updates.Snapshot.RocketAIEngine.LatestVersion;
    public string RocketAIEngineUpdateStatus => LocalizeStatus(_updates.Snapshot.RocketAIEngine.Status);
    public string RocketAIEngineLastChecked => FormatDate(_updates.Snapshot.RocketAIEngine.LastSuccessfulCheck);

    public string Status
    {
        get => _status;
        // An externally set message, such as an exception text, has no translation. Clearing the
        // pair keeps NotifyLocalizationChanged from overwriting it on a language switch.
        set
        {
            _localizedStatusEnglish = null;
            _localizedStatusArabic = null;
            Set(ref _status, value);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private async Task SaveAsync()
    {
        // Runs in order: settings, then learned data, then Windows startup registration, then
        // language. A failure at any step skips the remaining steps, the success status and the
        // SaveSucceeded event.
        try
        {
            await _settings.SaveAsync();
            await _prediction.FlushLearningAsync();
            // Uses the running executable's path for the startup entry, and falls back to the main
            // module's file name when Environment.ProcessPath is null.
            _startup.SetEnabled(Settings.StartWithWindows, Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName);
            _applyLanguage(Settings.UiLanguage);
            // The footer text comes from resources that _applyLanguage may just have swapped, so
            // it is re-read explicitly.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FooterLicenseStatusText)));
            SetLocalizedStatus("Settings and adaptive learning saved", "تم حفظ الإعدادات والتعلم التكيفي");
            SaveSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
        {
            Status = error.Message;
        }
    }

    /// <summary>
    /// Public entry point with force off by default. The Check-all command passes true.
    /// </summary>
    public Task CheckAllUpdatesAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        return _updates.CheckAllAsync(force, cancellationToken);
    }

    /// <summary>
    /// Runs an unforced check when the Updates tab is opened. What force changes is decided inside
    /// UpdateManager.
    /// </summary>
    public Task UpdateTabOpenedAsync(CancellationToken cancellationToken = default)
    {
        return _updates.CheckAllAsync(false, cancellationToken);
    }

    private Task CheckApplicationUpdateAsync()
    {
        return _updates.CheckApplicationAsync(true);
    }

    private Task CheckRocketAIEngineUpdateAsync()
    {
        return _updates.CheckRocketAIEngineAsync(true);
    }

    /// <summary>
    /// The result message replaces Status whether or not the install started. InstallerLaunched is
    /// raised only when the manager reports the installer actually started.
    /// </summary>
    private async Task DownloadAndInstallApplicationAsync()
    {
        ApplicationUpdateResult result = await _updates.DownloadAndInstallApplicationAsync();
        Status = result.Message;
        if (result.InstallerLaunched)
        {
            InstallerLaunched?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task<bool> ActivateLicenseAsync(string email, string licenseKey)
    {
        // This interim text is visible until the activation call completes, and then it is
        // replaced by the service's result message.
        LicenseMessage = "Activating DraleNor license…";
        LicenseOperationResult result = await _license.ActivateAsync(email, licenseKey);
        LicenseMessage = result.Message;
        Status = result.Message;
        if (result.Succeeded)
        {
            // Reads the email back from the service instead of using the argument, so the field
            // shows whatever the service stored.
            LicenseEmail = _license.Email;
            IsChangingLicense = false;
        }
        // Called on failure too, since a failed activation can still change the service's status,
        // for example to EmailMismatch.
        NotifyLicenseStateChanged();
        return result.Succeeded;
    }

    public async Task<bool> ValidateLicenseAsync()
    {
        LicenseMessage = "Validating DraleNor license…";
        LicenseOperationResult result = await _license.ValidateAsync(force: true);
        LicenseMessage = result.Message;
        Status = result.Message;
        NotifyLicenseStateChanged();
        return result.Succeeded;
    }

    public async Task<bool> DeactivateLicenseAsync()
    {
        LicenseMessage = "Deactivating DraleNor license…";
        LicenseOperationResult result = await _license.DeactivateAsync();
        LicenseMessage = result.Message;
        Status = result.Message;
        // Clears the email only when the service confirms deactivation, so a failed attempt keeps
        // the current email shown.
        if (result.Succeeded) LicenseEmail = string.Empty;
        NotifyLicenseStateChanged();
        return result.Succeeded;
    }

    public void ClearLicenseMessage()
    {
        LicenseMessage = string.Empty;
    }

    public void BeginChangeLicense()
    {
        // Switches to the activation form while still licensed, and clears any leftover message
        // from the last operation.
        IsChangingLicense = true;
        ClearLicenseMessage();
    }

    public void CancelChangeLicense()
    {
        IsChangingLicense = false;
        ClearLicenseMessage();
    }

    private async Task AddManualArabicLearningAsync()
    {
        // The engine decides validity and returns false for rejected input. On success the box is
        // cleared; on failure the text stays so the user can correct it.
        if (await _prediction.AddManualWordAsync(MappingArabicWord, PredictionLanguage.Arabic))
        {
            MappingArabicWord = string.Empty;
            SetLocalizedStatus("Arabic word added to adaptive learning", "تمت إضافة الكلمة العربية إلى التعلم التكيفي");
        }
        else
        {
            SetLocalizedStatus("Enter one valid Arabic word", "أدخل كلمة عربية واحدة صالحة");
        }
    }

    private async Task AddManualEnglishLearningAsync()
    {
        if (await _prediction.AddManualWordAsync(EnglishMappingWord, PredictionLanguage.English))
        {
            EnglishMappingWord = string.Empty;
            SetLocalizedStatus("English word added to adaptive learning", "تمت إضافة الكلمة الإنجليزية إلى التعلم التكيفي");
        }
        else
        {
            SetLocalizedStatus("Enter one valid English word", "أدخل كلمة إنجليزية واحدة صالحة");
        }
    }

    private async Task DeleteLearnedMappingAsync()
    {
        if (SelectedLearnedMapping is null)
        {
            return;
        }

        // The list is not edited here. LearnedMappings changes only in RefreshLearnedMappings,
        // which runs when the engine raises LearningChanged.
        await _prediction.RemoveLearnedWordAsync(SelectedLearnedMapping.Word, SelectedLearnedMapping.Language);
        SelectedLearnedMapping = null;
    }

    private async Task ClearLearnedMappingsAsync()
    {
        // With nothing to delete, no confirmation dialog is shown.
        if (LearnedMappings.Count == 0)
        {
            return;
        }

        // Uses the localized confirmation text when the resource exists, and otherwise a built-in
        // English prompt.
        string? message = Application.Current.TryFindResource(
            "ClearLearnedEntriesConfirmation")?.ToString() ?? "Delete all adaptive learning entries?";
        if (System.Windows.MessageBox.Show(
            message,
            "DraleNor",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await _prediction.ClearLearningAsync();
    }

    private bool FilterLearnedMapping(object item)
    {
        // Items that are not learning entries are never hidden.
        if (item is not UserPredictionLearningEntry entry)
        {
            return true;
        }

        // Surrounding spaces are ignored and an all-space search shows everything. For example, "
        // ab " matches any entry whose word or language label contains "ab", regardless of case.
        string search = DictionarySearch.Trim();
        return search.Length == 0
            || entry.Word.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || entry.LanguageLabel.Contains(search, StringComparison.CurrentCultureIgnoreCase);
    }

    private void PredictionLearningChanged(object? sender, EventArgs e)
    {
        // Marshals the rebuild onto the UI dispatcher, because the collection and its view are
        // bound to controls. The returned operation is not awaited.
        _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(RefreshLearnedMappings);
    }

    private void RefreshLearnedMappings()
    {
        // Rebuilds the list wholesale from the engine's current entries instead of applying a
        // diff, then re-applies the search filter.
        LearnedMappings.Clear();
        foreach (UserPredictionLearningEntry entry in _prediction.LearnedEntries)
        {
            LearnedMappings.Add(entry);
        }

        FilteredLearnedMappings.Refresh();
    }

    private async Task AddCurrentAppAsync()
    {
        // Nothing happens until CaptureActiveApp has recorded a non-blank process name other than
        // this program's own.
        if (string.IsNullOrWhiteSpace(_capturedProcess))
        {
            return;
        }

        await _exclusions.AddAsync(_capturedProcess);
        RefreshExclusions();
    }

    private async Task BrowseAppAsync()
    {
        OpenFileDialog dialog = new()
        {
            Filter = "Applications (*.exe)|*.exe",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() == true)
        {
            // Passes the full path of the chosen executable, whereas AddCurrentAppAsync passes the
            // captured process name. Both go to the same AddAsync.
            await _exclusions.AddAsync(dialog.FileName);
            RefreshExclusions();
        }
    }

    private async Task RemoveAppAsync()
    {
        if (SelectedExclusion is null)
        {
            return;
        }

        await _exclusions.RemoveAsync(SelectedExclusion);
        RefreshExclusions();
    }

    private void RefreshExclusions()
    {
        // The list is re-read from the service after every add or remove, so it shows what the
        // service kept, not what was requested.
        ExcludedApps.Clear();
        foreach (string excluded in _exclusions.ExcludedProcesses)
        {
            ExcludedApps.Add(excluded);
        }
    }

    public void CaptureActiveApp()
    {
        string process = _foreground.GetProcessName();
        // Blank names and this program's own process are ignored. The previously captured
        // application is then kept, so opening the settings window does not replace it with
        // DraleNor itself.
        if (!string.IsNullOrWhiteSpace(process) && !process.Equals("DraleNor.exe", StringComparison.OrdinalIgnoreCase))
        {
            _capturedProcess = process;
        }
    }

    private void UpdateStateChanged(object? sender, UpdateSnapshot snapshot)
    {
        // The snapshot argument is ignored. The notified properties re-read _updates.Snapshot when
        // bindings query them on the dispatcher thread.
        _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(NotifyUpdateStateChanged);
    }

    private void NotifyUpdateStateChanged()
    {
        foreach (string property in new[]
        {
            nameof(HasAvailableUpdates),
            nameof(ApplicationCurrentVersion),
            nameof(ApplicationLatestVersion),
            nameof(ApplicationUpdateStatus),
            nameof(ApplicationLastChecked),
            nameof(ApplicationReleaseNotes),
            nameof(HasApplicationReleaseNotes),
            nameof(CanInstallApplicationUpdate),
            nameof(RocketAIEngineVersion),
            nameof(RocketAIEngineCurrentVersion),
            nameof(RocketAIEngineLatestVersion),
            nameof(RocketAIEngineUpdateStatus),
            nameof(RocketAIEngineLastChecked)
        })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }

    private void NotifyLicenseStateChanged()
    {
        // Every property that reads license state is listed here. A new license-derived property
        // must be added, or it will show stale values after activation, validation or language
        // changes.
        foreach (string property in new[]
        {
            nameof(IsLicenseActivated),
            nameof(IsLicenseTrial), nameof(ShowActivationForm), nameof(ShowActivatedPanel),
            nameof(LicenseStatusText), nameof(FooterLicenseStatusText), nameof(LicenseProduct),
            nameof(LicenseModel), nameof(MaskedLicenseKey), nameof(LicenseDeviceStatus),
            nameof(LicenseActivationDateText), nameof(LicenseLastValidationText),
            nameof(LicenseOfflineStatus), nameof(TrialDurationDays), nameof(TrialStartDateText),
            nameof(TrialExpirationDateText), nameof(TrialDaysRemaining)
        })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }

    /// <summary>
    /// Re-raises every property whose text depends on the UI language or on resource dictionaries,
    /// so bound text updates after a language switch.
    /// </summary>
    public void NotifyLocalizationChanged()
    {
        NotifyLicenseStateChanged();
        // Only a status set through SetLocalizedStatus, or the initial "Ready", is re-rendered.
        // Raw messages from the Status setter stay as they were written.
        if (_localizedStatusEnglish is not null && _localizedStatusArabic is not null)
        {
            _status = LocalizedStatus();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApplicationUpdateStatus)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RocketAIEngineUpdateStatus)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RuntimeStatusText)));
    }

    public void UpdateRuntimeStatus(string technicalStatus)
    {
        // Maps the technical status to a resource key. For example, "Paused by user" gives
        // RuntimePaused and "running" gives Running, while anything else, such as "Stopped", gives
        // an empty key and is ignored.
        string key = technicalStatus.StartsWith("Paused", StringComparison.OrdinalIgnoreCase)
            ? "RuntimePaused"
            : technicalStatus.Equals("Running", StringComparison.OrdinalIgnoreCase)
                ? "Running"
                : string.Empty;
        // Unknown input leaves the indicator as it was, and an unchanged key raises no events.
        if (key.Length == 0 || _runtimeStatusResourceKey == key)
        {
            return;
        }

        _runtimeStatusResourceKey = key;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RuntimeStatusText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RuntimeStatusActive)));
    }

    /// <summary>
    /// Null shows as "—". Other values are converted to local time and formatted with a fixed
    /// culture-independent pattern, for example "2024-01-05 14:30".
    /// </summary>
    private static string FormatDate(DateTimeOffset? value) => value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—";
    private static string LocalizeStatus(UpdateStatus status)
    {
        // Unlisted statuses, including the default, read as "not checked". The text comes from
        // resources, and is empty if the key is missing.
        string key = status switch
        {
            UpdateStatus.UpToDate => "UpdateStatusUpToDate",
            UpdateStatus.UpdateAvailable => "UpdateStatusAvailable",
            UpdateStatus.Checking => "UpdateStatusChecking",
            UpdateStatus.Downloading => "UpdateStatusDownloading",
            UpdateStatus.ReadyToInstall => "UpdateStatusReadyToInstall",
            UpdateStatus.Installing => "UpdateStatusInstalling",
            UpdateStatus.UnableToCheck => "UpdateStatusUnableToCheck",
            UpdateStatus.UpdateFailed => "UpdateStatusFailed",
            _ => "UpdateStatusNotChecked"
        };

        return Application.Current.TryFindResource(key)?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Assigns the value and raises PropertyChanged only when it differs from the old one under the
    /// default comparer. It returns whether a change happened, which lets callers chain side
    /// effects such as refreshing a filter.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    private bool IsArabicUi => Settings.UiLanguage.Equals("ar", StringComparison.OrdinalIgnoreCase);

    private string LocalizedStatus()
    {
        // Chooses the Arabic or English text of the stored pair. When the pair was cleared, it
        // returns the raw _status unchanged.
        string? localized = IsArabicUi ? _localizedStatusArabic : _localizedStatusEnglish;
        return localized ?? _status;
    }

    private void SetLocalizedStatus(string english, string arabic)
    {
        _localizedStatusEnglish = english;
        _localizedStatusArabic = arabic;
        // The name is passed explicitly because the caller-member name here would be
        // SetLocalizedStatus, not Status. The pair is set first, so LocalizedStatus picks the new
        // text.
        Set(ref _status, LocalizedStatus(), nameof(Status));
    }

    private async Task PersistUiLanguageAsync()
    {
        await _uiLanguageSaveGate.WaitAsync();
        try
        {
            // Saves the whole settings object, not just the language, so other pending edits in
            // Settings are written as well.
            await _settings.SaveAsync();
        }
        catch (Exception error)
        {
            // The task is discarded by the UiLanguage setter, so failures must be reported here.
            // They become the raw Status message.
            Status = error.Message;
        }
        finally
        {
            _uiLanguageSaveGate.Release();
        }
    }
}
