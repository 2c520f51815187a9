/*
 * Describes one sidebar navigation entry whose tap navigates to its route. IsActive compares the
 * navigator's current route case-insensitively, and every colour is derived from it and the theme
 * on each read. Owners must call NotifyIsActiveChanged or NotifyThemeChanged because these
 * properties raise nothing by themselves.
 */
using System.Windows.Input;
using Microsoft.Maui.Graphics;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class NavItem : NotifyBase
{
    private readonly INavigationService navigation;

    public NavItem(INavigationService navigation, string route, string title, string glyph)
    {
        this.navigation = navigation;
        Route = route;
        Title = title;
        Glyph = glyph;
        // Only the HelpTopics route passes true as NavigateTo's second argument; the comparison
        // ignores case.
        var refreshOnNavigate = string.Equals(route, "HelpTopics", StringComparison.OrdinalIgnoreCase);
        NavigateCommand = new Command(() => navigation.NavigateTo(Route, refreshOnNavigate));
    }

    public string Route { get; }

    public string Title { get; }

    public string Glyph { get; }

    /// <summary>
    /// Example: route "Billing" gives "UiNavBilling".
    /// </summary>
    public string AutomationId => "UiNav" + Route;

    public ICommand NavigateCommand { get; }

    public bool IsActive =>
        string.Equals(navigation.CurrentRoute, Route, StringComparison.OrdinalIgnoreCase);

    public Color ItemBackgroundColor
        => IsActive ? AppThemePreferences.GetNavActiveBackground() : Colors.Transparent;

    public Color TitleTextColor => IsActive
        ? AppThemePreferences.GetNavActiveText()
        : AppThemePreferences.GetNavText();

    public Color IconBackgroundColor => IsActive
        ? AppThemePreferences.GetNavActiveIconBackground()
        : AppThemePreferences.GetNavIconBackground();

    /// <summary>
    /// Mirrors TitleTextColor, so NotifyAppearanceChanged raises both together.
    /// </summary>
    public Color IconTextColor => TitleTextColor;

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
        OnPropertyChanged(nameof(TitleTextColor));
        OnPropertyChanged(nameof(IconBackgroundColor));
        OnPropertyChanged(nameof(IconTextColor));
    }
}
