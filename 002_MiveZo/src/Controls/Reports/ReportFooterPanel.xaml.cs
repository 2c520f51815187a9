/*
 * Colours the footer's print, PDF, WhatsApp and Telegram buttons, in both their regular and mobile
 * sets, from named application resources. While the view is loaded it listens to the static
 * theme-change event and reapplies the colours on the main thread.
 */
using Microsoft.Maui.Controls;
using MiveZo.Services;

namespace MiveZo.Controls.Reports;

public partial class ReportFooterPanel : ContentView
{
    public ReportFooterPanel()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object? sender, EventArgs e)
    {
        // Removing before adding keeps a single subscription if Loaded fires more than once.
        AppThemePreferences.ThemeChanged -= OnThemeChanged;
        AppThemePreferences.ThemeChanged += OnThemeChanged;
        RefreshButtonVisuals();
    }

    private void OnUnloaded(object? sender, EventArgs e)
    {
        // The event is static, so detaching stops it from holding this view after unload.
        AppThemePreferences.ThemeChanged -= OnThemeChanged;
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // The event may be raised off the UI thread, where button properties must not be set.
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(RefreshButtonVisuals);
    }

    private void RefreshButtonVisuals()
    {
        RefreshButton(PrintButton, "Primary");
        RefreshButton(PdfButton, "PdfIndigo");
        RefreshButton(WhatsAppButton, "WhatsAppGreen");
        RefreshButton(TelegramButton, "TelegramBlue");

        RefreshButton(MobilePrintButton, "Primary");
        RefreshButton(MobilePdfButton, "PdfIndigo");
        RefreshButton(MobileWhatsAppButton, "WhatsAppGreen");
        RefreshButton(MobileTelegramButton, "TelegramBlue");

        InvalidateMeasure();
    }

    private static void RefreshButton(Button? button, string colorKey)
    {
        // A null check skips any button that is not present.
        if (button == null)
        {
            return;
        }

        if (TryGetColor(colorKey, out var color))
        {
            button.BackgroundColor = color;
        }

        VisualStateManager.GoToState(button, button.IsEnabled ? "Normal" : "Disabled");
    }

    private static bool TryGetColor(string colorKey, out Color? color)
    {
        color = null;
        // With no current Application, the null result fails the != true check and counts as not
        // found.
        if (Application.Current?.Resources.TryGetValue(colorKey, out var resource) != true)
        {
            return false;
        }

        if (resource is Color explicitColor)
        {
            color = explicitColor;
            return true;
        }

        // Brush resources yield their colour, so a key may be defined as either type.
        if (resource is SolidColorBrush brush)
        {
            color = brush.Color;
            return true;
        }

        return false;
    }
}
