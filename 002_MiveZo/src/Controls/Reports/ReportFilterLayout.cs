using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Reports;

/// <summary>
/// Shows the desktop filters at or above 600 wide; shows the mobile filters on narrower windows.
/// </summary>
internal static class ReportFilterLayout
{
    /// <summary>
    /// Widths below this count as compact. Exactly 600 still shows the desktop filters.
    /// </summary>
    public const double MobileBreakpoint = 600;

    public static void Attach(
        VisualElement host,
        View desktopFilters,
        View mobileFilters)
    {
        void OnSizeChanged(object? sender, EventArgs e) =>
            ApplyNow(host, desktopFilters, mobileFilters);

        // Several events trigger a re-check, because the host may load, resize or gain a window at
        // different times.
        host.Loaded += OnSizeChanged;
        host.SizeChanged += OnSizeChanged;
        if (host.Window is not null)
        {
            host.Window.SizeChanged += OnSizeChanged;
        }

        host.HandlerChanged += (_, _) =>
        {
            if (host.Window is not null)
            {
                // Removing before adding keeps a repeated handler change from subscribing twice to
                // the same window.
                host.Window.SizeChanged -= OnSizeChanged;
                host.Window.SizeChanged += OnSizeChanged;
            }

            ApplyNow(host, desktopFilters, mobileFilters);
        };

        ApplyNow(host, desktopFilters, mobileFilters);
    }

    private static void ApplyNow(
        VisualElement host,
        View desktopFilters,
        View mobileFilters)
    {
        // Window width is preferred over the host width. The host width is used only when no
        // window width is known yet.
        var width = host.Window?.Width ?? -1;
        if (width <= 0)
        {
            width = host.Width;
        }

        // If no width is known, both filter views keep their current visibility.
        if (width <= 0)
        {
            return;
        }

        var compact = width < MobileBreakpoint;
        desktopFilters.IsVisible = !compact;
        mobileFilters.IsVisible = compact;
    }
}
