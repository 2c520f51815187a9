/*
 * Switches between two filter views by width. Attach wires host and window events so ApplyNow
 * reruns on load, resize, handler change and window resize, and ApplyNow makes exactly one of the
 * two views visible. A captured local holds the window currently subscribed, so re-tracking moves
 * the subscription instead of stacking duplicates.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Reports;

/// <summary>
/// Shows the desktop filters at or above 600 wide; shows the mobile filters on narrower windows.
/// </summary>
internal static class ReportFilterLayout
{
    public const double MobileBreakpoint = 600;

    public static void Attach(
        VisualElement host,
        View desktopFilters,
        View mobileFilters)
    {
        Window? window = null;

        void OnSizeChanged(object? sender, EventArgs e) =>
            ApplyNow(host, desktopFilters, mobileFilters);

        // Unsubscribes from the previous window before subscribing to host.Window, which can
        // change or be null until the host is attached.
        void TrackWindow()
        {
            if (window is not null)
            {
                window.SizeChanged -= OnSizeChanged;
            }

            window = host.Window;
            if (window is not null)
            {
                window.SizeChanged += OnSizeChanged;
            }
        }

        host.Loaded += (_, _) => TrackWindow();
        host.Loaded += OnSizeChanged;
        // Dropping the subscription on unload stops window resizes from updating a host that is no
        // longer shown.
        host.Unloaded += (_, _) =>
        {
            if (window is not null)
            {
                window.SizeChanged -= OnSizeChanged;
                window = null;
            }
        };
        host.SizeChanged += OnSizeChanged;
        TrackWindow();

        host.HandlerChanged += (_, _) =>
        {
            TrackWindow();

            ApplyNow(host, desktopFilters, mobileFilters);
        };

        ApplyNow(host, desktopFilters, mobileFilters);
    }

    private static void ApplyNow(
        VisualElement host,
        View desktopFilters,
        View mobileFilters)
    {
        // The window width takes priority and the host width is the fallback. If neither is
        // positive yet, visibility is left unchanged. A 599-wide window shows the mobile filters;
        // 600 shows the desktop ones.
        var width = host.Window?.Width ?? -1;
        if (width <= 0)
        {
            width = host.Width;
        }

        if (width <= 0)
        {
            return;
        }

        var compact = width < MobileBreakpoint;
        desktopFilters.IsVisible = !compact;
        mobileFilters.IsVisible = compact;
    }
}
