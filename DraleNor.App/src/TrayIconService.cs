/*
 * Shows the app's notification-area icon with a dark-themed context menu whose items open
 * settings, pause or resume correction, toggle auto detection and exit. The labels and the check
 * state are not stored anywhere else: UpdateMenuState rebuilds them from ISettingsService.Current
 * and the correction service. It runs on construction, each time the menu opens, on language or
 * settings changes, and on correction status changes. The _updatingMenu flag is shared by
 * UpdateMenuState and the auto-detection handler, so refreshes done in code are not saved as user
 * choices. Dispose detaches the event handlers before it releases the icon and the menu.
 */
namespace DraleNor.App;

using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using DraleNor.Core.Abstractions;
using DraleNor.Windows;

public sealed class TrayIconService : IDisposable
{
    private static readonly Color MenuBackground = Color.FromArgb(28, 29, 32);
    private static readonly Color MenuForeground = Color.FromArgb(244, 244, 245);

    private readonly NotifyIcon _icon;
    private readonly Icon? _applicationIcon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripLabel _title;
    private readonly ToolStripMenuItem _openSettings;
    private readonly ToolStripMenuItem _pauseResume;
    private readonly ToolStripMenuItem _autoDetection;
    private readonly ToolStripMenuItem _exit;
    private readonly ISettingsService _settings;
    private readonly AutoCorrectionService _correction;
    private readonly Action _showSettings;
    /// <summary>
    /// True only while UpdateMenuState runs. Without it, setting _autoDetection.Checked from
    /// settings would fire CheckedChanged and save the settings again on every refresh.
    /// </summary>
    private bool _updatingMenu;

