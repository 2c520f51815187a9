using Microsoft.Maui.Graphics;

namespace MiveZo.Services;

/// <summary>
/// The user's dark-mode choice, kept in preferences, and the navigation colours for the current
/// theme.
/// </summary>
public static class AppThemePreferences
{
    private const string DarkModeKey = "DarkModeEnabled";

    /// <summary>
    /// Raised after the dark-mode choice changes and the app theme has been set.
    /// </summary>
    public static event EventHandler? ThemeChanged;

    public static bool IsDarkModeEnabled() => Preferences.Default.Get(DarkModeKey, false);

    public static void SetDarkModeEnabled(bool enabled)
    {
        Preferences.Default.Set(DarkModeKey, enabled);
        if (Application.Current is not null)
        {
            Application.Current.UserAppTheme = enabled ? AppTheme.Dark : AppTheme.Light;
        }

        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    public static bool IsDarkTheme() =>
        Application.Current is not null
            ? Application.Current.RequestedTheme == AppTheme.Dark
            : IsDarkModeEnabled();

    public static Color GetNavActiveBackground() =>
        IsDarkTheme() ? Color.FromArgb("#1E293B") : Color.FromArgb("#DBEAFE");

    public static Color GetNavActiveText() =>
        IsDarkTheme() ? Color.FromArgb("#F8FAFC") : Color.FromArgb("#1E3A8A");

    public static Color GetNavText() =>
        IsDarkTheme() ? Color.FromArgb("#CBD5E1") : Color.FromArgb("#475569");

    public static Color GetNavActiveIconBackground() =>
        IsDarkTheme() ? Color.FromArgb("#1D4ED8") : Color.FromArgb("#BFDBFE");

    public static Color GetNavIconBackground() =>
        IsDarkTheme() ? Color.FromArgb("#1F2937") : Color.FromArgb("#E5E7EB");
}
