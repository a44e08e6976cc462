/*
 * Shows a dialog stating how many days ago the trial expired. It copies a fixed list of brush
 * resources from the given dictionary into the window's own resources so it matches the caller's
 * theme. The OK button closes it.
 */
using System.Windows;

namespace GUI_App;

public partial class TrialExpiredWindow : Window
{
    public TrialExpiredWindow(int daysExpired, ResourceDictionary resources)
    {
        InitializeComponent();

        if (ExpiredInfoTextBlock != null)
        {
            ExpiredInfoTextBlock.Text = $"Your trial expired {daysExpired} day(s) ago.";
        }

        ApplyTheme(resources);
    }

    private void ApplyTheme(ResourceDictionary resources)
    {
        try
        {
            var dynamicKeys = new[]
            {
                "WindowBackgroundBrush", "ForegroundBrush", "SubtleForegroundBrush",
                "TextBoxBackgroundBrush", "TextBoxBorderBrush", "AccentBrush",
                "MenuBackgroundBrush", "MenuBorderBrush"
            };

            foreach (var key in dynamicKeys)
            {
                // Keys the source dictionary lacks are skipped, so the window keeps its own values
                // for them.
                if (resources.Contains(key))
                {
                    this.Resources[key] = resources[key];
                }
            }
        }
        catch { }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
