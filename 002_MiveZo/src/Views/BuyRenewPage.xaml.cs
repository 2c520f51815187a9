using MiveZo.Controllers;
using MiveZo.Services;
using System.Runtime.CompilerServices;
#if WINDOWS
using ComboBoxNative = Microsoft.UI.Xaml.Controls.ComboBox;
#endif

namespace MiveZo.Views;

public partial class BuyRenewPage : ContentView
{
    private const double ControlHeight = 44;

    private readonly BuyRenewState state;
    private bool comboHeightHooked;

    public BuyRenewPage(BuyRenewState state)
    {
        InitializeComponent();

        this.state = state;
        BindingContext = state;
        // Either event can fire first, so the height is applied from both; it only reaches the
        // native ComboBox once a handler exists.
        LicenseTypePicker.HandlerChanged += (_, _) => ApplyPickerNativeHeight();
        Loaded += (_, _) => ApplyPickerNativeHeight();
    }

    public void PrepareFirstLaunchGate()
    {
        state.PrepareFirstLaunchGate();
        RefreshActionButtonVisuals();
    }

    public void PrepareMenuPage()
    {
        state.PrepareMenuPage();
        RefreshActionButtonVisuals();
    }

    private void RefreshActionButtonVisuals()
    {
        // Set the theme brush directly, then let VisualStateManager
        // re-apply the matching state.
        RefreshColoredButton(DesktopLicenseFromFileButton, "TealAccent");
        RefreshColoredButton(MobileLicenseFromFileButton, "TealAccent");

        // Setting BackgroundColor and the visual state can change the measured size, so the layout
        // is asked to measure again.
        InvalidateMeasure();
    }

    private static void RefreshColoredButton(Button button, string colorKey)
    {
        if (button == null)
            return;

        // An unknown key, or a resource that is neither a Color nor a SolidColorBrush, leaves the
        // current background as it is.
        if (TryGetColor(colorKey, out Color color))
            button.SetValue(VisualElement.BackgroundColorProperty, color);

        // Re-evaluate the theme state trigger using the button's current
        // enabled state. Normal and Disabled are the only two states used.
        VisualStateManager.GoToState(
            button,
            button.IsEnabled ? "Normal" : "Disabled");
    }

    private static bool TryGetColor(string colorKey, out Color color)
    {
        color = null;

        // With no running Application, or a missing key, the comparison with true fails and no
        // colour is returned.
        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(
            colorKey,
            out object value) != true)
            return false;

        switch (value)
        {
            case Color resolved:
                color = resolved;
                return true;

            case SolidColorBrush brush:
                color = brush.Color;
                return true;

            default:
                return false;
        }
    }

    public Task CheckEMailAndRegistrationNameAndValidate(
        WebBrowserPaymentResult payment)
        => state.CheckEMailAndRegistrationNameAndValidate(payment);

    private void OnLaunchOwnBrowserLabelTapped(object sender, TappedEventArgs e)
    {
        state.LaunchOwnBrowser = !state.LaunchOwnBrowser;
    }

    private void ApplyPickerNativeHeight()
    {
        // Drive the native ComboBox height directly.
        LicenseTypePicker.HeightRequest = ControlHeight;
        LicenseTypePicker.MinimumHeightRequest = ControlHeight;
        HelpButton.HeightRequest = ControlHeight;
        HelpButton.WidthRequest = ControlHeight;
        HelpButton.MinimumHeightRequest = ControlHeight;

#if WINDOWS
        // Before the handler is created, or on a platform whose view is not a WinUI ComboBox, only
        // the MAUI requests take effect.
        if (LicenseTypePicker.Handler?.PlatformView
            is not ComboBoxNative combo)
            return;

        void Apply()
        {
            combo.MinHeight = ControlHeight;
            combo.Height = ControlHeight;
            combo.MaxHeight = ControlHeight;
            combo.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch;

            // Centre the native text instead of aligning it to the top
            // of the 44-DIP row.
            combo.VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            combo.Padding = new Microsoft.UI.Xaml.Thickness(12, 0, 12, 0);
        }

        Apply();

        // The flag makes sure the Loaded and SizeChanged handlers are attached once, however often
        // this method runs.
        if (comboHeightHooked)
            return;

        comboHeightHooked = true;
        combo.Loaded += (_, _) => Apply();
        combo.SizeChanged += (_, _) =>
        {
            // The 0.5 tolerance keeps sub-pixel rounding from calling Apply, which would change
            // the size again and could loop.
            if (Math.Abs(combo.ActualHeight - ControlHeight) > 0.5)
                Apply();
        };
#endif
    }
}
