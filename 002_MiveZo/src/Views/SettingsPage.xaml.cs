/*
 * A settings view bound to a shared SettingsState loads settings from the database once it
 * appears, then scrolls to the tax or backup section if the state has a pending focus request. It
 * recolors the reload and save buttons from application resources when the theme changes, when the
 * busy flag changes, and when the page is shown. Refreshes triggered by events are queued onto the
 * main thread. The theme subscription lasts only from Loaded to Unloaded.
 */
namespace MiveZo.Views
{
    using Microsoft.Maui.ApplicationModel;
    using Microsoft.Maui.Controls;
    using MiveZo.Controllers;
    using MiveZo.Services;

    public partial class SettingsPage : ContentView
    {
        private readonly SettingsState state;

        public SettingsPage(SettingsState state)
        {
            InitializeComponent();
            AdvancedInvoiceListView.ItemTemplate = CreateAdvancedInvoiceItemTemplate();
            this.state = state;
            BindingContext = state;

            // Only IsBusy changes trigger a refresh, and it is queued on the main thread rather
            // than run inside the handler.
            state.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SettingsState.IsBusy))
                {
                    MainThread.BeginInvokeOnMainThread(RefreshActionButtonVisuals);
                }
            };

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object? sender, System.EventArgs e)
        {
            // Removing the handler first means a view that is loaded more than once still holds a
            // single subscription to the static ThemeChanged event.
            AppThemePreferences.ThemeChanged -= OnThemeChanged;
            AppThemePreferences.ThemeChanged += OnThemeChanged;
            RefreshActionButtonVisuals();
            _ = LoadAndFocusAsync();
        }

        private void OnUnloaded(object? sender, System.EventArgs e)
        {
            AppThemePreferences.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object? sender, System.EventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(RefreshActionButtonVisuals);
        }

        public void OnPageShown()
        {
            RefreshActionButtonVisuals();
            _ = ApplyPendingFocusAsync();
        }

        private async Task LoadAndFocusAsync()
        {
            await state.LoadFromDatabaseAsync();
            RefreshActionButtonVisuals();
            await ApplyPendingFocusAsync();
        }

        /// <summary>
        /// The tax focus is awaited before the backup focus. If both are pending, the second scroll
        /// starts only after the first finishes, so the view ends at the backup card.
        /// </summary>
        private async Task ApplyPendingFocusAsync()
        {
            await ApplyPendingTaxFocusAsync();
            await ApplyPendingDataMaintenanceFocusAsync();
        }

        public async Task ApplyPendingTaxFocusAsync()
        {
            state.OpenTaxSettingsIfRequested();

            if (!state.ShouldScrollToTaxSection || SettingsScroll == null || PosTaxModeCard == null)
            {
                return;
            }

            await Task.Delay(80);

            try
            {
                await SettingsScroll.ScrollToAsync(PosTaxModeCard, ScrollToPosition.Start, true);
                // The request is cleared only after the scroll succeeds.
                state.MarkTaxSectionFocused();
            }
            catch
            {
                // Leave the pending focus active so the next actual page show can retry it.
            }
        }

        public async Task ApplyPendingDataMaintenanceFocusAsync()
        {
            state.OpenDataMaintenanceIfRequested();

            if (!state.ShouldScrollToDataMaintenanceSection || SettingsScroll == null || BackupRestoreCard == null)
            {
                return;
            }

            await Task.Delay(80);

            try
            {
                await SettingsScroll.ScrollToAsync(BackupRestoreCard, ScrollToPosition.Start, true);
                state.MarkDataMaintenanceSectionFocused();
            }
            catch
            {
                // Leave the pending focus active so the next actual page show can retry it.
            }
        }

        private void RefreshActionButtonVisuals()
        {
            RefreshColoredButton(ReloadButton, "DangerRed");
            RefreshColoredButton(SaveSettingsButton, "SuccessGreen");
            // Forces a new layout pass after the button backgrounds change.
            InvalidateMeasure();
        }

        private static void RefreshColoredButton(Button? button, string colorKey)
        {
            if (button == null)
            {
                return;
            }

            if (TryGetColor(colorKey, out var color))
            {
                button.SetValue(VisualElement.BackgroundColorProperty, color);
            }

            // Re-enters the visual state that matches IsEnabled after the background is set
            // directly, so a disabled button still shows its Disabled look.
            VisualStateManager.GoToState(button, button.IsEnabled ? "Normal" : "Disabled");
        }

        private static bool TryGetColor(string colorKey, out Color? color)
        {
            color = null;
            // The "!= true" test covers both a null Application.Current, where the whole
            // expression is null, and a missing key.
            if (Application.Current?.Resources.TryGetValue(colorKey, out var value) != true)
            {
                return false;
            }

            if (value is Color directColor)
            {
                color = directColor;
                return true;
            }

            if (value is SolidColorBrush brush)
            {
                color = brush.Color;
                return true;
            }

            // Other resource types, such as a gradient brush, return false and leave the button's
            // background untouched.
            return false;
        }
    }
}
