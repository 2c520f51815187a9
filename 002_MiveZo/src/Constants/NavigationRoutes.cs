/*
 * Route names for the app's navigation are plain strings. Default is an alias for Dashboard, not a
 * separate route.
 */
namespace MiveZo.Constants;

public static class NavigationRoutes
{
    public const string Dashboard = "Dashboard";
    public const string Billing = "Billing";
    public const string Contacts = "Contacts";
    public const string Inventory = "Inventory";
    public const string Reports = "Reports";
    public const string Settings = "Settings";
    public const string BuyRenew = "BuyRenew";
    public const string HelpTopics = "HelpTopics";
    public const string About = "About";
    public const string Profile = "Profile";

    public const string Default = Dashboard;

    /// <summary>
    /// All holds nine routes in menu order. Profile is declared but not included, so anything built
    /// by iterating All does not list it.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Dashboard,
        Billing,
        Contacts,
        Inventory,
        Reports,
        Settings,
        BuyRenew,
        HelpTopics,
        About
    ];
}
