/*
 * Defines the application's colour palette as named brushes in Application.Resources, with one
 * colour set for dark mode and one for light mode. OnStartup applies the dark palette before base
 * startup runs. ApplyThemeResources is public and static, so other code can call it later to
 * switch modes. Each call replaces every brush key with a newly created, frozen brush.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace SetupAdvisor;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Dark mode is the initial theme. It is applied before base.OnStartup raises the Startup
        // event, so the brushes already exist for anything that starts there.
        ApplyThemeResources(isDarkMode: true);
        base.OnStartup(e);
    }

    public static void ApplyThemeResources(bool isDarkMode)
    {
        // If there is no current Application, or it is not this App type, the call does nothing.
        if (Current is not App app)
        {
            return;
        }

        app.Resources["PanelBrush"] = CreateBrush(isDarkMode ? "#121A27" : "#FFFDF8");
        app.Resources["PanelAltBrush"] = CreateBrush(isDarkMode ? "#1A2534" : "#F6F0E3");
        app.Resources["BorderBrush"] = CreateBrush(isDarkMode ? "#2D3B4D" : "#DDD2BE");
        app.Resources["AccentBrush"] = CreateBrush(isDarkMode ? "#C85500" : "#FF7800");
        app.Resources["AccentHoverBrush"] = CreateBrush(isDarkMode ? "#A94300" : "#D96B1D");
        app.Resources["AccentSoftBrush"] = CreateBrush(isDarkMode ? "#243143" : "#FFE0B8");
        app.Resources["HeroBrush"] = CreateBrush(isDarkMode ? "#0B111C" : "#8D3F14");
        app.Resources["WindowBackgroundBrush"] = CreateBrush(isDarkMode ? "#090E16" : "#F4F2EC");
        app.Resources["TextBrush"] = CreateBrush(isDarkMode ? "#EAF0F7" : "#1B1E1F");
        app.Resources["MutedTextBrush"] = CreateBrush(isDarkMode ? "#A8B3C3" : "#66685E");
        app.Resources["WarningBrush"] = CreateBrush(isDarkMode ? "#FFB86B" : "#A64B2A");
        app.Resources["InputBackgroundBrush"] = CreateBrush(isDarkMode ? "#0E1623" : "#FFFCF8");
        app.Resources["InputTextBrush"] = CreateBrush(isDarkMode ? "#F6FAFF" : "#111827");
        app.Resources["GridRowBrush"] = CreateBrush(isDarkMode ? "#101A28" : "#FFFCF8");
        app.Resources["GridAlternateRowBrush"] = CreateBrush(isDarkMode ? "#172233" : "#FFF6EC");
        app.Resources["GridHeaderBrush"] = CreateBrush(isDarkMode ? "#202C3D" : "#EEF2F6");
        // The eight-digit form is ARGB, so the first pair is alpha. For example, EE makes the dark
        // overlay nearly opaque rather than solid.
        app.Resources["OverlayBackgroundBrush"] = CreateBrush(isDarkMode ? "#EE090E16" : "#DDF4F7FA");
        app.Resources["HeroCardBrush"] = CreateBrush(isDarkMode ? "#182335" : "#EAE3D1");
        app.Resources["ChartTrackBrush"] = CreateBrush(isDarkMode ? "#253246" : "#E7EAF0");
        app.Resources["ChartSecondaryBrush"] = CreateBrush(isDarkMode ? "#20B5A6" : "#0F8F83");
        app.Resources["ShellMenuButtonBrush"] = CreateBrush(isDarkMode ? "#101827" : "#182332");
        app.Resources["ShellMenuButtonHoverBrush"] = CreateBrush(isDarkMode ? "#1E2B3D" : "#243244");
        // In both themes, the active menu button uses the same colour as AccentBrush.
        app.Resources["ShellMenuButtonActiveBrush"] = CreateBrush(isDarkMode ? "#C85500" : "#FF7800");
        // Menu button text stays the same light colour in both themes.
        app.Resources["ShellMenuButtonTextBrush"] = CreateBrush("#F8FAFC");
    }

    private static SolidColorBrush CreateBrush(string color)
    {
        // ConvertFromString returns object, so the result needs a cast to Color. Freezing makes
        // the brush read-only, which also lets WPF share it across threads.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
