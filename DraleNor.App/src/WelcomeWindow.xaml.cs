/*
 * Runs a two-page first-run dialog. The first Next click only swaps the texts to the privacy page,
 * shows the option checkboxes, relabels the button and moves the step highlight. The second click
 * stores the choices, marks the first run as done, saves, sets start-with-Windows, applies the
 * language and closes. The layout runs right to left when the UI language is "ar".
 */
namespace DraleNor.App;

using System.Windows;
using System.Windows.Controls;
using DraleNor.Core.Abstractions;
using DraleNor.Infrastructure;

public partial class WelcomeWindow : Window
{
    private readonly ISettingsService _settings;
    private readonly Action<string> _applyLanguage;
    /// <summary>
    /// False while the first page is showing; set once by the first Next click.
    /// </summary>
    private bool _privacyStep;

    public WelcomeWindow(ISettingsService settings, Action<string> applyLanguage)
    {
        InitializeComponent();
        _settings = settings;
        _applyLanguage = applyLanguage;
        FlowDirection = settings.Current.UiLanguage.Equals("ar", StringComparison.OrdinalIgnoreCase)
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
    }

    private async void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_privacyStep)
        {
            _privacyStep = true;
            // Resource references keep these texts bound to the current resource dictionaries, so
            // they follow a change of language.
            TitleText.SetResourceReference(TextBlock.TextProperty, "PrivateByDesign");
            BodyText.SetResourceReference(TextBlock.TextProperty, "PrivacyWelcomeBody");
            BadgeText.SetResourceReference(TextBlock.TextProperty, "PrivacyFirst");
            Options.Visibility = Visibility.Visible;
            NextButton.SetResourceReference(ContentProperty, "Finish");
            StepOne.Fill = FindResource("BorderBrush") as System.Windows.Media.Brush;
            StepTwo.Fill = FindResource("BrandBrush") as System.Windows.Media.Brush;
            return;
        }

        // IsChecked is nullable, and an undetermined box counts as unchecked.
        _settings.Current.AutoCorrect = AutoCorrection.IsChecked == true;
        _settings.Current.StartWithWindows = Startup.IsChecked == true;
        _settings.Current.FirstRunCompleted = true;
        await _settings.SaveAsync();
        // The saved value is applied, and ProcessPath may be null here.
        new StartupService().SetEnabled(_settings.Current.StartWithWindows, Environment.ProcessPath);
        _applyLanguage(_settings.Current.UiLanguage);
        Close();
    }

    /// <summary>
    /// The link opens through the shell, which hands it to the default handler.
    /// </summary>
    private void QuaneVia_Click(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://studio.example") { UseShellExecute = true });
}
