/*
 * Route-based navigation with back history. RouteChanged carries the new route name, and TryGoBack
 * reports whether a back step happened.
 */
namespace MiveZo.Services;

public interface INavigationService
{
    string CurrentRoute { get; }
    bool CanGoBack { get; }

    event EventHandler<string>? RouteChanged;

    void NavigateTo(string route, bool refresh = false, bool clearHistory = false);

    bool TryGoBack();
}
