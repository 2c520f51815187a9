/*
 * Holds the sidebar state: a fixed list of nine menu items, whether the docked sidebar is
 * expanded, whether the overlay drawer is open, and the current route. The route is copied from
 * the navigation service at construction and on every route change. Route changes and theme
 * changes each ask every menu item to refresh its active or theme-dependent bindings.
 */
using System.Collections.ObjectModel;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class MainState : NotifyBase
{
    private readonly INavigationService navigation;

    private bool isSidebarOverlayOpen;
    /// <summary>
    /// The docked sidebar starts expanded.
    /// </summary>
    private bool isSidebarExpanded = true;
    /// <summary>
    /// This default is replaced in the constructor by the navigation service's current route.
    /// </summary>
    private string? currentRoute = "Dashboard";

    public MainState(INavigationService navigation)
    {
        this.navigation = navigation;

        MenuItems = new ObservableCollection<NavItem>
        {
            new NavItem(navigation, "Dashboard", "Dashboard", "D"),
            new NavItem(navigation, "Billing", "Sales / Billing", "$"),
            new NavItem(navigation, "Inventory", "Inventory", "I"),
            new NavItem(navigation, "Contacts", "Contacts", "C"),
            new NavItem(navigation, "Reports", "Reports", "R"),
            new NavItem(navigation, "Settings", "Settings", "⚙"),
            new NavItem(navigation, "BuyRenew", "Buy / Renew", "↻"),
            new NavItem(navigation, "HelpTopics", "Help Topics", "?"),
            new NavItem(navigation, "About", "About", "i")
        };

        // Syncs with navigation once at construction, so the route is correct even if the app did
        // not start on the Dashboard.
        CurrentRoute = navigation.CurrentRoute;

        // The route is updated before the items are notified, so each item sees the new route when
        // it re-evaluates its active state.
        this.navigation.RouteChanged += (_, route) =>
        {
            CurrentRoute = route;
            foreach (var item in MenuItems)
            {
                item.NotifyIsActiveChanged();
            }
        };

        AppThemePreferences.ThemeChanged += (_, _) =>
        {
            foreach (var item in MenuItems)
            {
                item.NotifyThemeChanged();
            }
        };
    }

    public ObservableCollection<NavItem> MenuItems { get; }

    public bool IsSidebarExpanded
    {
        get => isSidebarExpanded;
        set => Set(ref isSidebarExpanded, value);
    }

    public bool IsSidebarOverlayOpen
    {
        get => isSidebarOverlayOpen;
        set => Set(ref isSidebarOverlayOpen, value);
    }

    public string? CurrentRoute
    {
        get => currentRoute;
        set => Set(ref currentRoute, value);
    }
}