    public TrayIconService(ISettingsService settings, AutoCorrectionService correction, Action showSettings, Action exit)
    {
        _settings = settings;
        _correction = correction;
        _showSettings = showSettings;
        _menu = new ContextMenuStrip
        {
            BackColor = MenuBackground,
            ForeColor = MenuForeground,
            Renderer = new DraleNorDarkMenuRenderer(),
            ShowImageMargin = false,
            ShowCheckMargin = true,
            Padding = new Padding(2)
        };
        _title = new ToolStripLabel("DraleNor")
        {
            Font = new Font(SystemFonts.MenuFont ?? SystemFonts.DefaultFont, FontStyle.Bold)
        };
        _openSettings = new ToolStripMenuItem
        {
            Font = new Font(SystemFonts.MenuFont ?? SystemFonts.DefaultFont, FontStyle.Bold)
        };
        _pauseResume = new ToolStripMenuItem();
        _autoDetection = new ToolStripMenuItem { CheckOnClick = true };
        _exit = new ToolStripMenuItem();
        _openSettings.Click += (_, _) => _showSettings();
        // Pausing always lasts 15 minutes, and a click while paused resumes at once. The menu is
        // refreshed here so the label changes without waiting for StatusChanged.
        _pauseResume.Click += (_, _) =>
        {
            if (_correction.IsPaused) _correction.Resume();
            else _correction.Pause(TimeSpan.FromMinutes(15));
            UpdateMenuState();
        };
        // The settings are written to Current before SaveAsync. The refresh afterwards sets
        // Checked to the value it already has, so it causes no second save.
        _autoDetection.CheckedChanged += async (_, _) =>
        {
            if (_updatingMenu) return;
            _settings.Current.AutoDetection = _autoDetection.Checked;
            await _settings.SaveAsync();
            UpdateMenuState();
        };
        _exit.Click += (_, _) => exit();
        _menu.Items.AddRange(new ToolStripItem[]
        {
            _title,
            new ToolStripSeparator(),
            _openSettings,
            _pauseResume,
            _autoDetection,
            new ToolStripSeparator(),
            _exit
        });
        // The menu is recomputed just before each display, so it shows the current pause state
        // even if no status event came in between.
        _menu.Opening += (_, _) => UpdateMenuState();
        // ProcessPath can be null or blank, and the system icon is used then. Only the extracted
        // icon belongs to this class and is disposed in Dispose.
        _applicationIcon = string.IsNullOrWhiteSpace(Environment.ProcessPath) ? null : Icon.ExtractAssociatedIcon(Environment.ProcessPath);
        _icon = new NotifyIcon
        {
            Icon = _applicationIcon ?? SystemIcons.Application,
            ContextMenuStrip = _menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => _showSettings();
        // Only the left button opens settings; right clicks are left to show the context menu.
        _icon.MouseClick += (_, args) => { if (args.Button == MouseButtons.Left) _showSettings(); };
        ApplyLanguage();
        UpdateMenuState();
        settings.Changed += SettingsChanged;
        correction.StatusChanged += StatusChanged;
    }

    public void ShowCloseHint(string title, string message)
    {
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = message;
        // The balloon timeout is given in milliseconds.
        _icon.ShowBalloonTip(5000);
    }

    public void RefreshLanguage() => ApplyLanguage();

    /// <summary>
    /// Compared without regard to case; any language other than "ar" gets the English labels.
    /// </summary>
    private bool IsArabic => _settings.Current.UiLanguage.Equals("ar", StringComparison.OrdinalIgnoreCase);

    private void ApplyLanguage()
    {
        _openSettings.Text = IsArabic ? "فتح الإعدادات" : "Open Settings";
        _exit.Text = IsArabic ? "خروج" : "Exit";
        _icon.Text = IsArabic ? "DraleNor – اضغط لفتح الإعدادات" : "DraleNor – Click to open Settings";
        // The pause and auto-detection labels also depend on the language, so they are rebuilt
        // after the fixed labels.
        UpdateMenuState();
    }

    private void UpdateMenuState()
    {
        _updatingMenu = true;
        try
        {
            _pauseResume.Text = _correction.IsPaused
                ? (IsArabic ? "استئناف DraleNor" : "Resume DraleNor")
                : (IsArabic ? "إيقاف DraleNor مؤقتاً" : "Pause DraleNor");
            // Assigning Checked raises CheckedChanged only when the value changes, and
            // _updatingMenu keeps that handler from acting. The label is built from the new value:
            // with AutoDetection false, the English text ends in "Off".
            _autoDetection.Checked = _settings.Current.AutoDetection;
            _autoDetection.Text = IsArabic
                ? "الاكتشاف التلقائي: " + (_autoDetection.Checked ? "تشغيل" : "إيقاف")
                : "Auto Detection: " + (_autoDetection.Checked ? "On" : "Off");
        }
        finally
        {
            // The flag is reset even if reading the settings throws. Otherwise every later toggle
            // would be ignored.
            _updatingMenu = false;
        }
    }

    private void SettingsChanged(object? sender, EventArgs e)
    {
        _icon.Visible = true;
        ApplyLanguage();
    }

    /// <summary>
    /// The status text is ignored; only the menu state is refreshed.
    /// </summary>
    private void StatusChanged(object? sender, string status) => UpdateMenuState();

    public void Dispose()
    {
        // The handlers are detached first so that late events cannot touch controls that are being
        // disposed.
        _settings.Changed -= SettingsChanged;
        _correction.StatusChanged -= StatusChanged;
        // The icon is hidden before it is disposed so it leaves the notification area.
        _icon.Visible = false;
        _menu.Dispose();
        _icon.Dispose();
        _applicationIcon?.Dispose();
    }

    private sealed class DraleNorDarkMenuRenderer : ToolStripProfessionalRenderer
    {
        private static readonly Color DisabledForeground = Color.FromArgb(113, 116, 124);

        public DraleNorDarkMenuRenderer() : base(new DraleNorDarkColorTable())
        {
            RoundedEdges = true;
        }

        /// <summary>
        /// The text colour is chosen from the item's Enabled state before the base renderer draws
        /// the text.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? MenuForeground : DisabledForeground;
            base.OnRenderItemText(e);
        }
    }

    /// <summary>
    /// The margin gradients use the menu background so the check margin blends into the menu.
    /// </summary>
    private sealed class DraleNorDarkColorTable : ProfessionalColorTable
    {
        private static readonly Color Hover = Color.FromArgb(55, 57, 63);
        private static readonly Color Border = Color.FromArgb(70, 72, 79);
        private static readonly Color Separator = Color.FromArgb(62, 64, 70);
        private static readonly Color Accent = Color.FromArgb(240, 122, 62);

        public override Color ToolStripDropDownBackground => MenuBackground;
        public override Color ImageMarginGradientBegin => MenuBackground;
        public override Color ImageMarginGradientMiddle => MenuBackground;
        public override Color ImageMarginGradientEnd => MenuBackground;
        public override Color MenuBorder => Border;
        public override Color MenuItemBorder => Accent;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color MenuItemPressedGradientBegin => Hover;
        public override Color MenuItemPressedGradientMiddle => Hover;
        public override Color MenuItemPressedGradientEnd => Hover;
        public override Color SeparatorDark => Separator;
        public override Color SeparatorLight => Separator;
        public override Color CheckBackground => Color.FromArgb(59, 36, 26);
        public override Color CheckSelectedBackground => Color.FromArgb(75, 45, 31);
        public override Color CheckPressedBackground => Color.FromArgb(216, 94, 36);
        public override Color ButtonSelectedBorder => Accent;
    }
}
