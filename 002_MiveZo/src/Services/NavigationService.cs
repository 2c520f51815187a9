/*
 * Tracks the current route and a back-stack of earlier routes, raising RouteChanged whenever
 * navigation or going back sets the route. Route names compare case-insensitively.
 */
namespace MiveZo.Services;

public sealed class NavigationService : INavigationService
{
    private const int MaxHistory = 5;
    private readonly List<string> _history = [];
    private string _currentRoute = "Dashboard";
    public string CurrentRoute => _currentRoute;
    public bool CanGoBack => _history.Count > 0;
    public event EventHandler<string>? RouteChanged;

    public void NavigateTo(string route, bool refresh = false, bool clearHistory = false)
    {
        if (string.IsNullOrWhiteSpace(route)) return;
        var routeChanged = !string.Equals(_currentRoute, route, StringComparison.OrdinalIgnoreCase);
        // Navigating to the current route does nothing unless refresh is set, in which case the
        // event fires again without adding a history entry.
        if (!routeChanged && !refresh) return;

        if (clearHistory) _history.Clear();
        else if (routeChanged) PushHistory(_currentRoute);

        _currentRoute = route;
        RouteChanged?.Invoke(this, _currentRoute);
    }

    public bool TryGoBack()
    {
        if (_history.Count == 0) return false;
        var route = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        _currentRoute = route;
        RouteChanged?.Invoke(this, _currentRoute);
        return true;
    }

    private void PushHistory(string route)
    {
        if (string.IsNullOrWhiteSpace(route)) return;
        if (_history.Count > 0 && string.Equals(_history[^1], route, StringComparison.OrdinalIgnoreCase)) return;
        _history.Add(route);
        // When a sixth entry is added the oldest is dropped, and a route equal to the top entry is
        // not stacked twice.
        if (_history.Count > MaxHistory) _history.RemoveAt(0);
    }
}
