/*
 * Describes one tab of the mobile bottom bar. A null route marks the More tab, which is active
 * whenever the current route is not a primary one. All colours are computed on read, so the owner
 * must call NotifyIsActiveChanged after navigation and NotifyThemeChanged after a theme switch.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class MobileBottomNavItem : NotifyBase
{
    /// <summary>
    /// Routes that have their own tab, matched case-insensitively. Any other current route
    /// activates the More tab.
    /// </summary>
    private static readonly HashSet<string> PrimaryRoutes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Dashboard",
        "Billing",
        "Inventory",
        "Reports"
    };

    private readonly INavigationService navigation;

    public MobileBottomNavItem(
        INavigationService navigation,
        string? route,
        string label,
        Geometry? icon,
        ICommand? tapCommand)
    {
        this.navigation = navigation;
        Route = route;
        Label = label;
        Icon = icon;
        TapCommand = tapCommand;
    }

    public string? Route { get; }

    public string Label { get; }

    public Geometry? Icon { get; }

    public ICommand? TapCommand { get; }

    private bool IsMoreTab => Route is null;

    public bool IsActive
    {
        get
        {
            if (IsMoreTab)
            {
                // Example: a current route of "settings" is not in PrimaryRoutes, so More is
                // active; "billing" matches "Billing", so it is not.
                return !PrimaryRoutes.Contains(navigation.CurrentRoute);
            }

            return string.Equals(navigation.CurrentRoute, Route, StringComparison.OrdinalIgnoreCase);
        }
    }

    public Color ItemBackgroundColor => IsActive
        ? AppThemePreferences.GetNavActiveBackground()
        : Colors.Transparent;

    /// <summary>
    /// The active text colour is a fixed value, while the inactive colour follows the theme.
    /// </summary>
    public Color TextColor => IsActive
        ? Color.FromArgb("#2563EB")
        : AppThemePreferences.GetNavText();

    public Color IconColor => TextColor;

    public void NotifyIsActiveChanged()
    {
        OnPropertyChanged(nameof(IsActive));
        NotifyAppearanceChanged();
    }

    public void NotifyThemeChanged()
    {
        NotifyAppearanceChanged();
    }

    private void NotifyAppearanceChanged()
    {
        OnPropertyChanged(nameof(ItemBackgroundColor));
        OnPropertyChanged(nameof(TextColor));
        OnPropertyChanged(nameof(IconColor));
    }
}
